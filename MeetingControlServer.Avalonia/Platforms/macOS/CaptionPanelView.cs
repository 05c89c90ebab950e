/*
 * Draws the caption bar and handles its mouse input. The owner passes rows, style and font size to
 * Set, which stores them and asks for a redraw. DrawRect then paints the rounded background and
 * stacks the rows upward from the bottom, with per-run fonts and colours, adding the close button
 * while the pointer is inside. The tracking-area events flip the shared hover flag, and MouseDown
 * uses that flag and CloseBox to choose between asking the panel to close and starting a window
 * drag.
 */
using System;
using System.Linq;
using AppKit;
using CoreGraphics;
using Foundation;
using MeetingControl.Captions;

namespace MeetingControlServer.Avalonia.Platforms.macOS;

/// <summary>
/// The transparent caption panel: the custom-drawn caption text (Secondary rows scaled to
/// 0.8) plus a close control that appears on hover. Dragging anywhere else on the
/// background moves the window.
/// </summary>
[global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
internal sealed class CaptionPanelView : NSView
{
    private readonly MacCaptionPanel _panel;
    /// <summary>
    /// Set only by the tracking-area events; it gates both drawing the close button and accepting
    /// clicks on it.
    /// </summary>
    private bool _hover;
    private NSTrackingArea? _tracking;
    /// <summary>
    /// Starts empty so a draw before the first Set paints just the background.
    /// </summary>
    private IReadOnlyList<CaptionRow> _rows =
        Array.Empty<CaptionRow>();
    private CaptionBarStyle _style = new();
    private double _fontSize = 22;

    public CaptionPanelView(MacCaptionPanel panel) => _panel = panel;

    /// <summary>
    /// Flipped coordinates put the origin at the top-left, which the row stacking and the top-right
    /// CloseBox both rely on.
    /// </summary>
    public override bool IsFlipped => true;

    /// <summary>
    /// Lets the first click on an inactive window close or drag the panel, rather than only
    /// activating it.
    /// </summary>
    public override bool AcceptsFirstMouse(NSEvent theEvent) => true;

    public void Set(IReadOnlyList<CaptionRow> rows,
        CaptionBarStyle style, double fontSize)
    {
        _rows = rows;
        _style = style;
        _fontSize = fontSize;
        NeedsDisplay = true;
    }

    /// <summary>
    /// Unpacks 0xRRGGBB into sRGB channels from 0 to 1; for 0x18181A the red byte 0x18 gives
    /// 24/255, about 0.094.
    /// </summary>
    private static NSColor Color(uint rgb, double alpha = 1.0) => NSColor.FromSrgb(
        (nfloat)(((rgb >> 16) & 0xFF) / 255.0), (nfloat)(((rgb >> 8) & 0xFF) / 255.0),
        (nfloat)((rgb & 0xFF) / 255.0), (nfloat)alpha);

    /// <summary>
    /// A 22-point square 6 points in from the top and right edges; for a width of 400 it spans x
    /// 372 to 394.
    /// </summary>
    private CGRect CloseBox() => new(Bounds.Width - 28, 6, 22, 22);

    public override void DrawRect(CGRect dirtyRect)
    {
        // The dark bar background at the configured opacity.
        Color(0x18181A, _style.Opacity).SetFill();
        NSBezierPath.FromRoundedRect(Bounds, 12, 12).Fill();

        // Rows are stacked so the last one ends at the bottom margin: more rows grow
        // the text upward.
        var bottom = Bounds.Height - 12;
        // At font size 22, a primary row and a Secondary row take 29.7 and 23.76 points, so the
        // stack starts 53.46 points above the bottom margin. With no rows the total is 0 and only
        // the background shows.
        var total = _rows.Sum(r => Height(r) * 1.35);
        var y = (double)bottom - total;
        foreach (var row in _rows)
        {
            var h = Height(row);
            // The text, taken as 1.2 times its size tall, is centred in the slot; at 22 the offset
            // is (29.7 - 26.4) / 2 = 1.65 points.
            var slotH = h * 1.35;
            // A single attributed string per row, with per-run colour and font.
            var attributed = new NSMutableAttributedString();
            foreach (var segment in row.Runs)
            {
                var color = Color(CaptionPalette.Of(segment.Kind));
                // Only Bold runs get the bold system font; Italic runs start from the regular one.
                var font = segment.Kind == CaptionRunKind.Bold
                    ? NSFont.BoldSystemFontOfSize((nfloat)h)
                    : NSFont.SystemFontOfSize((nfloat)h);
                // The slant is applied only when AllowsItalic accepts the text, and a null from
                // the font manager keeps the upright font.
                if (segment.Kind == CaptionRunKind.Italic && CaptionLayout.AllowsItalic(segment.Text))
                {
                    font = NSFontManager.SharedFontManager
                               .ConvertFont(font, NSFontTraitMask.Italic) ?? font;
                }
                attributed.Append(new NSAttributedString(segment.Text,
                    new NSStringAttributes { Font = font, ForegroundColor = color }));
            }
            // Right-to-left rows get right alignment and direction over the whole string; other
            // rows are drawn from x 20 at their natural width.
            if (row.RightToLeft)
            {
                var style = new NSMutableParagraphStyle
                {
                    Alignment = NSTextAlignment.Right,
                    BaseWritingDirection = NSWritingDirection.RightToLeft,
                };
                attributed.AddAttribute(NSStringAttributeKey.ParagraphStyle, style,
                    new NSRange(0, attributed.Length));
                // Drawn in an inset rect so the right alignment has a width to align to.
                ((NSAttributedString)attributed).DrawInRect(
                    new CGRect(20, y + (slotH - h * 1.2) / 2, Bounds.Width - 40, slotH));
            }
            else
            {
                ((NSAttributedString)attributed).DrawAtPoint(new CGPoint(20, y + (slotH - h * 1.2) / 2));
            }
            // Advancing by the same slot height used in the total makes the last row end exactly
            // at the bottom margin.
            y += slotH;
        }

        if (_hover)
        {
            var box = CloseBox();
            NSColor.FromSrgb(0.5f, 0.5f, 0.5f, 0.45f).SetFill();
            NSBezierPath.FromOvalInRect(box).Fill();
            NSColor.White.SetStroke();
            var cross = new NSBezierPath { LineWidth = 2 };
            // The cross joins points a third of the box in from each corner, about 7.3 points for
            // the 22-point box.
            var inset = box.Width / 3;
            cross.MoveTo(new CGPoint(box.Left + inset, box.Top + inset));
            cross.LineTo(new CGPoint(box.Right - inset, box.Bottom - inset));
            cross.MoveTo(new CGPoint(box.Right - inset, box.Top + inset));
            cross.LineTo(new CGPoint(box.Left + inset, box.Bottom - inset));
            cross.Stroke();
        }
    }

    // Secondary rows are scaled to 0.8 — so is their line slot height.
    private double Height(CaptionRow r) => r.Secondary ? _fontSize * 0.8 : _fontSize;

    public override void UpdateTrackingAreas()
    {
        base.UpdateTrackingAreas();
        // The previous area is removed first so repeated updates do not pile up areas.
        // ActiveAlways keeps hover working while the app is inactive.
        if (_tracking != null) RemoveTrackingArea(_tracking);
        _tracking = new NSTrackingArea(Bounds,
            NSTrackingAreaOptions.MouseEnteredAndExited | NSTrackingAreaOptions.ActiveAlways |
            NSTrackingAreaOptions.InVisibleRect, this, null);
        AddTrackingArea(_tracking);
    }

    public override void MouseEntered(NSEvent theEvent) { _hover = true; NeedsDisplay = true; }
    public override void MouseExited(NSEvent theEvent) { _hover = false; NeedsDisplay = true; }

    public override void MouseDown(NSEvent theEvent)
    {
        // Converting from window coordinates into this flipped view puts the point in the same
        // space as CloseBox.
        var point = ConvertPointFromView(theEvent.LocationInWindow, null);
        // A click on the close spot counts only while the button is shown.
        if (_hover && CloseBox().Contains(point))
        {
            _panel.RaiseCloseRequested();
            return;
        }

        // Any other press marks the position as user-chosen and starts a window drag.
        _panel.UserMoved();
        _panel.PerformWindowDrag(theEvent);
    }
}
