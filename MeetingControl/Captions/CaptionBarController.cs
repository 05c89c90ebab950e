/*
 * Decides what the caption bar shows. The first phone to send captions holds the bar until it
 * disconnects or stops streaming the meeting audio; other phones are refused meanwhile. Each
 * request becomes rows for the view: the speaker in bold, the text (italic while it may still
 * change) and its translation on a smaller row below. The user may hide the bar (the tray item or
 * the bar's close button); the hide is kept for that phone until ShowByUser.
 */
using MeetingControlProto;

namespace MeetingControl.Captions;

/// <summary>Holds the caption bar for one phone at a time and drives its view.</summary>
public sealed class CaptionBarController
{
    private const double DefaultFontSize = 22;
    private readonly ICaptionBarView _view;
    private readonly object _gate = new();
    /// <summary>The device whose captions hold the bar; null while none does.</summary>
    private string? _holder;
    /// <summary>The device the user hid the bar for, until ShowByUser.</summary>
    private string? _hiddenFor;
    private (IReadOnlyList<CaptionRow> Rows, CaptionBarStyle Style, double FontSize) _last;
    private bool _hiddenFromCapture;

    public CaptionBarController(ICaptionBarView view)
    {
        _view = view;
        _view.CloseRequested += HideByUser;
    }

    /// <summary>Raised when IsActive or HiddenByUser changes.</summary>
    public event Action? Changed;

    /// <summary>A phone's captions hold the bar (shown, or hidden by the user).</summary>
    public bool IsActive { get { lock (_gate) return _holder != null; } }

    /// <summary>The user hid the captions of the phone holding the bar.</summary>
    public bool HiddenByUser { get { lock (_gate) return _holder != null && _hiddenFor == _holder; } }

    /// <summary>The bar is kept out of screen captures and recordings, as the holder asked.</summary>
    public bool HiddenFromCapture { get { lock (_gate) return _hiddenFromCapture; } }

    /// <summary>The user hid the bar for this device.</summary>
    public bool HiddenByUserFor(string deviceId) { lock (_gate) return _hiddenFor == deviceId; }

    /// <summary>Shows this device's captions; false when another device holds the bar.</summary>
    public bool Update(string deviceId, CaptionsDisplayRequest request)
    {
        var shown = false;
        Apply(() =>
        {
            if (_holder != null && _holder != deviceId)
                return;
            shown = true;
            _holder = deviceId;
            _hiddenFromCapture = request.HideFromCapture;
            _last = (Rows(request),
                new CaptionBarStyle { Opacity = request.Opacity > 0 ? Math.Min(request.Opacity, 100) / 100.0 : new CaptionBarStyle().Opacity },
                request.FontSize > 0 ? request.FontSize : DefaultFontSize);
            if (_hiddenFor != deviceId)
                _view.Show(_last.Rows, _last.Style, _last.FontSize, _hiddenFromCapture);
        });
        return shown;
    }

    /// <summary>Hides the bar for the phone holding it, until ShowByUser.</summary>
    public void HideByUser() => Apply(() =>
    {
        if (_holder == null || _hiddenFor == _holder)
            return;
        _hiddenFor = _holder;
        _view.Hide();
    });

    /// <summary>Undoes the user's hide and shows the holder's latest captions again.</summary>
    public void ShowByUser() => Apply(() =>
    {
        var wasHidden = _holder != null && _hiddenFor == _holder;
        _hiddenFor = null;
        if (wasHidden)
            _view.Show(_last.Rows, _last.Style, _last.FontSize, _hiddenFromCapture);
    });

    /// <summary>The device left: it no longer holds the bar.</summary>
    public void DeviceDisconnected(string deviceId) => Apply(() =>
    {
        if (_holder != deviceId)
            return;
        _holder = null;
        _hiddenFromCapture = false;
        if (_hiddenFor != deviceId)
            _view.Hide();
    });

    /// <summary>MeetingAudioHub.StreamingChanged: a device that stops streaming gives up the bar.</summary>
    public void DeviceStreaming(string deviceId, string deviceName, bool streaming)
    {
        if (!streaming)
            DeviceDisconnected(deviceId);
    }

    /// <summary>Runs a change under the lock, then raises Changed if IsActive or HiddenByUser moved.</summary>
    private void Apply(Action change)
    {
        bool changed;
        lock (_gate)
        {
            var before = (IsActive, HiddenByUser);
            change();
            changed = before != (IsActive, HiddenByUser);
        }
        if (changed)
            Changed?.Invoke();
    }

    /// <summary>A row per caption line (speaker in bold, then the text) and one per translation.</summary>
    private static List<CaptionRow> Rows(CaptionsDisplayRequest request)
    {
        var rows = new List<CaptionRow>();
        foreach (var line in request.Lines)
        {
            var kind = line.IsFinal ? CaptionRunKind.Plain : CaptionRunKind.Italic;
            var runs = new List<CaptionRun>();
            if (line.Speaker.Length > 0)
                runs.Add(new CaptionRun(line.Speaker + ": ", CaptionRunKind.Bold));
            runs.Add(new CaptionRun(line.Text, kind));
            rows.Add(new CaptionRow(runs, CaptionLayout.IsRightToLeft(line.Text)));
            if (line.Translation.Length > 0)
                rows.Add(new CaptionRow(new[] { new CaptionRun(line.Translation, kind) },
                    CaptionLayout.IsRightToLeft(line.Translation), Secondary: true));
        }
        return rows;
    }
}
