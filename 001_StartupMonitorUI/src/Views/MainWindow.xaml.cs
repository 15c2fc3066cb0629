/*
 * Hosts the app's main window. It restores the saved size, position and state, and runs a staged
 * startup behind an overlay: it makes sure the background service is running, connects over a
 * separate pipe with retries, loads entries and blacklist rules under a timeout, and then hands
 * control to the view model. Ten pages are switched by index. Per-page work is started and stopped
 * as the window changes page, visibility and minimized state: task manager activation, log
 * watching and the network hub. The flags _isStartupComplete, _selectedNavIndex and
 * _lastNonMinimizedState tie these handlers together. The window also builds the entry context
 * menu, opens detail dialogs, and creates, compares and deletes snapshots through the shared pipe
 * client.
 */
using System;
using System.Windows;
using System.Windows.Input;
using Wpf.Ui.Controls;
using System.Linq;
using StartupMonitor.Shared;
using StartupMonitor.Shared.Models;
using StartupMonitor.UI.Services;
using StartupMonitor.UI.ViewModels;
using StartupMonitor.UI.Views.Dialogs;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Interop;
using System.Windows.Threading;
using System.Threading;
using System.Threading.Tasks;
using StartupMonitor.Shared.Models.Snapshot;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using MessageBoxResult = System.Windows.MessageBoxResult;

namespace StartupMonitor.UI.Views
{
    public partial class MainWindow : FluentWindow
    {
        /// <summary>
        /// One pipe client is shared by the view model, the process dialogs and the network hub.
        /// The Closed handler disposes it after the view model.
        /// </summary>
        private readonly PipeClient _pipeClient;
        private readonly MainViewModel _viewModel;
        /// <summary>
        /// Set on the first Loaded. StateChanged does not queue a tray hide before this, for
        /// example for the minimized state the constructor sets when the app starts minimized.
        /// </summary>
        private bool _hasShown;
        /// <summary>
        /// Set after StartupSequence returns in Loaded. That method catches its own errors, so this
        /// becomes true even when startup failed. While it is false, NavigateToPage only switches
        /// visuals, and the visibility and state handlers do not reactivate pages 6 or 8.
        /// </summary>
        private bool _isStartupComplete;
        /// <summary>
        /// Set in Closed. StateChanged and the deferred tray hide both check it so they never act
        /// on a closed window.
        /// </summary>
        private bool _isClosed;
        /// <summary>
        /// Holds the queued deferred Hide. While it is non-null, later Minimized state changes do
        /// not queue another one. It is cleared when the action runs, and aborted when the window
        /// is restored or closed.
        /// </summary>
        private DispatcherOperation? _pendingMinimizeToTray;
        /// <summary>
        /// The last state other than Minimized. RestoreFromTray returns to it, and Closing saves
        /// it, so a window minimized from Maximized comes back maximized.
        /// </summary>
        private WindowState _lastNonMinimizedState;
        /// <summary>
        /// The page now shown, 0 to 9. The handlers read it to decide whether the task manager (6)
        /// or the network hub (8) must be reactivated.
        /// </summary>
        private int _selectedNavIndex;
        /// <summary>
        /// A one-shot flag for the lazy hub creation. It is set before construction, so a hub whose
        /// constructor throws is not tried again.
        /// </summary>
        private bool _firewallHubInitialized;
        /// <summary>
        /// The last comparison that succeeded. OnApplyFilterToMainClick pushes it to the main list.
        /// A failed comparison leaves the previous value in place.
        /// </summary>
        private SnapshotComparisonResult? _currentDiff;

