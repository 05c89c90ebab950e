/*
 * What the caption bar draws: rows of styled runs and the bar's style, built by CaptionBarController
 * and drawn by the platform's view.
 */
namespace MeetingControl.Captions;

/// <summary>How a run of caption text is drawn: the speaker's name in bold, text the recognizer may still change in italics.</summary>
public enum CaptionRunKind
{
    Plain,
    Bold,
    Italic,
}

/// <summary>A piece of one caption row drawn in one style.</summary>
public sealed record CaptionRun(string Text, CaptionRunKind Kind);

/// <summary>One row of the caption bar; a Secondary row is a translation, drawn smaller.</summary>
public sealed record CaptionRow(IReadOnlyList<CaptionRun> Runs, bool RightToLeft = false, bool Secondary = false);

/// <summary>How the whole bar is drawn.</summary>
public sealed record CaptionBarStyle
{
    /// <summary>The background's opacity, 0 to 1.</summary>
    public double Opacity { get; init; } = 0.85;
}
