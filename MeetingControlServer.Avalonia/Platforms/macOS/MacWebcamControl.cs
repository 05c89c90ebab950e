/*
 * Reports whether the Mac has any video capture device. It first asks AVFoundation for the default
 * video device, then lists all video devices, and treats any error as no webcam.
 */
using System;

namespace MeetingControlServer.Avalonia.Platforms.macOS;

/// <summary>
/// macOS implementation of Control Room's "Webcam switch" section.
/// </summary>

#pragma warning disable CA1422 // AVCaptureDevice is the platform-deprecated but still-working API
public static class MacWebcamControl
{
    /// <summary>
    /// A mac with any video capture device counted as "has a webcam"
    /// </summary>
    public static bool HasWebcam()
    {
        try
        {
            if (AVFoundation.AVCaptureDevice.GetDefaultDevice(
                    AVFoundation.AVMediaTypes.Video) is not null)
                return true;

            // No video default doesn't rule out other video devices.
            var byKind = AVFoundation.AVCaptureDevice.DevicesWithMediaType(
                AVFoundation.AVMediaTypesExtensions.GetConstant(AVFoundation.AVMediaTypes.Video)!);
            // The pattern is false for a null array and for an empty one, so only at least one
            // listed device counts.
            return byKind is { Length: > 0 };
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[MacWebcamControl] HasWebcam error: {ex.Message}");
            // A failure is treated the same as finding no device.
            return false;
        }
    }
}
