/*
 * Runs the life of a popup alert about an outbound network connection. On load it fills the labels
 * from the alert, places the window in the bottom-right corner of the monitor work area, fades it
 * in, starts a one-second countdown and asks the pipe client for an AI verdict. Each button, the
 * close button and countdown expiry all go through ResolveAndClose, which sets Resolution, cancels
 * the AI request, sends the choice in the background and fades the window out before closing. Two
 * integer flags, _isResolved and _isClosed, are each switched once with Interlocked.Exchange and
 * read with Volatile.Read, so late callbacks skip their work. Geometry is recomputed from the work
 * area on load, on size, display or AI content changes, but after a user drag it is only clamped
 * inside the monitor.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Animation;
using Microsoft.Win32;
using StartupMonitor.Shared.Models;
using StartupMonitor.Shared.Models.Firewall;
using StartupMonitor.UI.Services;

namespace StartupMonitor.UI.Views.Dialogs
{
    public partial class NetworkConnectionAlertWindow
    {
        private void OnWindowLoaded(object sender, RoutedEventArgs e)
        {
            // The window can be closed before Loaded fires; returning here keeps the timer stopped
            // and the static SystemEvents handler unregistered.
            if (Volatile.Read(ref _isClosed) != 0)
            {
                return;
            }

            FillAlertFields();
            RepositionWindow(animate: false);
            FadeIn();
            UpdateCountdownText();
            // The timer starts only after the text shows the full count, so the first tick moves
            // the display from the total to one less.
            _countdownTimer.Start();

            // Keep the balloon attached to its current monitor when display settings change.
            SystemEvents.DisplaySettingsChanged += OnDisplaySettingsChanged;

            // Not awaited; LoadAiVerdictAsync catches its own exceptions. The token lets
            // ResolveAndClose or OnWindowClosed cancel a pending request.
            _ = LoadAiVerdictAsync(_aiCts.Token);
        }

        private void OnWindowClosed(object sender, EventArgs e)
        {
            // Exchange returns the previous value, so a repeated Closed call returns here and the
            // cleanup below runs once. Removing the SystemEvents handler matters because a static
            // event keeps a reference to the window.
            if (Interlocked.Exchange(ref _isClosed, 1) != 0)
            {
                return;
            }

            SystemEvents.DisplaySettingsChanged -= OnDisplaySettingsChanged;
            SizeChanged -= OnWindowSizeChanged;
            MouseEnter -= OnWindowMouseEnter;
            MouseLeave -= OnWindowMouseLeave;
            MouseLeftButtonDown -= OnDragMove;
            Loaded -= OnWindowLoaded;

            _countdownTimer.Stop();
            _countdownTimer.Tick -= OnCountdownTick;
            // Cancelling keeps a pending AI result from updating controls of a closed window.
            CancelAiEvaluation();
        }

        private void OnWindowMouseEnter(object sender, MouseEventArgs e)
        {
            // Once resolved, the timer is stopped and the buttons are disabled, so hovering must
            // not relabel or restart the countdown.
            if (Volatile.Read(ref _isResolved) != 0)
            {
                return;
            }

            // The flag also makes UpdateCountdownText and OnCountdownTick return early, so the
            // paused label stays until the mouse leaves.
            _isPausedByHover = true;
            _countdownTimer.Stop();
            TxtCountdown.Text = LocalizationService.Instance.NetAlertCountdownPaused;
        }

        private void OnWindowMouseLeave(object sender, MouseEventArgs e)
        {
            if (Volatile.Read(ref _isResolved) != 0)
            {
                return;
            }

            // The flag is cleared before UpdateCountdownText, which would otherwise return early
            // and leave the paused label. _remainingSeconds did not change while hovered, so the
            // count resumes where it stopped.
            _isPausedByHover = false;
            UpdateCountdownText();
            _countdownTimer.Start();
        }

        private void OnDragMove(object sender, MouseButtonEventArgs e)
        {
            // WPF's DragMove throws when the left button is not down, so other button states are
            // ignored.
            if (e.ButtonState != MouseButtonState.Pressed)
            {
                return;
            }

            try
            {
                // Set before dragging so that every later RepositionWindow call only clamps the
                // window instead of snapping it back to the corner.
                _isManuallyMoved = true;
                DragMove();
                // DragMove returns when the drag ends, so the clamp pulls a window dropped partly
                // off-screen back inside the work area with the 10 px margin.
                ClampInsideCurrentMonitor();
            }
            catch (InvalidOperationException ex)
            {
                App.Log($"NetworkConnectionAlertWindow.DragMove: {ex.Message}");
            }
        }

        private void FillAlertFields()
        {
            try
            {
                LocalizationService loc = LocalizationService.Instance;

                // A blank name shows a localized placeholder. The path tooltip gets the raw value
                // even when the text shows the placeholder.
                TxtProcessName.Text = string.IsNullOrWhiteSpace(_alert.ProcessName)
                    ? loc.NetAlertUnknownProcess
                    : _alert.ProcessName.Trim();

                TxtProcessPid.Text = string.Format(loc.NetAlertPidFormat, _alert.ProcessId);

                TxtProcessPath.Text = string.IsNullOrWhiteSpace(_alert.ProcessPath)
                    ? loc.NetAlertUnknownPath
                    : _alert.ProcessPath;
                TxtProcessPath.ToolTip = _alert.ProcessPath;

                TxtRemoteEndpoint.Text = _alert.RemotePort > 0
                    ? $"{_alert.RemoteAddress}:{_alert.RemotePort}"
                    : _alert.RemoteAddress;
                TxtRemoteEndpoint.ToolTip = TxtRemoteEndpoint.Text;

                // A value such as " tcp " is shown as "TCP"; a blank protocol uses the localized
                // default.
                TxtProtocol.Text = string.IsNullOrWhiteSpace(_alert.Protocol)
                    ? loc.NetAlertProtocolDefault
                    : _alert.Protocol.Trim().ToUpperInvariant();

                (string countryName, string countryFlag, bool resolved) = GeoIpLookupService.Resolve(_alert.RemoteAddress);
                // An empty lookup result falls back to a globe glyph and a localized country
                // label.
                TxtCountryFlag.Text = string.IsNullOrEmpty(countryFlag) ? "🌐" : countryFlag;
                TxtCountryName.Text = string.IsNullOrEmpty(countryName) ? loc.NetAlertCountryInternet : countryName;

                UpdateCountdownText();
            }
            catch (Exception ex)
            {
                // The exception is logged and the window still shows, with whatever fields were
                // filled before the failure.
                App.Log($"NetworkConnectionAlertWindow.FillAlertFields: {ex.Message}");
            }
        }

        private void OnDisplaySettingsChanged(object? sender, EventArgs e)
        {
            try
            {
                // The event is not guaranteed to arrive on the UI thread, so the work is queued on
                // the window's dispatcher. The closed check runs inside the queued action because
                // the window can close between queueing and running.
                _ = Dispatcher.InvokeAsync(() =>
                {
                    if (Volatile.Read(ref _isClosed) == 0)
                    {
                        RepositionWindow(animate: false);
                    }
                });
            }
            catch (InvalidOperationException ex)
            {
                App.Log($"NetworkConnectionAlertWindow.DisplaySettingsChanged: {ex.Message}");
            }
        }

        private void OnWindowSizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (Volatile.Read(ref _isClosed) != 0)
            {
                return;
            }

            if (!e.HeightChanged && !e.WidthChanged)
            {
                return;
            }

            // When the AI verdict changes the height, keep the bottom edge in place.
            // Top is only adjusted when the height has actually changed.
            if (e.HeightChanged && !double.IsNaN(_lastLayoutHeight) && !double.IsNaN(Top))
            {
                // Example: the height grows from 400 to 460, giving a delta of 60. Top moves up by
                // 60, so the bottom edge stays put. Changes of half a pixel or less are ignored.
                double heightDelta = e.NewSize.Height - _lastLayoutHeight;
                if (Math.Abs(heightDelta) > 0.5)
                {
                    Top -= heightDelta;
                }
            }

            // Recorded after every size change. The first change only records a height, because
            // the previous value starts as NaN.
            _lastLayoutHeight = e.NewSize.Height;

            RepositionWindow(animate: false);
        }

        private double CalculateFixedHeight()
        {
            // This returns the height taken away from the upper scroll area: the footer's natural
            // height plus the Border's vertical margin, padding and border thickness.
            double horizontalShellThickness = RootBorder.Margin.Left + RootBorder.Margin.Right + RootBorder.Padding.Left + RootBorder.Padding.Right + RootBorder.BorderThickness.Left + RootBorder.BorderThickness.Right;
            double verticalShellThickness = RootBorder.Margin.Top + RootBorder.Margin.Bottom + RootBorder.Padding.Top + RootBorder.Padding.Bottom + RootBorder.BorderThickness.Top + RootBorder.BorderThickness.Bottom;
            // The footer is measured at the window width minus the horizontal shell, at least 1,
            // with unlimited height, so DesiredSize is its full unclipped height.
            FooterPanel.Measure(new Size(Math.Max(1, Width - horizontalShellThickness), double.PositiveInfinity));

            return FooterPanel.DesiredSize.Height + verticalShellThickness;
        }

        private void UpdateContentViewport(Rect workArea)
        {
            // Example: a work area 1040 high gives 1020 available. With a fixed height of 300, the
            // content viewer is capped at 720, and the footer viewer at 1020 minus the vertical
            // shell.
            double availableHeight = Math.Max(1, workArea.Height - (ScreenMargin * 2));
            double fixedHeight = CalculateFixedHeight();
            double verticalShellThickness = RootBorder.Margin.Top + RootBorder.Margin.Bottom + RootBorder.Padding.Top + RootBorder.Padding.Bottom + RootBorder.BorderThickness.Top + RootBorder.BorderThickness.Bottom;

            ContentScrollViewer.MaxHeight = Math.Max(0, availableHeight - fixedHeight);
            FooterScrollViewer.MaxHeight = Math.Max(1, availableHeight - verticalShellThickness);
            AiScrollViewer.MaxHeight = double.PositiveInfinity;
        }

        internal void ApplyAdaptiveGeometry(Rect workArea)
        {
            // RepositionWindow filters out non-positive sizes before calling this. A NaN or
            // infinite size still throws here, and its catch logs it.
            if (workArea.IsEmpty || !double.IsFinite(workArea.Width) || !double.IsFinite(workArea.Height)
                || workArea.Width <= 0 || workArea.Height <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(workArea), "Рабочая область должна иметь конечные положительные размеры.");
            }

            double availableWidth = Math.Max(1, workArea.Width - (ScreenMargin * 2));
            double availableHeight = Math.Max(1, workArea.Height - (ScreenMargin * 2));

            // The minimums are capped by the available space so they never exceed the maximums.
            // Example: a work area 300 wide gives 280 available, so MinWidth and MaxWidth are both
            // 280.
            MinWidth = Math.Min(MinimumWindowWidth, availableWidth);
            MaxWidth = Math.Min(AdaptiveMaxWindowWidth, availableWidth);
            MinHeight = Math.Min(MinimumWindowHeight, availableHeight);
            MaxHeight = availableHeight;

            double preferredWidth = GetPreferredWidth(workArea);
            // Width is assigned only when it is unset or more than 1 px away, so a near-equal
            // width does not start another layout and SizeChanged pass.
            if (double.IsNaN(Width) || Math.Abs(Width - preferredWidth) > 1)
            {
                Width = preferredWidth;
            }

            UpdateContentViewport(workArea);
        }

        internal static double GetPreferredWidth(Rect workArea)
        {
            double availableWidth = Math.Max(1, workArea.Width - (ScreenMargin * 2));
            // Work area up to 750 px high: 560, up to 850 px: 520, otherwise 490.
            double preferredWidth = workArea.Height <= 750 ? AdaptiveMaxWindowWidth
                : workArea.Height <= 850 ? 520
                : DefaultWindowWidth;

            // Capped by the available width. Examples: 1920×1040 gives 490, 1366×728 gives 560,
            // and 500×700 gives min(560, 480) = 480.
            return Math.Min(preferredWidth, availableWidth);
        }
        /// <summary>Перемещает окно в правый нижний угол рабочей области текущего монитора с фиксированным 10 px отступом.</summary>
        private void RepositionWindow(bool animate = false)
        {
            try
            {
                if (Volatile.Read(ref _isClosed) != 0)
                {
                    return;
                }

                // Of this method's calls, only the first passes true. The flag is set right after,
                // even if the rest of the placement returns early or fails.
                Rect workArea = WindowHelper.GetCurrentMonitorWorkArea(this, !_initialPlacementComplete);
                _initialPlacementComplete = true;

                if (workArea.Width <= 0 || workArea.Height <= 0)
                {
                    return;
                }

                ApplyAdaptiveGeometry(workArea);

                // Before the first layout, ActualWidth and ActualHeight are 0. The fallbacks are
                // the preferred width, then the desired height, then 440.
                double actualWidth = ActualWidth > 0 ? ActualWidth : GetPreferredWidth(workArea);
                double actualHeight = ActualHeight > 0 ? ActualHeight : DesiredSize.Height > 0 ? DesiredSize.Height : FallbackWindowHeight;
                // Example: a work area 1040 high caps the height at 1020, but the cap never drops
                // below 220.
                double maxAvailableHeight = Math.Max(MinimumWindowHeight, workArea.Height - (ScreenMargin * 2));
                actualHeight = Math.Min(actualHeight, maxAvailableHeight);

                // Example: work area 0–1920 × 0–1040, width 490 and height 440 give Left = 1420
                // and Top = 590. Left never goes past the left edge plus 10.
                double targetLeft = Math.Max(workArea.Left + ScreenMargin, workArea.Right - actualWidth - ScreenMargin);
                double targetTop = workArea.Bottom - actualHeight - ScreenMargin;

                // After a drag, ApplyAdaptiveGeometry has still updated the size limits, but the
                // corner position is not applied.
                if (_isManuallyMoved)
                {
                    ClampInsideCurrentMonitor();
                    return;
                }

                Left = targetLeft;

                if (animate && !double.IsNaN(Top) && Math.Abs(Top - targetTop) > 1)
                {
                    // Clearing the running animation first makes Top read its base value, so From
                    // starts from the real current position.
                    BeginAnimation(TopProperty, null);

                    DoubleAnimation anim = new DoubleAnimation
                    {
                        From = Top,
                        To = targetTop,
                        Duration = TimeSpan.FromMilliseconds(200),
                        EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut },
                        FillBehavior = FillBehavior.HoldEnd
                    };

                    // HoldEnd keeps the animated value shown. Setting the local Top on completion
                    // makes the base value match, so clearing the animation later does not make
                    // the window jump.
                    anim.Completed += (_, _) =>
                    {
                        if (Volatile.Read(ref _isClosed) == 0)
                        {
                            Top = targetTop;
                        }
                    };

                    BeginAnimation(TopProperty, anim);
                }
                else
                {
                    // An active animation on Top would override a local value, so it is removed
                    // before assigning.
                    BeginAnimation(TopProperty, null);
                    Top = targetTop;
                }
            }
            catch (Exception ex)
            {
                App.Log($"NetworkConnectionAlertWindow.Reposition: {ex.Message}");
            }
        }

        private void ClampInsideCurrentMonitor()
        {
            try
            {
                Rect workArea = WindowHelper.GetCurrentMonitorWorkArea(this, false);
                if (workArea.Width <= 0 || workArea.Height <= 0)
                {
                    return;
                }

                double actualWidth = ActualWidth > 0 ? ActualWidth : GetPreferredWidth(workArea);
                double actualHeight = ActualHeight > 0 ? ActualHeight : FallbackWindowHeight;

                double minLeft = workArea.Left + ScreenMargin;
                double minTop = workArea.Top + ScreenMargin;
                // Max keeps each upper bound at or above its lower bound, as Math.Clamp requires.
                // A window wider than the work area is then pinned to minLeft.
                double maxLeft = Math.Max(minLeft, workArea.Right - actualWidth - ScreenMargin);
                double maxTop = Math.Max(minTop, workArea.Bottom - actualHeight - ScreenMargin);

                // NaN means no position has been set yet, so the window goes straight to the
                // bottom-right corner.
                if (double.IsNaN(Left) || double.IsNaN(Top))
                {
                    Left = maxLeft;
                    Top = maxTop;
                    return;
                }

                Left = Math.Clamp(Left, minLeft, maxLeft);
                Top = Math.Clamp(Top, minTop, maxTop);
            }
            catch (Exception ex)
            {
                App.Log($"NetworkConnectionAlertWindow.ClampInsideCurrentMonitor: {ex.Message}");
            }
        }

        private void FadeIn()
        {
            try
            {
                // Opacity goes from 0 to 1 in 220 ms.
                DoubleAnimation fade = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(220));
                BeginAnimation(OpacityProperty, fade);
            }
            catch (InvalidOperationException ex)
            {
                App.Log($"NetworkConnectionAlertWindow.FadeIn: {ex.Message}");
                // If the animation cannot start, the window is made fully opaque so it does not
                // stay invisible.
                Opacity = 1;
            }
        }

        /// <summary>Обновляет видимое отображение таймера обратного отсчета.</summary>
        private void UpdateCountdownText()
        {
            if (_isPausedByHover)
            {
                return;
            }

            TxtCountdown.Text = string.Format(
                LocalizationService.Instance.NetAlertCountdownFormat,
                _remainingSeconds);

            // The bar mirrors the remaining seconds and never goes below 0. The constructor sets
            // Maximum to the total.
            CountdownBar.Value = Math.Max(0, _remainingSeconds);
        }

        private void OnCountdownTick(object? sender, EventArgs e)
        {
            if (Volatile.Read(ref _isResolved) != 0 || _isPausedByHover)
            {
                return;
            }

            // With the default of 30, the 30th tick reaches 0 and resolves as TimedOut, so the
            // text never shows 0.
            _remainingSeconds--;

            if (_remainingSeconds <= 0)
            {
                ResolveAndClose(NetworkAlertResolution.TimedOut);
                return;
            }

            UpdateCountdownText();
        }

        private void OnWhitelistClick(object sender, RoutedEventArgs e) =>
            ResolveAndClose(NetworkAlertResolution.AllowWhitelist);

        private void OnAllowSessionClick(object sender, RoutedEventArgs e) =>
            ResolveAndClose(NetworkAlertResolution.AllowSession);

        private void OnBlockSessionClick(object sender, RoutedEventArgs e) =>
            ResolveAndClose(NetworkAlertResolution.BlockSession);

        private void OnBlockAlwaysClick(object sender, RoutedEventArgs e) =>
            ResolveAndClose(NetworkAlertResolution.BlockAlways);

        private void OnAllowPortClick(object sender, RoutedEventArgs e) =>
            ResolveAndClose(NetworkAlertResolution.AllowPort);

        /// <summary>
        /// The close button sends TimedOut, the same resolution as countdown expiry.
        /// </summary>
        private void OnCloseClick(object sender, RoutedEventArgs e) =>
            ResolveAndClose(NetworkAlertResolution.TimedOut);

        /// <summary>
        /// Фиксирует пользовательское решение и закрывает окно немедленно.
        /// IPC-вызов выполняется в фоне и не может блокировать закрытие оверлея.
        /// </summary>
        private void ResolveAndClose(NetworkAlertResolution resolution)
        {
            // Only the first resolution counts. A click during the fade-out, or a tick after a
            // click, returns here.
            if (Interlocked.Exchange(ref _isResolved, 1) != 0)
            {
                return;
            }

            // Resolution is set before the window closes, so code that reads it after closing sees
            // the choice.
            Resolution = resolution;
            CancelAiEvaluation();
            _countdownTimer.Stop();
            // Disabling the buttons blocks further clicks during the 200 ms fade-out.
            SetButtonsEnabled(false);
            // Null alert strings become empty strings in the request.
            ResolveNetworkAlertRequest request = new ResolveNetworkAlertRequest
            {
                AlertId = _alert.AlertId,
                ProcessPath = _alert.ProcessPath ?? string.Empty,
                ProcessName = _alert.ProcessName ?? string.Empty,
                RemoteAddress = _alert.RemoteAddress ?? string.Empty,
                RemotePort = _alert.RemotePort,
                Resolution = resolution
            };

            // Not awaited: the window fades and closes whether or not the pipe call finishes.
            _ = SendResolutionInBackgroundAsync(request);

            FadeOutAndClose();
        }

        private async Task SendResolutionInBackgroundAsync(ResolveNetworkAlertRequest request)
        {
            try
            {
                using CancellationTokenSource cts = new(TimeSpan.FromSeconds(5));
                // The call is limited to five seconds. Cancellation is ignored and other failures
                // are logged. Nothing after the await touches the UI, so ConfigureAwait(false) is
                // used.
                await _pipeClient.ResolveNetworkAlertAsync(request, cts.Token)
                    .ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Тайм-аут IPC-вызова — окно закрывается независимо от него.
            }
            catch (Exception ex)
            {
                App.Log($"NetworkConnectionAlertWindow.Resolve: {ex.Message}");
            }
        }
        private void CancelAiEvaluation()
        {
            try
            {
                // Both ResolveAndClose and OnWindowClosed call this, and a second Cancel does
                // nothing. Once LoadAiVerdictAsync's finally has disposed the source, Cancel
                // throws ObjectDisposedException, which is caught.
                _aiCts.Cancel();
            }
            catch (ObjectDisposedException)
            {
                // Источник отмены уже освобождён после завершения AI-оценки — это штатно.
            }
        }

        private void SetButtonsEnabled(bool enabled)
        {
            // In the shown code this is only called with false, from ResolveAndClose.
            BtnWhitelist.IsEnabled = enabled;
            BtnAllowSession.IsEnabled = enabled;
            BtnBlockSession.IsEnabled = enabled;
            BtnBlockAlways.IsEnabled = enabled;
            BtnAllowPort.IsEnabled = enabled;
            BtnClose.IsEnabled = enabled;
        }

        private async Task LoadAiVerdictAsync(CancellationToken ct)
        {
            try
            {
                // An alert that already carries a purpose is shown without a pipe call.
                if (!string.IsNullOrWhiteSpace(_alert.AiPurpose))
                {
                    DisplayAiVerdict(_alert.AiPurpose, _alert.AiBlockingRisk,
                        _alert.AiRecommendation, _alert.AiRecommendedAction);
                    return;
                }

                // ConfigureAwait(true) resumes on the UI thread, which the control updates and the
                // alert writes below need.
                EvaluateNetworkAlertResponsePayload? current = await _pipeClient.EvaluateNetworkAlertAsync(
                    _alert.AlertId,
                    _alert.ProcessName,
                    _alert.ProcessPath,
                    _alert.RemoteAddress,
                    _alert.RemotePort,
                    ct).ConfigureAwait(true);

                // The window may have been resolved or closed while the request was running.
                if (ct.IsCancellationRequested || Volatile.Read(ref _isClosed) != 0)
                {
                    return;
                }

                if (current is not null && !string.IsNullOrWhiteSpace(current.Purpose))
                {
                    // The verdict is written into the alert object passed to the constructor,
                    // which any other holder of that object can see.
                    _alert.AiPurpose = current.Purpose;
                    _alert.AiBlockingRisk = current.BlockingRisk;
                    _alert.AiRecommendation = current.Recommendation;
                    _alert.AiRecommendedAction = current.RecommendedAction;

                    DisplayAiVerdict(current.Purpose, current.BlockingRisk,
                        current.Recommendation, current.RecommendedAction);
                    return;
                }

                // A null response or a blank purpose shows the standard fallback text.
                DisplayAiFallback();
            }
            catch (OperationCanceledException)
            {
                // Пользовательское решение закрыло окно — штатная отмена без UI-обновлений.
            }
            catch (Exception ex)
            {
                // After cancellation or close, errors are neither logged nor shown.
                if (!ct.IsCancellationRequested && Volatile.Read(ref _isClosed) == 0)
                {
                    App.Log($"NetworkConnectionAlertWindow.LoadAiVerdict: {ex.Message}");
                    DisplayAiFallback();
                }
            }
            finally
            {
                try
                {
                    // The source is disposed after every outcome. Later CancelAiEvaluation calls
                    // rely on their ObjectDisposedException catch.
                    _aiCts.Dispose();
                }
                catch (ObjectDisposedException)
                {
                }
            }
        }

        private void DisplayAiVerdict(string purpose, string risk, string rec, string action)
        {
            if (Volatile.Read(ref _isClosed) != 0)
            {
                return;
            }

            LocalizationService loc = LocalizationService.Instance;
            AiLoadingPanel.Visibility = Visibility.Collapsed;
            AiScrollViewer.Visibility = Visibility.Visible;
            AiContentPanel.Visibility = Visibility.Visible;

            TxtAiPurpose.Text = !string.IsNullOrWhiteSpace(purpose) ? purpose : loc.NetAlertAiPurposeFallback;
            TxtAiBlockingRisk.Text = !string.IsNullOrWhiteSpace(risk) ? risk : loc.NetAlertAiRiskFallback;
            TxtAiRecommendation.Text = !string.IsNullOrWhiteSpace(rec) ? rec : loc.NetAlertAiRecommendationFallback;
            // Known action codes map to localized text. Any other non-blank code, such as
            // "AllowPort", is shown as it is, and a blank one shows nothing.
            TxtAiRecommendedAction.Text = action switch
            {
                "AllowAlways" => loc.NetAlertRecAllowAlways,
                "AllowSession" => loc.NetAlertRecAllowSession,
                "BlockAlways" => loc.NetAlertRecBlockAlways,
                "BlockSession" => loc.NetAlertRecBlockSession,
                _ => string.IsNullOrWhiteSpace(action) ? string.Empty : action
            };

            // UpdateLayout measures the new AI text first, so RepositionWindow computes Top from
            // the new height.
            UpdateLayout();
            RepositionWindow(animate: false);
        }

        private void DisplayAiFallback()
        {
            if (Volatile.Read(ref _isClosed) != 0)
            {
                return;
            }

            LocalizationService loc = LocalizationService.Instance;
            AiLoadingPanel.Visibility = Visibility.Collapsed;
            AiScrollViewer.Visibility = Visibility.Visible;
            AiContentPanel.Visibility = Visibility.Visible;
            TxtAiPurpose.Text = loc.NetAlertAiUnavailable;
            TxtAiBlockingRisk.Text = loc.NetAlertAiStandardRisk;
            TxtAiRecommendation.Text = loc.NetAlertAiStandardRecommendation;
            TxtAiRecommendedAction.Text = string.Empty;

            UpdateLayout();
            RepositionWindow(animate: false);
        }

        private void FadeOutAndClose()
        {
            try
            {
                // The fade starts from the current opacity, which may be partway through the
                // fade-in, and reaches 0 in 200 ms. Close then raises Closed, which runs
                // OnWindowClosed.
                DoubleAnimation fadeOut = new(Opacity, 0, TimeSpan.FromMilliseconds(200));
                fadeOut.Completed += (_, _) =>
                {
                    try
                    {
                        Close();
                    }
                    catch (InvalidOperationException ex)
                    {
                        App.Log($"NetworkConnectionAlertWindow.Close: {ex.Message}");
                    }
                };

                BeginAnimation(OpacityProperty, fadeOut);
            }
            catch (InvalidOperationException ex)
            {
                App.Log($"NetworkConnectionAlertWindow.FadeOut: {ex.Message}");
                // If the fade cannot start, the window closes at once so the alert never stays
                // open after a resolution.
                try { Close(); }
                catch (InvalidOperationException closeEx) { App.Log($"NetworkConnectionAlertWindow.CloseFallback: {closeEx.Message}"); }
            }
        }
    }
}
