/*
 * Shows a maximized, topmost, transparent overlay on which the user moves and resizes a red
 * rectangle, then reads the result through SelectedRegion. InitializeSelection should run before
 * the window opens; the Opened handler then centers an unset selection, builds the rectangle and
 * eight handles, and positions them. A pointer press records the start point, the start rectangle
 * and a drag mode chosen by hit-testing. Each move recomputes the selection from that snapshot
 * plus the total pointer offset and redraws, and release clears the mode. Escape raises
 * SelectionCancelled and closes the window.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Controls.Shapes;
using Avalonia.Threading;

namespace MeetingControlServer.Avalonia.Views;

/// <summary>
/// Fullscreen transparent window for interactive screen region selection.
/// Uses eight resize handles plus body drag to move the selection.
/// </summary>
public partial class ClipSelectionWindow : Window
{
    private Canvas? _canvas;
    private Rectangle? _selectionRectangle;
    private Rectangle? _handleTopLeft;
    private Rectangle? _handleTopRight;
    private Rectangle? _handleBottomLeft;
    private Rectangle? _handleBottomRight;
    private Rectangle? _handleTop;
    private Rectangle? _handleBottom;
    private Rectangle? _handleLeft;
    private Rectangle? _handleRight;

    /// <summary>
    /// Pointer position and selection captured on press. Each move adds the total offset from this
    /// point to this rectangle instead of adding up per-move steps, so a rejected move never shifts
    /// later results.
    /// </summary>
    private Point _dragStartPoint;
    private Rect _dragStartRect;
    private DragMode _currentDragMode = DragMode.None;
    /// <summary>
    /// The current selection in canvas coordinates, read by SelectedRegion and by every redraw; a
    /// negative X or Y before opening means it is not yet positioned.
    /// </summary>
    private double _selectionX;
    private double _selectionY;
    private double _selectionWidth;
    private double _selectionHeight;

    /// <summary>
    /// Handles are offset by HandleSize/2, which is integer division (6), so each handle is
    /// centered on a corner or an edge midpoint.
    /// </summary>
    private const int HandleSize = 12;
    /// <summary>
    /// Smallest width and height allowed; InitializeSelection raises smaller sizes to it, and every
    /// resize rejects a change that would go below it.
    /// </summary>
    private const int MinRectSize = 50;
    private const int DefaultWidth = 400;
    private const int DefaultHeight = 300;

    private enum DragMode
    {
        None,
        Move,
        ResizeTopLeft,
        ResizeTopRight,
        ResizeBottomLeft,
        ResizeBottomRight,
        ResizeTop,
        ResizeBottom,
        ResizeLeft,
        ResizeRight
    }

    /// <summary>
    /// Event raised when selection is cancelled.
    /// </summary>
    public event Action? SelectionCancelled;

    /// <summary>
    /// The calculated local rectangle (relative to screen top-left).
    /// </summary>
    public Rect SelectedRegion => new Rect(_selectionX, _selectionY, _selectionWidth, _selectionHeight);

    /// <summary>
    /// The pointer handlers and the Opened hook are attached only when the named canvas is found;
    /// the Escape handler is attached regardless.
    /// </summary>
    public ClipSelectionWindow()
    {
        InitializeComponent();
        _canvas = this.FindControl<Canvas>("SelectionCanvas");
        if (_canvas != null)
        {
            _canvas.PointerPressed += OnCanvasPointerPressed;
            _canvas.PointerMoved += OnCanvasPointerMoved;
            _canvas.PointerReleased += OnCanvasPointerReleased;
            
            // Initialize selection after window is created and has bounds
            this.Opened += OnWindowOpened;
        }
        KeyDown += OnKeyDown;
        Console.WriteLine("[ClipSelectionWindow] Window initialized");
    }

    /// <summary>
    /// Initialize the selection rectangle (call before showing window).
    /// </summary>
    public void InitializeSelection(double? x = null, double? y = null, double? width = null, double? height = null)
    {
        // Explicit values apply only when all four are given, with width and height raised to at
        // least 50; otherwise a 400 by 300 selection is marked for centering. The Opened handler
        // recenters any negative coordinate, so an explicit negative x or y is also replaced.
        if (x.HasValue && y.HasValue && width.HasValue && height.HasValue)
        {
            _selectionX = x.Value;
            _selectionY = y.Value;
            _selectionWidth = Math.Max(width.Value, MinRectSize);
            _selectionHeight = Math.Max(height.Value, MinRectSize);
        }
        else
        {
            _selectionWidth = DefaultWidth;
            _selectionHeight = DefaultHeight;
            _selectionX = -1; // Will be centered after window opens
            _selectionY = -1;
        }
    }

    /// <summary>
    /// Runs once the window has bounds, which centering needs; e.g. a 1920 by 1080 window with the
    /// default 400 by 300 selection places it at (760, 390). The UI is built here because the
    /// instructions panel is also placed from Bounds.
    /// </summary>
    private void OnWindowOpened(object? sender, EventArgs e)
    {
        if (_canvas == null) return;
        
        // Center the selection if not set
        if (_selectionX < 0 || _selectionY < 0)
        {
            _selectionX = (Bounds.Width - _selectionWidth) / 2;
            _selectionY = (Bounds.Height - _selectionHeight) / 2;
        }
        
        CreateSelectionUI();
        UpdateSelectionUI();
        Console.WriteLine($"[ClipSelectionWindow] Selection initialized at ({_selectionX}, {_selectionY}) size {_selectionWidth}x{_selectionHeight}");
    }

    private void CreateSelectionUI()
    {
        if (_canvas == null) return;

        _selectionRectangle = new Rectangle
        {
            Stroke = Brushes.Red,
            StrokeThickness = 3,
            Fill = Brushes.Transparent
        };
        _canvas.Children.Add(_selectionRectangle);

        // Create 8 handles (no center handle - center uses body drag)
        _handleTopLeft = CreateHandle();
        _handleTopRight = CreateHandle();
        _handleBottomLeft = CreateHandle();
        _handleBottomRight = CreateHandle();
        _handleTop = CreateHandle();
        _handleBottom = CreateHandle();
        _handleLeft = CreateHandle();
        _handleRight = CreateHandle();

        _canvas.Children.Add(_handleTopLeft);
        _canvas.Children.Add(_handleTopRight);
        _canvas.Children.Add(_handleBottomLeft);
        _canvas.Children.Add(_handleBottomRight);
        _canvas.Children.Add(_handleTop);
        _canvas.Children.Add(_handleBottom);
        _canvas.Children.Add(_handleLeft);
        _canvas.Children.Add(_handleRight);

        // Position instructions panel
        var instructionsPanel = this.FindControl<Border>("InstructionsPanel");
        if (instructionsPanel != null)
        {
            // Puts the panel's left edge at half of the width left over after 600 units, e.g. 660
            // on a 1920-wide window.
            Canvas.SetLeft(instructionsPanel, (Bounds.Width - 600) / 2);
        }
    }

    private Rectangle CreateHandle()
    {
        return new Rectangle
        {
            Width = HandleSize,
            Height = HandleSize,
            Fill = Brushes.White,
            Stroke = Brushes.Red,
            StrokeThickness = 2
        };
    }

    /// <summary>
    /// Places the rectangle at the selection and moves each fixed-size handle so its center sits on
    /// a corner or edge midpoint; e.g. a selection at (100, 100) puts the top-left handle at (94,
    /// 94).
    /// </summary>
    private void UpdateSelectionUI()
    {
        if (_canvas == null || _selectionRectangle == null) return;

        // Update rectangle position and size
        Canvas.SetLeft(_selectionRectangle, _selectionX);
        Canvas.SetTop(_selectionRectangle, _selectionY);
        _selectionRectangle.Width = _selectionWidth;
        _selectionRectangle.Height = _selectionHeight;

        // Update handle positions
        UpdateHandle(_handleTopLeft, _selectionX - HandleSize/2, _selectionY - HandleSize/2);
        UpdateHandle(_handleTopRight, _selectionX + _selectionWidth - HandleSize/2, _selectionY - HandleSize/2);
        UpdateHandle(_handleBottomLeft, _selectionX - HandleSize/2, _selectionY + _selectionHeight - HandleSize/2);
        UpdateHandle(_handleBottomRight, _selectionX + _selectionWidth - HandleSize/2, _selectionY + _selectionHeight - HandleSize/2);
        UpdateHandle(_handleTop, _selectionX + _selectionWidth/2 - HandleSize/2, _selectionY - HandleSize/2);
        UpdateHandle(_handleBottom, _selectionX + _selectionWidth/2 - HandleSize/2, _selectionY + _selectionHeight - HandleSize/2);
        UpdateHandle(_handleLeft, _selectionX - HandleSize/2, _selectionY + _selectionHeight/2 - HandleSize/2);
        UpdateHandle(_handleRight, _selectionX + _selectionWidth - HandleSize/2, _selectionY + _selectionHeight/2 - HandleSize/2);
    }

    private void UpdateHandle(Rectangle? handle, double x, double y)
    {
        if (handle == null) return;
        Canvas.SetLeft(handle, x);
        Canvas.SetTop(handle, y);
    }

    /// <summary>
    /// SelectionCancelled is raised before Close is called.
    /// </summary>
    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            Console.WriteLine("[ClipSelectionWindow] Selection cancelled by user (Escape)");
            SelectionCancelled?.Invoke();
            Close();
        }
    }

    /// <summary>
    /// Picks the drag mode once per press; it stays fixed until release even if the pointer leaves
    /// the handle. The event is marked handled only when something was hit.
    /// </summary>
    private void OnCanvasPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (_canvas == null) return;
        
        var point = e.GetPosition(_canvas);
        _dragStartPoint = point;
        _dragStartRect = new Rect(_selectionX, _selectionY, _selectionWidth, _selectionHeight);
        _currentDragMode = GetDragMode(point);
        
        if (_currentDragMode != DragMode.None)
        {
            e.Handled = true;
        }
    }

    private void OnCanvasPointerMoved(object? sender, PointerEventArgs e)
    {
        if (_canvas == null) return;

        var currentPoint = e.GetPosition(_canvas);

        if (_currentDragMode == DragMode.None)
        {
            // With no drag active, a move only updates the cursor to show what a press here would
            // do.
            UpdateCursor(currentPoint);
            return;
        }

        var deltaX = currentPoint.X - _dragStartPoint.X;
        var deltaY = currentPoint.Y - _dragStartPoint.Y;

        switch (_currentDragMode)
        {
            case DragMode.Move:
                // Move clamps the position so the whole rectangle stays in the window: X is held
                // between 0 and Bounds.Width minus the width, and Y likewise.
                _selectionX = Math.Max(0, Math.Min(Bounds.Width - _selectionWidth, _dragStartRect.X + deltaX));
                _selectionY = Math.Max(0, Math.Min(Bounds.Height - _selectionHeight, _dragStartRect.Y + deltaY));
                break;
            case DragMode.ResizeTopLeft:
                ResizeFromTopLeft(deltaX, deltaY);
                break;
            case DragMode.ResizeTopRight:
                ResizeFromTopRight(deltaX, deltaY);
                break;
            case DragMode.ResizeBottomLeft:
                ResizeFromBottomLeft(deltaX, deltaY);
                break;
            case DragMode.ResizeBottomRight:
                ResizeFromBottomRight(deltaX, deltaY);
                break;
            case DragMode.ResizeTop:
                ResizeFromTop(deltaY);
                break;
            case DragMode.ResizeBottom:
                ResizeFromBottom(deltaY);
                break;
            case DragMode.ResizeLeft:
                ResizeFromLeft(deltaX);
                break;
            case DragMode.ResizeRight:
                ResizeFromRight(deltaX);
                break;
        }

        UpdateSelectionUI();
    }

    private void OnCanvasPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        _currentDragMode = DragMode.None;
    }

    /// <summary>
    /// Handles are tested before the body and corners before edges, so where hit areas overlap, as
    /// on a small selection, the earlier handle wins. A point inside the rectangle but on no handle
    /// moves it; any other point gives None.
    /// </summary>
    private DragMode GetDragMode(Point point)
    {
        if (IsPointInHandle(_handleTopLeft, point)) return DragMode.ResizeTopLeft;
        if (IsPointInHandle(_handleTopRight, point)) return DragMode.ResizeTopRight;
        if (IsPointInHandle(_handleBottomLeft, point)) return DragMode.ResizeBottomLeft;
        if (IsPointInHandle(_handleBottomRight, point)) return DragMode.ResizeBottomRight;
        if (IsPointInHandle(_handleTop, point)) return DragMode.ResizeTop;
        if (IsPointInHandle(_handleBottom, point)) return DragMode.ResizeBottom;
        if (IsPointInHandle(_handleLeft, point)) return DragMode.ResizeLeft;
        if (IsPointInHandle(_handleRight, point)) return DragMode.ResizeRight;

        if (point.X >= _selectionX && point.X <= _selectionX + _selectionWidth &&
            point.Y >= _selectionY && point.Y <= _selectionY + _selectionHeight)
        {
            return DragMode.Move;
        }

        return DragMode.None;
    }

    /// <summary>
    /// Tests against the handle's stored canvas position with a margin: from left minus 2 to left
    /// plus 16, so 18 units across for a 12-unit handle; e.g. a handle at 94 responds from 92 to
    /// 110.
    /// </summary>
    private bool IsPointInHandle(Rectangle? handle, Point point)
    {
        if (handle == null) return false;
        var left = Canvas.GetLeft(handle);
        var top = Canvas.GetTop(handle);
        var hitSize = HandleSize + 4; // Slightly larger hit area
        return point.X >= left - 2 && point.X <= left + hitSize &&
               point.Y >= top - 2 && point.Y <= top + hitSize;
    }

    /// <summary>
    /// Opposite corners share a diagonal cursor, and opposite edges share a vertical or horizontal
    /// one.
    /// </summary>
    private void UpdateCursor(Point point)
    {
        Cursor = GetDragMode(point) switch
        {
            DragMode.Move => new Cursor(StandardCursorType.SizeAll),
            DragMode.ResizeTopLeft or DragMode.ResizeBottomRight => new Cursor(StandardCursorType.TopLeftCorner),
            DragMode.ResizeTopRight or DragMode.ResizeBottomLeft => new Cursor(StandardCursorType.TopRightCorner),
            DragMode.ResizeTop or DragMode.ResizeBottom => new Cursor(StandardCursorType.SizeNorthSouth),
            DragMode.ResizeLeft or DragMode.ResizeRight => new Cursor(StandardCursorType.SizeWestEast),
            _ => Cursor.Default
        };
    }

    /// <summary>
    /// Corner resizes treat each axis on its own: a horizontal change that would drop below 50 or
    /// cross the left edge is ignored while the vertical one may still apply. E.g. a 400-wide
    /// rectangle at X 100 dragged left by 150 would put X at -50, so X and width keep their last
    /// accepted values.
    /// </summary>
    private void ResizeFromTopLeft(double deltaX, double deltaY)
    {
        var newX = _dragStartRect.X + deltaX;
        var newY = _dragStartRect.Y + deltaY;
        var newWidth = _dragStartRect.Width - deltaX;
        var newHeight = _dragStartRect.Height - deltaY;

        if (newWidth >= MinRectSize && newX >= 0)
        {
            _selectionX = newX;
            _selectionWidth = newWidth;
        }
        if (newHeight >= MinRectSize && newY >= 0)
        {
            _selectionY = newY;
            _selectionHeight = newHeight;
        }
    }

    private void ResizeFromTopRight(double deltaX, double deltaY)
    {
        var newY = _dragStartRect.Y + deltaY;
        var newWidth = _dragStartRect.Width + deltaX;
        var newHeight = _dragStartRect.Height - deltaY;

        // The right edge is checked with the current X, which this corner never changes.
        if (newWidth >= MinRectSize && _selectionX + newWidth <= Bounds.Width)
        {
            _selectionWidth = newWidth;
        }
        if (newHeight >= MinRectSize && newY >= 0)
        {
            _selectionY = newY;
            _selectionHeight = newHeight;
        }
    }

    private void ResizeFromBottomLeft(double deltaX, double deltaY)
    {
        var newX = _dragStartRect.X + deltaX;
        var newWidth = _dragStartRect.Width - deltaX;
        var newHeight = _dragStartRect.Height + deltaY;

        if (newWidth >= MinRectSize && newX >= 0)
        {
            _selectionX = newX;
            _selectionWidth = newWidth;
        }
        if (newHeight >= MinRectSize && _selectionY + newHeight <= Bounds.Height)
        {
            _selectionHeight = newHeight;
        }
    }

    /// <summary>
    /// The top-left stays put, so width and height are each bounded by 50 and by the window's right
    /// or bottom edge; e.g. X at 1600 in a 1920-wide window allows widths up to 320.
    /// </summary>
    private void ResizeFromBottomRight(double deltaX, double deltaY)
    {
        var newWidth = _dragStartRect.Width + deltaX;
        var newHeight = _dragStartRect.Height + deltaY;

        if (newWidth >= MinRectSize && _selectionX + newWidth <= Bounds.Width)
        {
            _selectionWidth = newWidth;
        }
        if (newHeight >= MinRectSize && _selectionY + newHeight <= Bounds.Height)
        {
            _selectionHeight = newHeight;
        }
    }

    /// <summary>
    /// Y and height change by opposite amounts, so the bottom edge stays fixed; the change is
    /// dropped whole if height would fall below 50 or Y below 0.
    /// </summary>
    private void ResizeFromTop(double deltaY)
    {
        var newY = _dragStartRect.Y + deltaY;
        var newHeight = _dragStartRect.Height - deltaY;

        if (newHeight >= MinRectSize && newY >= 0)
        {
            _selectionY = newY;
            _selectionHeight = newHeight;
        }
    }

    private void ResizeFromBottom(double deltaY)
    {
        var newHeight = _dragStartRect.Height + deltaY;

        if (newHeight >= MinRectSize && _selectionY + newHeight <= Bounds.Height)
        {
            _selectionHeight = newHeight;
        }
    }

    /// <summary>
    /// The same rule as ResizeFromTop on the horizontal axis: the right edge stays fixed while X
    /// and width change together.
    /// </summary>
    private void ResizeFromLeft(double deltaX)
    {
        var newX = _dragStartRect.X + deltaX;
        var newWidth = _dragStartRect.Width - deltaX;

        if (newWidth >= MinRectSize && newX >= 0)
        {
            _selectionX = newX;
            _selectionWidth = newWidth;
        }
    }

    /// <summary>
    /// Only the width changes, bounded by 50 and by the window's right edge.
    /// </summary>
    private void ResizeFromRight(double deltaX)
    {
        var newWidth = _dragStartRect.Width + deltaX;

        if (newWidth >= MinRectSize && _selectionX + newWidth <= Bounds.Width)
        {
            _selectionWidth = newWidth;
        }
    }
}
