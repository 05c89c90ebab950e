/*
 * What a caption's script allows: italics (not for scripts that have none, such as CJK, Arabic,
 * Hebrew, Thai or the Indic scripts) and the direction of the row (Hebrew and Arabic run right to
 * left).
 */
using System.Text;

namespace MeetingControl.Captions;

/// <summary>Layout rules that depend on the script of a caption's text.</summary>
public static class CaptionLayout
{
    /// <summary>Code point ranges of scripts with no italics; RightToLeft marks Hebrew and Arabic.</summary>
    private static readonly (int First, int Last, bool RightToLeft)[] NoItalic =
    {
        (0x0590, 0x08FF, true),   // Hebrew, Arabic, Syriac, Thaana, N'Ko
        (0x0900, 0x0EFF, false),  // Indic scripts, Thai, Lao
        (0x1100, 0x11FF, false),  // Hangul Jamo
        (0x2E80, 0x9FFF, false),  // CJK punctuation, kana, Bopomofo, ideographs
        (0xAC00, 0xD7AF, false),  // Hangul syllables
        (0xF900, 0xFAFF, false),  // CJK compatibility ideographs
        (0xFB1D, 0xFDFF, true),   // Hebrew and Arabic presentation forms
        (0xFE70, 0xFEFF, true),
        (0x20000, 0x3FFFF, false), // CJK extensions
    };

    /// <summary>False when the text holds a letter of a script that has no italics.</summary>
    public static bool AllowsItalic(string text)
        => !text.EnumerateRunes().Any(r => Range(r) != null);

    /// <summary>True when the first letter of the text belongs to a right-to-left script.</summary>
    internal static bool IsRightToLeft(string text)
    {
        foreach (var rune in text.EnumerateRunes())
            if (Rune.IsLetter(rune))
                return Range(rune)?.RightToLeft == true;
        return false;
    }

    private static (int First, int Last, bool RightToLeft)? Range(Rune rune)
    {
        foreach (var range in NoItalic)
            if (rune.Value >= range.First && rune.Value <= range.Last)
                return range;
        return null;
    }
}