        public MainWindow()
        {
            InitializeComponent();
            WindowVisibilitySynchronizer.Attach(this, RestoreFromTray);
            _pipeClient = new PipeClient();
            // The view model gets the same pipe client, so the window and the view model talk to
            // the service over one connection.
            _viewModel = new MainViewModel(_pipeClient);

            // The view model asks for confirmation before acting on a system entry;
            // the window owns the dialog.
            _viewModel.SystemDangerConfirmationRequested = (entry, actionName) =>
            {
                // The entry name is used when present; only a null Name falls back to FilePath.
                // The text is formatted with the current UI culture into the localized template.
                var loc = StartupMonitor.UI.Services.LocalizationService.Instance;
                var title = loc.SystemDangerTitle;
                var message = string.Format(
                    System.Globalization.CultureInfo.CurrentUICulture,
                    loc.SystemDangerMessage,
                    entry.Name ?? entry.FilePath);

                // No is the default button, and the callback returns true only when the user
                // explicitly picks Yes.
                return System.Windows.MessageBox.Show(
                    this,
                    message,
                    title,
                    System.Windows.MessageBoxButton.YesNo,
                    System.Windows.MessageBoxImage.Warning,
                    System.Windows.MessageBoxResult.No) == System.Windows.MessageBoxResult.Yes;
            };

            DataContext = _viewModel;

            // Defaults are 1200 x 800. NaN for left and top means no position has been saved yet,
            // which the check below tests for.
            var w = MainViewModel.LoadSetting<double>("windowWidth", 1200);
            var h = MainViewModel.LoadSetting<double>("windowHeight", 800);
            var left = MainViewModel.LoadSetting<double>("windowLeft", double.NaN);
            var top = MainViewModel.LoadSetting<double>("windowTop", double.NaN);
            var state = MainViewModel.LoadSetting<string>("windowState", "Normal");

            // A saved position is applied only when both coordinates exist and the rectangle is
            // visible on some monitor. Otherwise only the size is applied and the startup location
            // set in XAML stays. In every branch Math.Max keeps the saved size from dropping below
            // the window's MinWidth and MinHeight.
            if (!double.IsNaN(left) && !double.IsNaN(top))
            {
                // The visibility test uses the saved width and height as stored, before the clamp
                // to the minimums.
                if (IsWindowPlacementVisible(new Rect(left, top, w, h)))
                {
                    WindowStartupLocation = WindowStartupLocation.Manual;
                    Left = left;
                    Top = top;
                    Width = Math.Max(w, MinWidth);
                    Height = Math.Max(h, MinHeight);
                }
                else
                {
                    Width = Math.Max(w, MinWidth);
                    Height = Math.Max(h, MinHeight);
                }
            }
            else
            {
                Width = Math.Max(w, MinWidth);
                Height = Math.Max(h, MinHeight);
            }

            // Maximized is remembered even for a minimized start, so the first restore from the
            // taskbar or tray returns to a maximized window.
            if (state == "Maximized")
            {
                _lastNonMinimizedState = WindowState.Maximized;
                if (!App.IsMinimized)
                {
                    WindowState = WindowState.Maximized;
                }
            }
            else
            {
                _lastNonMinimizedState = WindowState.Normal;
            }

            // Applied last so a minimized start wins over the saved maximized state, which was
            // recorded in _lastNonMinimizedState above.
            if (App.IsMinimized)
            {
                WindowState = WindowState.Minimized;
            }

            Loaded += async (_, _) =>
            {
                _hasShown = true;

                // A saved tab outside 0 to 9 falls back to 0, so a stale or corrupt setting cannot
                // select a page that does not exist.
                int savedTab = MainViewModel.LoadSetting<int>("lastActiveTab", 0);
                if (savedTab < 0 || savedTab > 9)
                {
                    savedTab = 0;
                }

                App.Log($"MainWindow: Loaded, savedTab={savedTab}, WindowState={WindowState}, IsMinimized={App.IsMinimized}");

                // Runs before startup while _isStartupComplete is still false, so it only shows
                // the page and highlights the nav item. The page data is loaded by the chain below
                // once startup has finished.
                NavigateToPage(savedTab);
                await StartupSequence();
                // From here on NavigateToPage, StateChanged and IsVisibleChanged perform per-page
                // activation.
                _isStartupComplete = true;
                // Not awaited. Loaded continues straight to the per-tab loading.
                _viewModel.RefreshSavedSnapshotsCountAsync();

                // Repeats the data loading that NavigateToPage would have done for the saved tab.
                // Settings (2) is not in this chain. The task manager is skipped while minimized;
                // StateChanged activates it on restore now that startup is complete.
                if (savedTab != 0)
                {
                    if (savedTab == 3)
                    {
                        _viewModel.LoadRemovedEntriesAsync();
                    }
                    else if (savedTab == 4)
                    {
                        _viewModel.LoadHistoryAsync();
                    }
                    else if (savedTab == 5)
                    {
                        _viewModel.LoadLogsAsync();
                        _viewModel.StartLogWatch();
                    }
                    else if (savedTab == 6 && WindowState != WindowState.Minimized)
                    {
                        App.Log("MainWindow: Activating TaskManager (savedTab=6)");
                        _viewModel.TaskManager.ActivateAsync();
                    }
                    else if (savedTab == 7)
                    {
                        _viewModel.LoadBootTimeAsync();
                    }
                    else if (savedTab == 8)
                    {
                        RefreshFirewallHubAsync();
                    }
                    else if (savedTab == 9)
                    {
                        LoadSnapshotsAsync();
                    }
                }
            };

            // Uses the live bounds in the Normal state and RestoreBounds otherwise, so a window
            // closed while maximized or minimized stores its normal-size rectangle. Empty or
            // zero-size bounds leave the previously saved placement untouched. Any error is only
            // logged, so closing still goes on.
            Closing += (_, e) =>
            {
                App.Log($"MainWindow: Closing event (Cancel={e.Cancel})");
                // Persist the last non-minimized placement regardless of how the window is being closed.
                try
                {
                    var activeBounds = WindowState == WindowState.Normal
                        ? new Rect(Left, Top, Width, Height)
                        : RestoreBounds;
                    if (!activeBounds.IsEmpty && activeBounds.Width > 0 && activeBounds.Height > 0)
                    {
                        MainViewModel.SaveSetting("windowLeft", activeBounds.Left);
                        MainViewModel.SaveSetting("windowTop", activeBounds.Top);
                        MainViewModel.SaveSetting("windowWidth", activeBounds.Width);
                        MainViewModel.SaveSetting("windowHeight", activeBounds.Height);
                    }
                    MainViewModel.SaveSetting("windowState", _lastNonMinimizedState == WindowState.Maximized ? "Maximized" : "Normal");
                }
                catch (Exception ex)
                {
                    App.Log($"MainWindow: Error saving window state on Closing: {ex.Message}");
                }
            };

            // The pending tray hide is aborted first so it cannot call Hide on a closed window.
            // The view model is then disposed before the pipe client it uses.
            Closed += (_, _) =>
            {
                _isClosed = true;

                _pendingMinimizeToTray?.Abort();
                _pendingMinimizeToTray = null;

                App.Log($"MainWindow: Closed event");
                try
                {
                    // Release the hub during app shutdown so its watchers do not retain MainWindow.
                    FirewallHubView?.Deactivate();
                }
                catch
                {
                }
                _viewModel.Dispose();
                _pipeClient.Dispose();
            };

            // Balloon notification from VM → forward to App tray icon
            _viewModel.NotificationRequested += (title, text, entryId) =>
                ((App)System.Windows.Application.Current).ShowTrayBalloon(title, text, entryId, TrayNotificationAggregator.Classify(title));

            // Task Manager: a notification about a startup process carries the corresponding
            // startup entry id; click → locate it on the main tab.
            _viewModel.TaskManager.LocateStartupEntryRequested += FocusEntry;

            // Task Manager: process terminate/start feedback → plain tray balloon.
            _viewModel.TaskManager.StatusMessageRequested += (title, text) =>
                ((App)System.Windows.Application.Current).ShowTrayBalloon(title, text, null, TrayNotificationKind.ProcessStatus);

            // Перехватываем запросы открытия снимков из ViewModel
            _viewModel.OpenSnapshotsRequested += () =>
            {
                try
                {
                    App.Log("MainWindow: Navigating to SnapshotsPage");
                    // Going through NavigateToPage loads the snapshot list when startup is
                    // complete, and also saves page 9 as the last active tab.
                    NavigateToPage(9);
                    _viewModel.RefreshSavedSnapshotsCountAsync();
                }
                catch (Exception ex)
                {
                    App.Log($"MainWindow: Error navigating to SnapshotsPage: {ex}");
                }
            };

            // Перехватываем запросы открытия окна «Компьютер» из ViewModel
            _viewModel.OpenSystemInfoRequested += () =>
            {
                try
                {
                    App.Log("MainWindow: Opening SystemInfoWindow");
                    // The dialog is modal and owned by this window, so it stays on top and blocks
                    // the main window until it closes. Errors are logged and shown in a message
                    // box instead of being thrown out of the event.
                    var systemInfoWindow = new Views.Dialogs.SystemInfoWindow(_viewModel.ComputerInfo)
                    {
                        Owner = this
                    };
                    systemInfoWindow.ShowDialog();
                }
                catch (Exception ex)
                {
                    App.Log($"MainWindow: Error opening SystemInfoWindow: {ex}");
                    MessageBox.Show(
                        "Не удалось открыть окно информации о компьютере: " + ex.Message,
                        "Startup Monitor",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error
                    );
                }
            };

            // Hiding, for example the tray hide, suspends background work. Showing resumes it only
            // when the window is not minimized, because the Minimized case is left to
            // StateChanged. Pages 6 and 8 are reactivated only after startup, so the startup chain
            // does not start them twice.
            IsVisibleChanged += (_, _) =>
            {
                if (!IsVisible)
                {
                    _viewModel.SuspendAllBackgroundActivity();

                    // Do not keep the hub's watchers alive while the window is hidden.
                    try { FirewallHubView?.Deactivate(); } catch { }
                }
                else
                {
                    if (WindowState != WindowState.Minimized)
                    {
                        _viewModel.ResumeAllBackgroundActivity();
                    }

                    if (_selectedNavIndex == 6 && _isStartupComplete && WindowState != WindowState.Minimized)
                    {
                        _viewModel.TaskManager.ActivateAsync();
                    }

                    if (_selectedNavIndex == 8 && _isStartupComplete && WindowState != WindowState.Minimized)
                    {
                        try { FirewallHubView?.Activate(); } catch { }
                    }
                }
            };

            StateChanged += (_, _) =>
            {
                // A state change raised during or after closing must not suspend, resume or queue
                // a hide on a torn-down window.
                if (_isClosed) return;

                if (WindowState == WindowState.Minimized)
                {
                    // Minimizing suspends view model work and deactivates the hub even when the
                    // window stays on the taskbar.
                    _viewModel.SuspendAllBackgroundActivity();

                    // Do not keep page-level hub subscriptions/watchers alive behind a minimized window.
                    try { FirewallHubView?.Deactivate(); } catch { }

                    // The final tray-hide is applied in a deferred action.
                    if (_hasShown && _viewModel.MinimizeToTray && _pendingMinimizeToTray == null && !Dispatcher.HasShutdownStarted)
                    {
                        // Background priority lets the current state change finish before Hide
                        // runs. The action checks every condition again because the user may
                        // restore the window, or turn off MinimizeToTray, before it runs.
                        _pendingMinimizeToTray = Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
                        {
                            try
                            {
                                if (!_isClosed && !Dispatcher.HasShutdownStarted && WindowState == WindowState.Minimized && IsVisible && _viewModel.MinimizeToTray)
                                {
                                    Hide();
                                }
                            }
                            finally
                            {
                                // The field is cleared in finally, so a later minimize can queue a
                                // new hide even if Hide throws.
                                _pendingMinimizeToTray = null;
                            }
                        }));
                    }
                }
                else
                {
                    // Restoring cancels a hide that has not run yet, and records Normal or
                    // Maximized as the state to return to.
                    _pendingMinimizeToTray?.Abort();
                    _pendingMinimizeToTray = null;
                    _lastNonMinimizedState = WindowState;

                    // A restore while the window is hidden does not resume; RestoreFromTray or
                    // IsVisibleChanged resume once it is shown.
                    if (IsVisible)
                    {
                        _viewModel.ResumeAllBackgroundActivity();
                    }

                    if (_selectedNavIndex == 6 && _isStartupComplete && IsVisible)
                    {
                        _viewModel.TaskManager.ActivateAsync();
                    }

                    if (_selectedNavIndex == 8 && _isStartupComplete && IsVisible)
                    {
                        try { FirewallHubView?.Activate(); } catch { }
                    }
                }
            };

