/*
 * Stands in for macOS's AVFoundation: capture devices are the machine's /dev/video* nodes, an asset
 * is a file, and an export session copies its input file to its output URL and reports Completed
 * (or Failed with the error) before calling its completion handler.
 */
using Foundation;

namespace AVFoundation;

public enum AVMediaTypes
{
    Video = 0,
}

public static class AVMediaTypesExtensions
{
    public static NSString? GetConstant(this AVMediaTypes self) => self == AVMediaTypes.Video ? new("vide") : null;
}

public enum AVFileTypes
{
    QuickTimeMovie = 0,
    Mpeg4 = 1,
    AppleM4a = 3,
}

public static class AVFileTypesExtensions
{
    public static NSString? GetConstant(this AVFileTypes self) => self switch
    {
        AVFileTypes.QuickTimeMovie => new("com.apple.quicktime-movie"),
        AVFileTypes.Mpeg4 => new("public.mpeg-4"),
        AVFileTypes.AppleM4a => new("com.apple.m4a-audio"),
        _ => null,
    };
}

/// <summary>A capture device: one of the machine's /dev/video* nodes.</summary>
public class AVCaptureDevice : NSObject
{
    /// <summary>The first video device, or null when the machine has none.</summary>
    public static AVCaptureDevice? GetDefaultDevice(AVMediaTypes mediaType) =>
        DevicesWithMediaType(mediaType.GetConstant()!).FirstOrDefault();

    /// <summary>Every /dev/video* node for the video type; none for any other type.</summary>
    public static AVCaptureDevice[] DevicesWithMediaType(string mediaType) =>
        mediaType == "vide" && Directory.Exists("/dev")
            ? Directory.GetFiles("/dev", "video*").Select(_ => new AVCaptureDevice()).ToArray()
            : [];
}

/// <summary>A media file.</summary>
public class AVAsset : NSObject
{
    private AVAsset(NSUrl url) => Url = url;

    internal NSUrl Url { get; }

    public static AVAsset FromUrl(NSUrl url) => new(url);
}

public enum AVAssetExportSessionStatus : long
{
    Waiting = 1,
    Exporting = 2,
    Completed = 3,
    Failed = 4,
}

/// <summary>Exports an asset to a file: the stand-in copies the asset's file to <see cref="OutputUrl"/>.</summary>
public class AVAssetExportSession : NSObject
{
    private readonly AVAsset _asset;

    public AVAssetExportSession(AVAsset asset, string presetName) => _asset = asset;

    public NSUrl? OutputUrl { get; set; }

    public string? OutputFileType { get; set; }

    public AVAssetExportSessionStatus Status { get; private set; } = AVAssetExportSessionStatus.Waiting;

    public NSError? Error { get; private set; }

    /// <summary>Copies on the thread pool, then calls <paramref name="handler"/> in every end state.</summary>
    public void ExportAsynchronously(Action handler)
    {
        Status = AVAssetExportSessionStatus.Exporting;
        Task.Run(() =>
        {
            try
            {
                File.Copy(_asset.Url.Path!, OutputUrl?.Path ?? throw new InvalidOperationException("No output URL"));
                Status = AVAssetExportSessionStatus.Completed;
            }
            catch (Exception ex)
            {
                Error = new NSError(ex.Message);
                Status = AVAssetExportSessionStatus.Failed;
            }
            handler();
        });
    }
}
