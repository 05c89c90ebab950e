/*
 * Keeps at most one highlighter overlay window open and mirrors its state for callers on any
 * thread. The public flags change at once on the calling thread, while creating, activating and
 * closing the window is queued to the Avalonia UI thread. ShowHighlighter reuses an open window of
 * the same mode or replaces one of the other mode, and each show restarts an auto-exit timer that
 * later calls HideHighlighter. The window's own Escaped and Closed events feed back into the
 * flags, so a user dismissing it is reflected too.
 */
using System;
using Avalonia;
using Avalonia.Media;
using Avalonia.Threading;
using MeetingControlServer.Avalonia.Views;

namespace MeetingControlServer.Avalonia.Services
{
    /// <summary>
    /// Manages the lifecycle of the <see cref="HighlighterOverlayWindow"/>.
    /// Ensures the overlay is created, shown, hidden and disposed correctly.
    /// </summary>
    public class HighlighterOverlayManager
    {
        private static HighlighterOverlayManager? _instance;
        private static readonly object _lock = new object();
        
        private HighlighterOverlayWindow? _overlayWindow;
        private DispatcherTimer? _autoExitTimer;
        
        /// <summary>
        /// Gets the singleton instance of the manager.
        /// </summary>
        public static HighlighterOverlayManager Instance
        {
            get
            {
                // Double-checked locking: the outer check skips the lock once the manager exists,
                // and the inner one stops two threads that both saw null from making two managers.
                if (_instance == null)
                {
                    lock (_lock)
                    {
                        if (_instance == null)
                        {
                            _instance = new HighlighterOverlayManager();
                        }
                    }
                }
                return _instance;
            }
        }
        
        /// <summary>
        /// Gets a value indicating whether the highlighter is currently active/visible.
        /// </summary>
        public bool IsActive { get; private set; }
        
        /// <summary>
        /// Gets a value indicating whether the overlay is in spotlight mode.
        /// </summary>
        public bool IsSpotlight { get; private set; }
        
        /// <summary>
        /// Shows the highlighter overlay with the specified marker color.
        /// </summary>
        /// <param name="markerColor">The color of the digital marker (e.g. pencil alpha at normal opacity).</param>
        /// <param name="opacityPercent">Overlay opacity 0-100.</param>
        /// <param name="spotlight">True for spotlight mode: whole desktop at the opacity, a window-sized hole around the cursor.</param>
        public void ShowHighlighter(Color markerColor, int opacityPercent, bool spotlight = false)
        {
            Console.WriteLine($"[HighlighterOverlayManager] ShowHighlighter opacity={opacityPercent} spotlight={spotlight}");

            // Set before the UI work is queued so callers see the new state at once, even though
            // the window appears later.
            IsActive = true;
            IsSpotlight = spotlight;

            Dispatcher.UIThread.InvokeAsync(() =>
            {
                try
                {
                    // Spotlight mode is fixed when the window is built, so switching mode closes
                    // the old window and builds a new one below.
                    if (_overlayWindow != null && _overlayWindow.IsSpotlight != spotlight)
                    {
                        CloseWindowInternal();
                    }

                    if (_overlayWindow == null)
                    {
                        _overlayWindow = new HighlighterOverlayWindow(markerColor, opacityPercent, spotlight);

                        _overlayWindow.Escaped += OnEscaped;
                        _overlayWindow.Closed += OnWindowClosed;

                        // Show (not ShowDialog) so the window doesn't modally block the
                        // gRPC request that triggered it or the rest of the UI.
                        _overlayWindow.Show();
                    }

                    // Every show activates the window and restarts the timer, so repeated shows
                    // extend its time on screen: with a 10 s duration, shows at 0 s and 6 s hide
                    // it at 16 s.
                    _overlayWindow.Activate();
                    StartAutoExitTimer();

                    // Re-assert after Activate: focus frames can arrive before
                    // the overlay is on screen
                    IsActive = true;
                    IsSpotlight = spotlight;
                    Console.WriteLine("[HighlighterOverlayManager] Overlay shown");
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[HighlighterOverlayManager] Error showing overlay: {ex.Message}");
                    
                    // Cleanup on error
                    _overlayWindow = null;
                    IsActive = false;
                }
            });
        }

        /// <summary>
        /// Hides the highlighter overlay if it is currently showing.
        /// </summary>
        public void HideHighlighter()
        {
            Console.WriteLine("[HighlighterOverlayManager] HideHighlighter");

            // The flags drop at once; the close itself waits for the UI thread.
            IsActive = false;
            IsSpotlight = false;

            Dispatcher.UIThread.InvokeAsync(() =>
            {
                CloseWindowInternal();
            });
        }
        
        /// <summary>
        /// Starts the timer that auto-exits the overlay after the configured duration.
        /// </summary>
        private void StartAutoExitTimer()
        {
            StopAutoExitTimer();

            // The duration is read on each start, so a changed setting applies from the next show.
            var seconds = HostSettings.HighlighterDurationSeconds;
            _autoExitTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(seconds)
            };
            // DispatcherTimer ticks on the UI thread; the tick hides through the public method so
            // the flags are cleared as well.
            _autoExitTimer.Tick += (_, _) =>
            {
                Console.WriteLine($"[HighlighterOverlayManager] Auto-exit after {seconds}s");
                HideHighlighter();
            };
            _autoExitTimer.Start();
        }
        
        /// <summary>
        /// Stops the auto-exit timer if it's running.
        /// </summary>
        private void StopAutoExitTimer()
        {
            if (_autoExitTimer != null)
            {
                _autoExitTimer.Stop();
                _autoExitTimer = null;
            }
        }
        
        /// <summary>
        /// Called when the overlay window is escaped by the user (right-click or double-click)
        /// </summary>
        private void OnEscaped()
        {
            Console.WriteLine("[HighlighterOverlayManager] Overlay escaped by user");
            
            // Update state - the window will be closed by the window itself
            IsActive = false;
            IsSpotlight = false;
        }
        
        /// <summary>
        /// Handles the window closed event
        /// </summary>
        private void OnWindowClosed(object? sender, EventArgs e)
        {
            // Stops the pending auto-exit whenever a window closes, including one the user
            // escaped.
            StopAutoExitTimer();
            
            // Unsubscribe from events
            if (_overlayWindow != null)
            {
                // Unhooking detaches the closed window from this manager's handlers.
                _overlayWindow.Escaped -= OnEscaped;
                _overlayWindow.Closed -= OnWindowClosed;
                
                // Window is closed, clear reference
                _overlayWindow = null;
            }
            
            IsActive = false;
            IsSpotlight = false;
        }
        
        /// <summary>
        /// Internal method to close the window on the UI thread
        /// </summary>
        private void CloseWindowInternal()
        {
            StopAutoExitTimer();
            
            if (_overlayWindow != null)
            {
                try
                {
                    // Close failures are only logged; the reference is cleared regardless so the
                    // next show starts over.
                    _overlayWindow.Close();
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[HighlighterOverlayManager] Error closing overlay: {ex.Message}");
                }
                
                _overlayWindow = null;
            }
        }
    }
}
