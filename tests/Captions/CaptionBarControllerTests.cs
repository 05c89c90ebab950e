/*
 * Checks CaptionBarController, which turns caption display requests from phones into rows of
 * styled runs on an ICaptionBarView. The tests cover how speaker, text and translation become
 * runs, and how the request's font size, opacity and capture flag reach the view. They also check
 * that one phone holds the bar until it disconnects or stops streaming. A close from the view is
 * kept as a hide for that phone until ShowByUser. AllowsItalic decides which scripts may be set in
 * italics.
 */
using MeetingControl.Captions;
using MeetingControlProto;
using Xunit;

namespace MeetingControl.Tests.Captions;

public class CaptionBarControllerTests
{
    /// <summary>Records what the controller asks of the bar.</summary>
    private sealed class RecordingView : ICaptionBarView
    {
        /// <summary>
        /// Each Show and Hide is logged in order; the latest Show's arguments are kept in the
        /// fields below.
        /// </summary>
        public readonly List<string> Calls = new();
        public IReadOnlyList<CaptionRow> Rows = Array.Empty<CaptionRow>();
        public CaptionBarStyle? Style;
        public double FontSize;
        public bool HiddenFromCapture;
        public event Action? CloseRequested;

        public void Show(IReadOnlyList<CaptionRow> rows, CaptionBarStyle style, double fontSize, bool hiddenFromCapture)
        {
            Calls.Add("show");
            (Rows, Style, FontSize, HiddenFromCapture) = (rows, style, fontSize, hiddenFromCapture);
        }

        public void Hide() => Calls.Add("hide");
        /// <summary>
        /// Raises CloseRequested the way the bar's own close button would when a person closes it.
        /// </summary>
        public void Close() => CloseRequested?.Invoke();
    }

    /// <summary>
    /// One line from a fixed speaker; FontSize 30 and Opacity 60 reach the view as 30 and 0.6.
    /// </summary>
    private static CaptionsDisplayRequest Request(string text, bool final = true, string translation = "") => new()
    {
        Lines = { new CaptionLine { Speaker = "Ana", Text = text, Translation = translation, IsFinal = final } },
        FontSize = 30,
        Opacity = 60,
        HideFromCapture = true,
    };

    /// <summary>
    /// A non-final line shows its speaker as a bold run ending in a colon and a space, then its
    /// text in italics; a translation adds a second, secondary italic row.
    /// </summary>
    [Fact]
    public void Update_TurnsLinesIntoRowsForTheView()
    {
        var view = new RecordingView();
        var bar = new CaptionBarController(view);

        Assert.True(bar.Update("a", Request("hola", final: false, translation: "hello")));

        Assert.Equal(new[] { "show" }, view.Calls);
        Assert.Equal(new[] { new CaptionRun("Ana: ", CaptionRunKind.Bold), new CaptionRun("hola", CaptionRunKind.Italic) },
            view.Rows[0].Runs);
        Assert.Equal(new CaptionRun("hello", CaptionRunKind.Italic), Assert.Single(view.Rows[1].Runs));
        Assert.True(view.Rows[1].Secondary);
        Assert.Equal(0.6, view.Style!.Opacity, 3);
        Assert.Equal(30, view.FontSize);
        Assert.True(view.HiddenFromCapture && bar.HiddenFromCapture && bar.IsActive);

        // This request sets no speaker, font size or opacity, and its one line is final and in a
        // right-to-left script.
        bar.Update("a", new CaptionsDisplayRequest { Lines = { new CaptionLine { Text = "שלום", IsFinal = true } } });
        var row = Assert.Single(view.Rows);
        Assert.True(row.RightToLeft);
        Assert.Equal(new CaptionRun("שלום", CaptionRunKind.Plain), Assert.Single(row.Runs));
        // With no font size in the request, the view gets 22.
        Assert.Equal(22, view.FontSize);
    }

    /// <summary>
    /// A second phone's update is refused while the first holds the bar, and is taken once the
    /// first disconnects or stops streaming; both ways of letting go are run.
    /// </summary>
    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void SecondDevice_IsRefusedUntilTheFirstLetsGo(bool disconnect)
    {
        var view = new RecordingView();
        var bar = new CaptionBarController(view);
        bar.Update("a", Request("first"));

        // Update returns false for a refused phone, and the first phone's rows stay on the view.
        Assert.False(bar.Update("b", Request("second")));
        Assert.Equal("first", view.Rows[0].Runs[1].Text);

        // Only the holding phone's stop frees the bar; b's own stop changes nothing.
        bar.DeviceStreaming("b", "B", false);
        Assert.False(bar.Update("b", Request("second")));

        var changes = 0;
        bar.Changed += () => changes++;
        if (disconnect)
            bar.DeviceDisconnected("a");
        else
            bar.DeviceStreaming("a", "A", false);
        Assert.False(bar.IsActive);
        Assert.Equal("hide", view.Calls[^1]);
        // Letting go hides the view and raises Changed exactly once.
        Assert.Equal(1, changes);

        Assert.True(bar.Update("b", Request("second")));
        Assert.Equal("second", view.Rows[0].Runs[1].Text);
        Assert.Equal(2, changes);
    }

    /// <summary>
    /// A close from the view hides the bar but keeps it active, and the hide stays tied to the
    /// phone that was showing.
    /// </summary>
    [Fact]
    public void HideByUser_IsKeptForThatPhoneUntilShowByUser()
    {
        var view = new RecordingView();
        var bar = new CaptionBarController(view);
        var changes = 0;
        bar.Changed += () => changes++;
        bar.Update("a", Request("one"));

        view.Close();
        Assert.True(bar.HiddenByUser && bar.HiddenByUserFor("a") && bar.IsActive);
        // A later update from the same phone leaves the bar hidden: no second show is logged.
        bar.Update("a", Request("two"));
        Assert.Equal(new[] { "show", "hide" }, view.Calls);

        // Another phone taking over is shown; the first phone's hide stays for its return.
        bar.DeviceDisconnected("a");
        bar.Update("b", Request("three"));
        Assert.False(bar.HiddenByUser);
        Assert.True(bar.HiddenByUserFor("a"));
        bar.DeviceDisconnected("b");
        bar.Update("a", Request("four"));
        // Phone a's return brings its hide back, so its update ends in a hide.
        Assert.True(bar.HiddenByUser);
        Assert.Equal("hide", view.Calls[^1]);

        bar.ShowByUser();
        Assert.False(bar.HiddenByUser || bar.HiddenByUserFor("a"));
        Assert.Equal("show", view.Calls[^1]);
        // ShowByUser shows the latest rows, which came in while the bar was hidden.
        Assert.Equal("four", view.Rows[0].Runs[1].Text);
        // active; hidden; inactive; active (b); inactive; active and hidden (a); shown
        Assert.Equal(7, changes);
    }

    /// <summary>
    /// Latin text with accented letters may be set in italics; text that mixes in CJK characters
    /// may not, even after a Latin word.
    /// </summary>
    [Theory]
    [InlineData("Café naïve", true)]
    [InlineData("OK 会議が始まる", false)]
    public void AllowsItalic_OnlyForScriptsWithItalics(string text, bool allowed)
        => Assert.Equal(allowed, CaptionLayout.AllowsItalic(text));
}
