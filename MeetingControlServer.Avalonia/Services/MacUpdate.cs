namespace MeetingControlServer.Avalonia.Services;

/// <summary>The newest build the update feed lists.</summary>
/// <param name="Version">What the feed says is the newest build.</param>
/// <param name="Download">Where the disk image is, already checked to name the site.</param>
public sealed record MacUpdate(Version Version, Uri Download);
