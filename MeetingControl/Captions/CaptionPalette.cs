/*
 * The colours of the caption bar's text, as 0xRRGGBB for the view to unpack.
 */
namespace MeetingControl.Captions;

/// <summary>The colour of each kind of caption run, on the bar's dark background.</summary>
public static class CaptionPalette
{
    /// <summary>White text, light blue speaker names, grey for text still changing.</summary>
    public static uint Of(CaptionRunKind kind) => kind switch
    {
        CaptionRunKind.Bold => 0x8AB4F8,
        CaptionRunKind.Italic => 0xB8B8BC,
        _ => 0xFFFFFF,
    };
}
