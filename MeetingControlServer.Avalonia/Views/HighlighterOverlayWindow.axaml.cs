/*
 * A full-screen topmost overlay that runs in one of two modes, fixed at construction. In pen mode,
 * press, move and release on the canvas build a Polyline point by point, with _isDrawing and
 * _currentStroke tracking the stroke in progress. Finished strokes stay on the canvas until the
 * window closes. In spotlight mode the window, once opened and sized, inserts a dimming path with
 * an elliptical hole, and each pointer move puts a new hole at the pointer in the old one's place.
 * Escape raises Escaped and then closes the window in either mode.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Path = Avalonia.Controls.Shapes.Path;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using System;

namespace MeetingControlServer.Avalonia.Views;

/// <summary>
/// Full-screen transparent overlay for cursor highlight/spotlight.
/// In pen mode the user draws strokes with the mouse.
/// In spotlight mode a dimmed overlay follows the cursor revealing an ellipse around it.
/// </summary>
public partial class HighlighterOverlayWindow : Window
{
    private const double DefaultMarkerThickness = 6.0;
    private const double DefaultMarkerAlpha = 0.85;
    private const double DefaultSpotlightAlpha = 0.6;
    /// <summary>
    /// The radius is in device-independent units, so the hole is the ellipse inscribed in a 240 by
    /// 240 square.
    /// </summary>
    private const double SpotlightRadius = 120.0;

    public event Action? Escaped;
    public bool IsSpotlight => _spotlight;

    private readonly Color _markerColor;
    private readonly double _markerAlpha;
    private readonly double _spotlightAlpha;
    private readonly bool _spotlight;
    private Canvas? _canvas;
    private Polyline? _currentStroke;
    private bool _isDrawing;
    private Path? _spotlightPath;
    private EllipseGeometry? _spotlightHole;

    /// <summary>
    /// Opacity 0 selects the default alphas, and the default spotlight argument selects pen mode.
    /// </summary>
    public HighlighterOverlayWindow() : this(Color.FromRgb(0xFF, 0x3B, 0x30), 0) { }

    public HighlighterOverlayWindow(Color markerColor, int opacityPercent, bool spotlight = false)
    {
        InitializeComponent();

        _spotlight = spotlight;
        _markerColor = markerColor;
        // Zero or negative percentages fall back to the defaults, and other values are clamped: 3
        // becomes 0.05, 50 becomes 0.5 and 150 becomes 1.0. One percentage feeds both alphas, but
        // each mode uses only its own.
        _markerAlpha = opacityPercent > 0
            ? Math.Clamp(opacityPercent / 100.0, 0.05, 1.0) : DefaultMarkerAlpha;
        _spotlightAlpha = opacityPercent > 0
            ? Math.Clamp(opacityPercent / 100.0, 0.05, 1.0) : DefaultSpotlightAlpha;
        // Pointer handlers are attached only when the named canvas is found. Without it, Escape
        // still closes the window and nothing else responds.
        _canvas = this.FindControl<Canvas>("HighlighterCanvas");

        if (_canvas != null)
        {
            _canvas.PointerPressed += OnPointerPressed;
            _canvas.PointerMoved += OnPointerMoved;
            _canvas.PointerReleased += OnPointerReleased;
        }

        this.KeyDown += OnKeyDown;
        this.Opened += OnWindowOpened;

        Console.WriteLine(
            "[HighlighterOverlayWindow] Initialized (" + (spotlight ? "spotlight" : "pen") + ")");
    }

    /// <summary>
    /// This runs after opening, when Bounds has the window's size, which the panel centering and
    /// the spotlight geometry both need.
    /// </summary>
    private void OnWindowOpened(object? sender, EventArgs e)
    {
        var panel = this.FindControl<Border>("InstructionsPanel");
        if (panel != null)
            Canvas.SetLeft(panel, Math.Max(0, (Bounds.Width - 480) / 2));

        var text = this.FindControl<TextBlock>("InstructionsText");
        if (text != null && _spotlight)
            text.Text = "Move the mouse to aim the spotlight. Press Escape to exit.";

        if (_spotlight)
            InitSpotlight();

        // Activating and focusing the window lets its KeyDown handler receive Escape.
        Activate();
        Focus();
    }

    private void InitSpotlight()
    {
        if (_canvas == null)
            return;

        // Both sizes are at least 1, so the geometry is never empty. The hole starts at the window
        // center until the first pointer move.
        var w = Math.Max(1, Bounds.Width);
        var h = Math.Max(1, Bounds.Height);

        _spotlightHole = new EllipseGeometry
        {
            Rect = new Rect(
                w / 2 - SpotlightRadius, h / 2 - SpotlightRadius,
                SpotlightRadius * 2, SpotlightRadius * 2),
        };

        // The EvenOdd rule leaves the ellipse inside the full rectangle unfilled, so everything
        // except the circle is dimmed.
        var group = new GeometryGroup { FillRule = FillRule.EvenOdd };
        group.Children.Add(new RectangleGeometry(new Rect(0, 0, w, h)));
        group.Children.Add(_spotlightHole);

        _spotlightPath = new Path
        {
            Data = group,
            Fill = new SolidColorBrush(Colors.Black, _spotlightAlpha),
            IsHitTestVisible = false,
        };
        // Index 0 draws the dimming beneath the instructions panel, so the panel stays readable.
        _canvas.Children.Insert(0, _spotlightPath);
    }

    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            Console.WriteLine("[HighlighterOverlayWindow] Escaped by user");
            // Listeners run before Close, while the window is still open.
            Escaped?.Invoke();
            Close();
        }
    }

    private void OnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (_spotlight || _canvas == null)
            return;

        _isDrawing = true;
        _currentStroke = new Polyline
        {
            Stroke = new SolidColorBrush(_markerColor, _markerAlpha),
            StrokeThickness = DefaultMarkerThickness,
            StrokeLineCap = PenLineCap.Round,
            StrokeJoin = PenLineJoin.Round,
            IsHitTestVisible = false,
        };
        // The stroke begins at the press point and joins the canvas at once, so it shows while it
        // is drawn. Each newer stroke paints over the earlier ones.
        _currentStroke.Points.Add(e.GetPosition(_canvas));
        _canvas.Children.Add(_currentStroke);
        e.Handled = true;
    }

    private void OnPointerMoved(object? sender, PointerEventArgs e)
    {
        if (_spotlight)
        {
            if (_spotlightHole != null && _canvas != null)
            {
                var p = e.GetPosition(_canvas);
                // A new hole takes the old one's place in the group, which redraws the path (a
                // changed Rect on the old hole would not reach it). A pointer at (500, 300) gives
                // a 240 by 240 rect starting at (380, 180).
                _spotlightHole = new EllipseGeometry
                {
                    Rect = new Rect(
                        p.X - SpotlightRadius, p.Y - SpotlightRadius,
                        SpotlightRadius * 2, SpotlightRadius * 2),
                };
                ((GeometryGroup)_spotlightPath!.Data!).Children[1] = _spotlightHole;
            }
            return;
        }

        // Moves between strokes add nothing, so hovering in pen mode draws no marks. The stroke
        // gets a new list of points, since a Polyline redraws only when Points is set.
        if (_isDrawing && _currentStroke != null && _canvas != null)
        {
            _currentStroke.Points = [.. _currentStroke.Points, e.GetPosition(_canvas)];
        }
    }

    private void OnPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        _isDrawing = false;
        // Dropping the reference ends the stroke, and the Polyline stays on the canvas as a
        // finished mark.
        _currentStroke = null;
    }
}