            // Preview handler with handledEventsToo: OriginalSource may be a control/icon →
            // resolve DataContext first.
            EntryList.AddHandler(UIElement.PreviewMouseLeftButtonDownEvent,
                new System.Windows.Input.MouseButtonEventHandler(OnEntryPreviewMouseDown), handledEventsToo: true);
        }

        /// <summary>
        /// These two fields detect a second click on the same entry within 500 ms even when
        /// ClickCount does not report 2.
        /// </summary>
        private DateTime _lastClickTime = DateTime.MinValue;
        private string? _lastClickEntryId;

        /// <summary>
        /// Runs as a preview handler registered with handledEventsToo, so it also sees clicks that
        /// controls inside the row have already handled.
        /// </summary>
        private void OnEntryPreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton != MouseButton.Left) return;

            var now = DateTime.UtcNow;
            // On the first click _lastClickTime is DateTime.MinValue, so elapsed is huge and never
            // counts as a repeat. The elapsed > 0 test rejects a clock that moved backwards.
            var elapsed = (now - _lastClickTime).TotalMilliseconds;
            _lastClickTime = now;

            // The entry is resolved from the clicked element's DataContext. It falls back to the
            // list's selected item when the source is not bound to an entry.
            var entry = ((e.OriginalSource as FrameworkElement)?.DataContext as StartupEntry)
                        ?? EntryList.SelectedItem as StartupEntry;

            // Example: clicks on the same Id at 0 ms and 320 ms count as a repeat; a second click
            // at 600 ms, or one on another entry, does not.
            bool isFastRepeatOnSameEntry = entry is not null
                                           && entry.Id == _lastClickEntryId
                                           && elapsed > 0 && elapsed < 500;
            // Recorded even when null, so a click outside any entry breaks a pending pair.
            _lastClickEntryId = entry?.Id;

            if (e.ClickCount != 2 && !isFastRepeatOnSameEntry) return;
            if (entry is null) return;

            // Let the click pair finish first, then open the dialog on a fresh dispatcher pass.
            Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
            {
                var detailWindow = new EntryDetailWindow(entry, _viewModel)
                {
                    Owner = this
                };
                detailWindow.ShowDialog();
            }));
            // Marks the click handled so the list does not process it further. The dialog itself
            // opens later from the queued action.
            e.Handled = true;
        }

        // Кнопка «Подробнее…» в строке записи
        private void OnMoreClick(object sender, RoutedEventArgs e)
        {
            // Opens the same modal detail dialog as a double-click, using the entry bound to the
            // row's button.
            if ((sender as FrameworkElement)?.DataContext is not StartupEntry entry) return;
            var detailWindow = new EntryDetailWindow(entry, _viewModel)
            {
                Owner = this
            };
            detailWindow.ShowDialog();
        }

        // Connections and Modules buttons on a task manager process row
        private void OnProcessConnectionsClick(object sender, RoutedEventArgs e)
        {
            // Both process dialogs receive the window's shared pipe client and the ProcessInfo
            // bound to the row.
            if ((sender as FrameworkElement)?.DataContext is not ProcessInfo process) return;
            new ProcessConnectionsWindow(process, _pipeClient) { Owner = this }.ShowDialog();
        }

        private void OnProcessModulesClick(object sender, RoutedEventArgs e)
        {
            if ((sender as FrameworkElement)?.DataContext is not ProcessInfo process) return;
            new ProcessModulesWindow(process, _pipeClient) { Owner = this }.ShowDialog();
        }

        // Inline ON/OFF switch
        private async void OnToggleEntryClick(object sender, RoutedEventArgs e)
        {
            // Handles the inline ON/OFF switch on an entry row.
            if (sender is not ToggleSwitch sw) return;

            // Prefer the switch's Tag over DataContext; keep DataContext as a fallback.
            var id = sw.Tag as string ?? (sw.DataContext as StartupEntry)?.Id;
            // A switch with no id from either the Tag or the bound entry is ignored.
            if (string.IsNullOrEmpty(id) || _viewModel is null) return;

            // Re-read the bound state before the elevated pipe round-trip.
            sw.GetBindingExpression(System.Windows.Controls.Primitives.ToggleButton.IsCheckedProperty)?.UpdateTarget();

            // The switch is disabled until the command finishes, so it cannot be toggled again
            // while a request is in flight. The finally block re-enables it and pulls the bound
            // value again, so the switch shows the view model's outcome even when the command
            // fails or is declined.
            sw.IsEnabled = false;
            try
            {
                await _viewModel.ToggleEntryCommand.ExecuteAsync(id);
            }
            finally
            {
                sw.IsEnabled = true;
                // Resync the switch with the view model state.
                sw.GetBindingExpression(System.Windows.Controls.Primitives.ToggleButton.IsCheckedProperty)?.UpdateTarget();
            }
        }

        // Последовательный запуск
        private async System.Threading.Tasks.Task StartupSequence()
        {
            // Each run first hides the error panel and shows the overlay again, so a retry starts
            // from the same view as the first attempt.
            var loc = LocalizationService.Instance;

            OverlayErrorPanel.Visibility = Visibility.Collapsed;
            StartOverlay.Visibility = Visibility.Visible;

            try
            {

                App.Log("StartupSequence: начало");

                // Шаг 1: Проверка и запуск фоновой службы
                ReportStatus(loc.StatusCheckingService);

                // The service check gets a 45000 ms limit, and every progress message from it goes
                // through ReportStatus to the overlay.
                await ServiceManager.EnsureServiceConfiguredAndRunningAsync(msg => ReportStatus(msg), 45000);

                // Шаг 2: Подключение к службе
                using (var loader = new PipeClient())
                {
                    // A separate short-lived client is used only for the initial load. It tries up
                    // to 10 times with 1.5 s between attempts; a failed tenth attempt still waits
                    // once more before the loop ends. That is up to 15 s of pauses plus the time
                    // spent connecting.
                    for (int retry = 1; retry <= 10; retry++)
                    {
                        ReportStatus(loc.GetStatusConnectingAttempt(retry, 10));

                        await loader.ConnectAsync();

                        if (loader.IsConnected) break;

                        await System.Threading.Tasks.Task.Delay(1500);
                    }

                    if (!loader.IsConnected)
                        throw new InvalidOperationException(loc.StatusConnectionFailed);

                    // Шаг 3: Загрузка данных
                    ReportStatus(loc.StatusLoadingEntries);

                    // The 75-second limit applies only to the entries request. The blacklist
                    // request is started in parallel and awaited afterwards with no limit here.
                    using var scanCts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(75));

                    var entriesTask = loader.GetAllEntriesAsync();
                    var blacklistTask = loader.GetBlacklistAsync();

                    // The infinite delay ends only when the token cancels after 75 s. If the
                    // entries task finishes first, it is the completed task; otherwise a
                    // TimeoutException is raised. A faulted entries task also counts as completed,
                    // and its exception is rethrown by the await below into the general catch.
                    var completed = await System.Threading.Tasks.Task.WhenAny(
                        entriesTask,
                        System.Threading.Tasks.Task.Delay(Timeout.Infinite, scanCts.Token));

                    if (completed != entriesTask)
                        throw new TimeoutException(loc.StatusScanTimeout);

                    var entries = await entriesTask;
                    var blacklist = await blacklistTask;

                    App.Log($"StartupSequence: загружено {entries.Count} записей, {blacklist.Count} правил");

                    // The view model is seeded with the loader's data before the overlay is
                    // hidden. The main connection is then set up through ConnectCommand and
                    // LoadDataCommand after the overlay is gone.
                    _viewModel.SetInitialData(entries, blacklist);
                    ReportStatus(loc.GetStatusLoaded(entries.Count));

                    // A short pause of 400 ms keeps the loaded-count message on screen before the
                    // overlay closes.
                    await System.Threading.Tasks.Task.Delay(400);

                    // Шаг 4: Скрываем overlay → показываем главный интерфейс
                    StartOverlay.Visibility = Visibility.Collapsed;

                    App.Log("StartupSequence: запускаю ConnectCommand...");
                    await _viewModel.ConnectCommand.ExecuteAsync(null);

                    App.Log("StartupSequence: запускаю LoadDataCommand...");
                    await _viewModel.LoadDataCommand.ExecuteAsync(null);

                    App.Log("StartupSequence: полностью завершено успешно");
                }
            }
            catch (OperationCanceledException)
            {
                ShowStartupError(loc.ServiceUacCanceled);
            }
            catch (TimeoutException tex)
            {
                ShowStartupError(loc.StatusServiceTimeout + "\n" + tex.Message);
            }
            catch (System.IO.FileNotFoundException fnfe)
            {
                ShowStartupError(loc.GetServiceNotFound(fnfe.Message));
            }
            catch (Exception ex)
            {
                ShowStartupError(loc.GetStatusError(ex.Message));
            }
        }

        /// <summary>
        /// Dispatcher.Invoke lets the service manager callback report from any thread. The status
        /// text is updated and logged synchronously before the call returns.
        /// </summary>
        private void ReportStatus(string message)
        {
            Dispatcher.Invoke(() =>
            {
                StatusText.Text = message;
                App.Log("StartupSequence: " + message);
            });
        }

        /// <summary>
        /// The overlay stays visible and only the error panel is shown, so the user must choose
        /// retry or exit.
        /// </summary>
        private void ShowStartupError(string errorMessage)
        {
            App.Log($"StartupSequence ОШИБКА: {errorMessage}");

            Dispatcher.Invoke(() =>
            {
                StatusText.Text = errorMessage;
                OverlayErrorPanel.Visibility = Visibility.Visible;
            });
        }

        /// <summary>
        /// Retry runs the whole sequence again, including the service check and a fresh connection
        /// loop.
        /// </summary>
        private async void OnOverlayRetryClick(object sender, RoutedEventArgs e)
        {
            await StartupSequence();
        }

        private void OnOverlayExitClick(object sender, RoutedEventArgs e)
        {
            System.Windows.Application.Current.Shutdown();
        }

        // ========== КОНТЕКСТНОЕ МЕНЮ ПРАВОЙ КНОПКИ МЫШИ ==========
        private void OnContextMenuOpening(object sender, System.Windows.Controls.ContextMenuEventArgs e)
        {
            if ((e.OriginalSource as FrameworkElement)?.DataContext is not StartupEntry entry) return;

            // Синхронизируем выделение, чтобы команды меню знали, на какой записи сработали
            EntryList.SelectedItem = entry;

            // The menu is rebuilt on every opening, so its items always match the entry's current
            // status.
            var loc = LocalizationService.Instance;

            // Создаём контекстное меню для элемента списка
            var menu = new System.Windows.Controls.ContextMenu();

            // 1. Вкл / Выкл / Разблокировать
            if (entry.Status == EntryStatus.Blocked)
            {
                // Разблокировать
                var unblockItem = new System.Windows.Controls.MenuItem
                {
                    Header = loc.ToggleUnblock,
                    Command = _viewModel.UnblockEntryByIdCommand,
                    CommandParameter = entry.Id
                };
                menu.Items.Add(unblockItem);
            }
            else if (entry.Status == EntryStatus.Delayed)
            {
                // Отменить отложенный автозапуск
                var cancelItem = new System.Windows.Controls.MenuItem
                {
                    Header = loc.CtxCancelDelay,
                    Command = _viewModel.CancelDelayedEntryCommand,
                    CommandParameter = entry.Id
                };
                menu.Items.Add(cancelItem);

                // Запустить сейчас
                var launchItem = new System.Windows.Controls.MenuItem
                {
                    Header = loc.CtxLaunchNow,
                    Command = _viewModel.LaunchDelayedEntryCommand,
                    CommandParameter = entry.Id
                };
                menu.Items.Add(launchItem);

                // Подменю для изменения задержки
                var delayMenu = new System.Windows.Controls.MenuItem { Header = $"{loc.CtxChangeDelay} ({entry.DelaySeconds} {loc.SecondsShort})" };
                // Each preset sends one string parameter of the form id|seconds, for example
                // "abc|30" for a 30-second delay.
                var delays = new[] { 15, 30, 45, 60, 90, 120 };
                foreach (var d in delays)
                {
                    var item = new System.Windows.Controls.MenuItem
                    {
                        Header = $"{d} {loc.SecondsShort}",
                        Command = _viewModel.SetDelayedEntryCommand,
                        CommandParameter = $"{entry.Id}|{d}",
                        IsChecked = entry.DelaySeconds == d
                    };
                    delayMenu.Items.Add(item);
                }
                menu.Items.Add(delayMenu);
            }
            else
            {
                // Включить / Выключить
                var toggleItem = new System.Windows.Controls.MenuItem
                {
                    Header = (entry.Status == EntryStatus.Enabled) ? loc.CtxToggleOff : loc.CtxToggleOn,
                    Command = _viewModel.ToggleEntryCommand,
                    CommandParameter = entry.Id
                };
                menu.Items.Add(toggleItem);

                // Отложенный запуск (submenu presets)
                var delayMenu = new System.Windows.Controls.MenuItem { Header = loc.CtxDelayedStartup };
                var delays = new[] { 15, 30, 45, 60, 90, 120 };
                foreach (var d in delays)
                {
                    var item = new System.Windows.Controls.MenuItem
                    {
                        Header = $"{d} {loc.SecondsShort}",
                        Command = _viewModel.SetDelayedEntryCommand,
                        CommandParameter = $"{entry.Id}|{d}"
                    };
                    delayMenu.Items.Add(item);
                }
                menu.Items.Add(delayMenu);
            }

            // 2. Разделитель
            menu.Items.Add(new System.Windows.Controls.Separator());

            // 3. Открыть папку
            var openFolderItem = new System.Windows.Controls.MenuItem
            {
                Header = loc.CtxOpenFileLocation,
                Command = _viewModel.OpenFileLocationCommand,
                CommandParameter = entry.Id
            };
            menu.Items.Add(openFolderItem);

            // 4. Скопировать путь
            var copyPathItem = new System.Windows.Controls.MenuItem
            {
                Header = loc.CtxCopyPath,
                Command = _viewModel.CopyFilePathCommand,
                CommandParameter = entry.Id
            };
            menu.Items.Add(copyPathItem);

            // 5. Проверить через Kaspersky
            var scanKasperskyItem = new System.Windows.Controls.MenuItem
            {
                Header = loc.CtxScanKaspersky,
                Command = _viewModel.ScanKasperskyEntryCommand,
                CommandParameter = entry
            };
            // Unlike the other items, this command receives the whole entry object instead of its
            // id.
            menu.Items.Add(scanKasperskyItem);

            // 6. Разделитель
            menu.Items.Add(new System.Windows.Controls.Separator());

            // 7. Заблокировать
            if (entry.Status != EntryStatus.Blocked)
            {
                var blockItem = new System.Windows.Controls.MenuItem
                {
                    Header = loc.CtxBlock,
                    Command = _viewModel.BlockEntryByIdCommand,
                    CommandParameter = entry.Id
                };
                menu.Items.Add(blockItem);
            }

            // 8. Разделитель
            menu.Items.Add(new System.Windows.Controls.Separator());

            // 9. Удалить из автозагрузки (с подтверждением, если автоблокировка выключена)
            var removeItem = new System.Windows.Controls.MenuItem
            {
                Header = loc.CtxRemoveFromSystem,
                Tag = entry.Id
            };
            // When AutoBlockOnRemove is on, the entry is removed with no prompt. Otherwise Yes
            // turns the flag on just for this removal, No removes without it, and Cancel does
            // nothing. The message template's literal \n sequences become newlines, and {0}
            // becomes the entry name.
            removeItem.Click += async (s, _) =>
            {
                var id = (string)((System.Windows.Controls.MenuItem)s).Tag;
                if (_viewModel.AutoBlockOnRemove)
                {
                    await _viewModel.RemoveFromSystemCommand.ExecuteAsync(id);
                    return;
                }
                var result = MessageBox.Show(
                    loc.RemoveConfirmMessage.Replace("\\n", "\n").Replace("{0}", entry.Name),
                    loc.RemoveConfirmTitle,
                    MessageBoxButton.YesNoCancel,
                    MessageBoxImage.Question);
                if (result == MessageBoxResult.Yes)
                {
                    _viewModel.AutoBlockOnRemove = true;
                    await _viewModel.RemoveFromSystemCommand.ExecuteAsync(id);
                    _viewModel.AutoBlockOnRemove = false; // reset: only applies to this one removal
                }
                else if (result == MessageBoxResult.No)
                {
                    // No → just remove
                    await _viewModel.RemoveFromSystemCommand.ExecuteAsync(id);
                }
            };
            menu.Items.Add(removeItem);

            // Assigned during ContextMenuOpening, so the list opens this freshly built menu.
            EntryList.ContextMenu = menu;
        }
        /// <summary>
        /// FilterAll is applied first so a filter cannot hide the entry. If the id is still not in
        /// FilteredEntries, the method stops on the main page with nothing selected.
        /// </summary>
        public void FocusEntry(string entryId)
        {
            NavigateToPage(0);
            _viewModel.FilterAllCommand.Execute(null);

            var entry = _viewModel.FilteredEntries.FirstOrDefault(e => e.Id == entryId);
            if (entry == null) return;

            EntryList.SelectedItem = entry;
            EntryList.ScrollIntoView(entry);
            EntryList.Focus();
        }

        // Навигация backstage меню
        private void OnNavClick(object sender, MouseButtonEventArgs e)
        {
            // A numeric Tag is a page index; the Tag "Snapshots" goes through the view model's
            // command instead.
            if (sender is FrameworkElement fe && fe.Tag is string tagStr)
            {
                if (int.TryParse(tagStr, out int idx))
                {
                    NavigateToPage(idx);
                }
                else if (tagStr == "Snapshots")
                {
                    _viewModel.OpenSnapshotsCommand.Execute(null);
                }
            }
        }

        private void OnExitClick(object sender, MouseButtonEventArgs e)
        {
            System.Windows.Application.Current.Shutdown();
        }

        private void NavigateToPage(int idx)
        {
            // Every navigation, including those from FocusEntry and the apply-filter button,
            // overwrites the saved last tab. Before startup finishes, only page visibility and
            // highlighting change.
            int previousIndex = _selectedNavIndex;
            _selectedNavIndex = idx;
            MainViewModel.SaveSetting("lastActiveTab", idx);

            // Делаем видимой соответствующую страницу (0=Main, 1=Blacklist, 2=Settings, ...)
            OverviewPage.Visibility = idx == 0 ? Visibility.Visible : Visibility.Collapsed;
            BlacklistPage.Visibility = idx == 1 ? Visibility.Visible : Visibility.Collapsed;
            SettingsPage.Visibility = idx == 2 ? Visibility.Visible : Visibility.Collapsed;
            RemovedPage.Visibility = idx == 3 ? Visibility.Visible : Visibility.Collapsed;
            HistoryPage.Visibility = idx == 4 ? Visibility.Visible : Visibility.Collapsed;
            LogsPage.Visibility = idx == 5 ? Visibility.Visible : Visibility.Collapsed;
            TaskManagerPage.Visibility = idx == 6 ? Visibility.Visible : Visibility.Collapsed;
            BootTimePage.Visibility = idx == 7 ? Visibility.Visible : Visibility.Collapsed;
            FirewallPage.Visibility = idx == 8 ? Visibility.Visible : Visibility.Collapsed;
            SnapshotsPage.Visibility = idx == 9 ? Visibility.Visible : Visibility.Collapsed;

            // Подсвечиваем выбранный пункт боковой панели
            var navItems = new System.Windows.Controls.Border[] { NavItem0, NavItem1, NavItem2, NavItem3, NavItem4, NavItem5, NavItem6, NavItem7, NavItem8, NavItemSnapshots };
            // Both arrays follow page order, so position 9 is the snapshot nav item. An index
            // outside 0 to 9 hides every page and highlights no item.
            var navBars  = new Rectangle[] { NavBar0, NavBar1, NavBar2, NavBar3, NavBar4, NavBar5, NavBar6, NavBar7, NavBar8, NavBarSnapshots };

            // FindResource throws when the key is missing, so the highlight then falls back to a
            // transparent background.
            Brush ControlFillColorSecondaryBrush;
            try
            {
                ControlFillColorSecondaryBrush = (Brush)FindResource("ControlFillColorSecondaryBrush");
            }
            catch
            {
                ControlFillColorSecondaryBrush = Brushes.Transparent;
            }

            for (int i = 0; i < navItems.Length; i++)
            {
                navItems[i].Background = (i == idx) ? ControlFillColorSecondaryBrush : Brushes.Transparent;
                navBars[i].Visibility = (i == idx) ? Visibility.Visible : Visibility.Collapsed;
            }

            // ========== ДИНАМИЧЕСКАЯ ЗАГРУЗКА И ВЫГРУЗКА ==========
            if (!_isStartupComplete) return;

            // Уходим со страницы сети — деактивируем хаб
            if (previousIndex == 8 && idx != 8)
            {
                // The hub is deactivated only when leaving page 8; navigating to 8 again keeps it
                // active.
                try { FirewallHubView?.Deactivate(); } catch { }
            }

            // Any page other than 6 deactivates the task manager, even if it was never activated.
            if (idx == 6)
            {
                // Выбрана вкладка диспетчера задач
                _viewModel.TaskManager.ActivateAsync();
            }
            else
            {
                _viewModel.TaskManager.DeactivateAsync();
            }

            // Log watching runs only while the logs page is shown and stops on any other page.
            if (idx == 5)
            {
                _viewModel.LoadLogsAsync();
                _viewModel.StartLogWatch();
            }
            else
            {
                _viewModel.StopLogWatch();
            }

            // Opening settings refreshes the localized option lists so they follow the current
            // language.
            if (idx == 2)
            {
                _viewModel.RefreshLocalizedOptions();
            }

            if (idx == 3)
            {
                _viewModel.LoadRemovedEntriesAsync();
            }

            if (idx == 4)
            {
                _viewModel.LoadHistoryAsync();
            }

            if (idx == 7)
            {
                _viewModel.LoadBootTimeAsync();
            }

            if (idx == 8)
            {
                RefreshFirewallHubAsync();
            }

            if (idx == 9)
            {
                LoadSnapshotsAsync();
            }
        }

        /// <summary>
        /// On first use, the placeholder children of the firewall page are replaced with a hub
        /// built on the shared pipe client. Errors are logged, and because the flag is already set,
        /// creation is not tried again.
        /// </summary>
        private void EnsureFirewallHub()
        {
            if (_firewallHubInitialized) return;
            _firewallHubInitialized = true;

            try
            {
                FirewallPage.Children.Clear();
                FirewallHubView = new NetworkSecurityHubView(_pipeClient);
                FirewallPage.Children.Add(FirewallHubView);
            }
            catch (Exception ex)
            {
                App.Log("MainWindow: Error initializing FirewallHub: " + ex.Message);
            }
        }

        /// <summary>
        /// Creates the hub if needed and activates it. Errors are logged, and the task completes
        /// synchronously.
        /// </summary>
        private async Task RefreshFirewallHubAsync()
        {
            try
            {
                EnsureFirewallHub();

                if (FirewallHubView != null)
                {
                    FirewallHubView.Activate();
                }
            }
            catch (Exception ex)
            {
                App.Log("MainWindow: Error refreshing FirewallHub: " + ex.Message);
            }

            await Task.CompletedTask;
        }

        // Восстановление окна из области уведомлений
        public void RestoreFromTray()
        {
            // The remembered state is set before Show so the window reappears maximized or normal
            // instead of minimized. Show also raises IsVisibleChanged, whose handler may already
            // resume and reactivate, so those calls can repeat here. Activate and Focus then bring
            // the window to the front.
            App.Log($"RestoreFromTray: before Visibility={Visibility}, IsVisible={IsVisible}, WindowState={WindowState}");
            WindowState = _lastNonMinimizedState;
            Show();
            var hwndSource = HwndSource.FromHwnd(new WindowInteropHelper(this).Handle);
            App.Log($"RestoreFromTray: after Visibility={Visibility}, IsVisible={IsVisible}, WindowState={WindowState}, PresentationSource={PresentationSource.FromVisual(this) != null}, RootVisual={hwndSource?.RootVisual == this}, VisualChildren={VisualTreeHelper.GetChildrenCount(this)}");
            _viewModel.ResumeAllBackgroundActivity();
            Activate();
            Focus();

            if (_selectedNavIndex == 6 && _isStartupComplete)
            {
                _viewModel.TaskManager.ActivateAsync();
            }

            if (_selectedNavIndex == 8 && _isStartupComplete)
            {
                try { FirewallHubView?.Activate(); } catch { }
            }
        }
        /// <summary>
        /// Binds the grid to the returned list and shows the empty label when the list is null or
        /// empty. The view model's count is set from the same list (0 for null). Errors appear as a
        /// warning instead of being thrown.
        /// </summary>
        private async System.Threading.Tasks.Task LoadSnapshotsAsync()
        {
            try
            {
                var snapshots = await _pipeClient.GetSnapshotsAsync();
                GridSnapshots.ItemsSource = snapshots;
                TxtNoSnapshots.Visibility = (snapshots == null || snapshots.Count == 0) ? Visibility.Visible : Visibility.Collapsed;
                _viewModel.SavedSnapshotsCount = snapshots?.Count ?? 0;
            }
            catch (Exception ex)
            {
                MessageBox.Show("Ошибка загрузки снимков: " + ex.Message, "Startup Monitor", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Name and description are trimmed, and empty values are sent as null. The button stays
        /// disabled until the request finishes, even on failure.
        /// </summary>
        private async void OnCreateSnapshotClick(object sender, RoutedEventArgs e)
        {
            var name = TxtSnapshotName.Text.Trim();
            var desc = TxtSnapshotDesc.Text.Trim();

            BtnCreateSnapshot.IsEnabled = false;
            try
            {
                var (success, message, snapshot) = await _pipeClient.CreateSnapshotAsync(
                    string.IsNullOrEmpty(name) ? null : name,
                    string.IsNullOrEmpty(desc) ? null : desc);

                // After a successful create, the inputs are cleared, the list is reloaded, and the
                // live system is compared with the new snapshot straight away.
                if (success && snapshot != null)
                {
                    TxtSnapshotName.Text = string.Empty;
                    TxtSnapshotDesc.Text = string.Empty;
                    await LoadSnapshotsAsync();
                    await CompareSnapshotInternalAsync(snapshot.Id);
                }
                else
                {
                    MessageBox.Show(message ?? "Не удалось создать снимок.", "Startup Monitor", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Ошибка: " + ex.Message, "Startup Monitor", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                BtnCreateSnapshot.IsEnabled = true;
            }
        }

        private async void OnCompareSnapshotClick(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement fe && fe.DataContext is BaselineSnapshot snapshot)
            {
                await CompareSnapshotInternalAsync(snapshot.Id);
            }
        }

        /// <summary>
        /// The pipe returns a success flag, a message and a diff. Only a successful, non-null diff
        /// replaces _currentDiff and is displayed; otherwise the service message, or a fallback
        /// text, is shown.
        /// </summary>
        private async System.Threading.Tasks.Task CompareSnapshotInternalAsync(string snapshotId)
        {
            try
            {
                var (success, message, diff) = await _pipeClient.CompareSnapshotAsync(snapshotId);
                if (success && diff != null)
                {
                    _currentDiff = diff;
                    DisplayDiffResults(diff);
                }
                else
                {
                    MessageBox.Show(message ?? "Ошибка сравнения снимка.", "Startup Monitor", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Ошибка: " + ex.Message, "Startup Monitor", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Fills the badges, tab headers and three grids from the diff. The apply-filter button is
        /// enabled only when the diff reports differences.
        /// </summary>
        private void DisplayDiffResults(Shared.Models.Snapshot.SnapshotComparisonResult diff)
        {
            TxtDiffHeader.Text = "Результаты сравнения со снимком «" + diff.SnapshotName + "»:";
            BadgeAdded.Text = $"+{diff.AddedEntries.Count} Новых";
            BadgeModified.Text = $"~{diff.ModifiedEntries.Count} Измененных";
            BadgeRemoved.Text = $"-{diff.RemovedEntries.Count} Удаленных";
            BadgeUnchanged.Text = $"{diff.UnchangedCount} Без изменений";

            TabAdded.Header = $"Новые записи (+{diff.AddedEntries.Count})";
            TabModified.Header = $"Измененные записи (~{diff.ModifiedEntries.Count})";
            TabRemoved.Header = $"Удаленные записи (-{diff.RemovedEntries.Count})";

            GridAdded.ItemsSource = diff.AddedEntries;
            GridModified.ItemsSource = diff.ModifiedEntries;
            GridRemoved.ItemsSource = diff.RemovedEntries;

            BtnApplyFilter.IsEnabled = diff.HasDifferences;
        }

        /// <summary>
        /// Asks for confirmation and then deletes. The list is reloaded afterwards whatever the
        /// delete call returned.
        /// </summary>
        private async void OnDeleteSnapshotClick(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement fe && fe.DataContext is BaselineSnapshot snapshot)
            {
                var res = MessageBox.Show(
                    StartupMonitor.UI.Services.LocalizationService.Instance.SnapshotDeleteConfirm,
                    "Startup Monitor",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question);

                if (res == MessageBoxResult.Yes)
                {
                    await _pipeClient.DeleteSnapshotAsync(snapshot.Id);
                    await LoadSnapshotsAsync();
                }
            }
        }

        /// <summary>
        /// Pushes the last successful comparison to the main list and returns to the main page.
        /// Nothing happens if no comparison has succeeded yet.
        /// </summary>
        private void OnApplyFilterToMainClick(object sender, RoutedEventArgs e)
        {
            if (_currentDiff != null)
            {
                _viewModel.ApplySnapshotComparison(_currentDiff);
                NavigateToPage(0);
            }
        }

        /// <summary>
        /// Closing the snapshot view always returns to the main page.
        /// </summary>
        private void OnCloseClick(object sender, RoutedEventArgs e)
        {
            NavigateToPage(0);
        }

        // A saved x/y that lies mostly off every connected monitor puts the window off-screen
        // with no way to drag it back - only restore a remembered position when enough of it
        // is actually visible somewhere.
        private static bool IsWindowPlacementVisible(Rect bounds)
        {
            // The virtual screen is the bounding rectangle of all monitors in device-independent
            // units. At least 100 x 50 of the window must overlap it. Example: on a single 1920 x
            // 1080 screen, a saved left of 1880 leaves 40 units of width visible, so the position
            // is rejected.
            var virtualScreen = new Rect(
                SystemParameters.VirtualScreenLeft,
                SystemParameters.VirtualScreenTop,
                SystemParameters.VirtualScreenWidth,
                SystemParameters.VirtualScreenHeight);
            var intersection = Rect.Intersect(virtualScreen, bounds);
            return !intersection.IsEmpty && intersection.Width >= 100 && intersection.Height >= 50;
        }
    }
}
