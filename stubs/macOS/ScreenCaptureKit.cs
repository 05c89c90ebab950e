/*
 * Stands in for macOS's ScreenCaptureKit: one display (see MacOS.Stubs.StandIn), a stream that
 * ticks at its configuration's frame interval, and a recording output that writes its file at the
 * output URL: a header line when capture starts, then a byte per tick until StopCapture: 1 for a
 * frame of the display, 0 for a blank one (a filter that includes no windows shows nothing).
 * Shareable content arrives on a pool thread, as the framework's own queue delivers it. Completion
 * handlers run before StartCapture and StopCapture return; a failed write ends the capture and is
 * reported to both delegates.
 */
using AVFoundation;
using CoreMedia;
using Foundation;
using MacOS.Stubs;

namespace ScreenCaptureKit;

/// <summary>A display that can be captured.</summary>
public class SCDisplay : NSObject
{
    internal SCDisplay(nint width, nint height) { Width = width; Height = height; }

    public nint Width { get; }

    public nint Height { get; }
}

/// <summary>A window that can be captured; the stand-in lists none.</summary>
public class SCWindow : NSObject
{
}

/// <summary>What can be captured: the stand-in display.</summary>
public class SCShareableContent : NSObject
{
    private SCShareableContent()
    {
        var (width, height) = StandIn.DisplaySize;
        Displays = [new SCDisplay(width, height)];
    }

    public SCDisplay[] Displays { get; }

    public static Task<SCShareableContent> GetShareableContentAsync() => Task.Run(() => new SCShareableContent());
}

public enum SCContentFilterOption
{
    Include = 0,
    Exclude = 1,
}

/// <summary>Which display and windows a stream captures.</summary>
public class SCContentFilter : NSObject
{
    public SCContentFilter(SCDisplay display, SCWindow[] windows, SCContentFilterOption option)
    {
        ShowsNothing = option == SCContentFilterOption.Include && windows.Length == 0;
    }

    internal bool ShowsNothing { get; }
}

/// <summary>A stream's frame size, frame interval and audio choices.</summary>
public partial class SCStreamConfiguration : NSObject
{
    public nuint Width { get; set; }

    public nuint Height { get; set; }

    public CMTime MinimumFrameInterval { get; set; }

    public bool ShowsCursor { get; set; }

    public bool CapturesAudio { get; set; }

    public bool ExcludesCurrentProcessAudio { get; set; }

    public bool CaptureMicrophone { get; set; }
}

/// <summary>Hears a stream stop on its own.</summary>
public interface ISCStreamDelegate
{
    [Export("stream:didStopWithError:")]
    void DidStop(SCStream stream, NSError error) { }
}

/// <summary>Hears a recording output fail.</summary>
public interface ISCRecordingOutputDelegate
{
    [Export("recordingOutput:didFailWithError:")]
    void DidFail(SCRecordingOutput recordingOutput, NSError error) { }
}

/// <summary>Where and in what container a recording output writes.</summary>
public class SCRecordingOutputConfiguration : NSObject
{
    public NSUrl? OutputUrl { get; set; }

    public AVFileTypes OutputFileType { get; set; }
}

/// <summary>Writes a stream's capture to a file.</summary>
public class SCRecordingOutput : NSObject
{
    public SCRecordingOutput(SCRecordingOutputConfiguration recordingOutputConfiguration, ISCRecordingOutputDelegate @delegate)
    {
        Configuration = recordingOutputConfiguration;
        Delegate = @delegate;
    }

    internal SCRecordingOutputConfiguration Configuration { get; }

    internal ISCRecordingOutputDelegate Delegate { get; }
}

/// <summary>A capture stream; with a recording output it writes that output's file while capturing.</summary>
public partial class SCStream : NSObject
{
    private readonly SCContentFilter _filter;
    private readonly SCStreamConfiguration _configuration;
    private readonly ISCStreamDelegate? _delegate;
    private readonly Lock _gate = new();
    private SCRecordingOutput? _output;
    private FileStream? _file;
    private Timer? _timer;

    public SCStream(SCContentFilter filter, SCStreamConfiguration configuration, ISCStreamDelegate? @delegate)
    {
        _filter = filter;
        _configuration = configuration;
        _delegate = @delegate;
    }

    /// <summary>Attaches the output.</summary>
    public bool AddRecordingOutput(SCRecordingOutput recordingOutput, out NSError? error)
    {
        lock (_gate)
            _output = recordingOutput;
        error = null;
        return true;
    }

    /// <summary>Starts ticking and, with an output, creates its file; the handler gets null or the error.</summary>
    public void StartCapture(Action<NSError?>? completionHandler)
    {
        NSError? error = null;
        lock (_gate)
        {
            try
            {
                if (_output is not null)
                {
                    var c = _configuration;
                    _file = new FileStream(_output.Configuration.OutputUrl?.Path
                        ?? throw new InvalidOperationException("No output URL"), FileMode.Create, FileAccess.Write);
                    _file.Write(System.Text.Encoding.UTF8.GetBytes(
                        $"macOS stand-in recording {_output.Configuration.OutputFileType.GetConstant()} {c.Width}x{c.Height}" +
                        $" audio={c.CapturesAudio} microphone={c.CaptureMicrophone}\n"));
                    _file.Flush();
                }
                var interval = _configuration.MinimumFrameInterval;
                var tick = interval.Value > 0 && interval.TimeScale > 0
                    ? TimeSpan.FromSeconds((double)interval.Value / interval.TimeScale)
                    : TimeSpan.FromSeconds(1.0 / 60);
                _timer = new Timer(_ => Tick(), null, tick, tick);
                StartOutputs();
            }
            catch (Exception ex)
            {
                _file?.Dispose();
                _file = null;
                error = new NSError(ex.Message);
            }
        }
        completionHandler?.Invoke(error);
    }

    /// <summary>Stops ticking and closes the file; the handler gets null.</summary>
    public void StopCapture(Action<NSError?>? completionHandler)
    {
        lock (_gate)
            Stop();
        completionHandler?.Invoke(null);
    }

    /// <summary>Starts and stops the sample-buffer outputs (ScreenCaptureKit.Capture.cs), under the gate.</summary>
    partial void StartOutputs();

    partial void StopOutputs();

    private void Stop()
    {
        StopOutputs();
        _timer?.Dispose();
        _timer = null;
        _file?.Dispose();
        _file = null;
    }

    /// <summary>Adds a frame's byte to the file; a failed write stops the capture and tells both delegates.</summary>
    private void Tick()
    {
        NSError error;
        SCRecordingOutput output;
        lock (_gate)
        {
            if (_file is null || _output is null)
                return;
            try
            {
                _file.WriteByte(_filter.ShowsNothing ? (byte)0 : (byte)1);
                _file.Flush();
                return;
            }
            catch (Exception ex)
            {
                error = new NSError(ex.Message);
                output = _output;
                Stop();
            }
        }
        output.Delegate.DidFail(output, error);
        _delegate?.DidStop(this, error);
    }
}
