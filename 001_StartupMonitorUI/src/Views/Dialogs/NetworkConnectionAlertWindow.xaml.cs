using System;
using System.Threading;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Microsoft.Win32;
using StartupMonitor.Shared.Models.Firewall;
using StartupMonitor.UI.Services;

namespace StartupMonitor.UI.Views.Dialogs
{
    /// <summary>
    /// Сверхкомпактное уведомление об исходящем сетевом соединении.
    /// Двухступенчатый layout: прокручиваемая верхняя панель и фиксированная нижняя.
    ///
    /// Геометрия окна рассчитывается внутри рабочей области текущего монитора:
    /// базовая преимущественная ширина зависит от высоты области, окно держит
    /// 10 px от правой и нижней границ, ограниченность диалога контролируется
    /// MaxWidth/MaxHeight, а XAML-ScrollViewer получает точные внутренние лимиты
    /// высоты (учтены Border margin/padding/border thickness).
    /// AI-карточка НИКОГДА не прокручивается.
    /// </summary>
    public partial class NetworkConnectionAlertWindow : Window
    {
        private const double ScreenMargin = 10;
        private const double DefaultWindowWidth = 490;
        private const double AdaptiveMaxWindowWidth = 560;
        private const double MinimumWindowWidth = 320;
        private const double MinimumWindowHeight = 220;
        private const double FallbackWindowHeight = 440;

        private readonly NetworkConnectionAlertDto _alert;
        private readonly PipeClient _pipeClient;
        private readonly DispatcherTimer _countdownTimer;
        private readonly CancellationTokenSource _aiCts = new();
        private readonly int _totalSeconds;

        private int _remainingSeconds;
        /// <summary>
        /// An int so Interlocked.Exchange can flip it exactly once; 1 means a resolution has been
        /// chosen.
        /// </summary>
        private int _isResolved;
        /// <summary>
        /// Set once by the Closed handler. Queued callbacks check it and do nothing after close.
        /// </summary>
        private int _isClosed;
        private bool _initialPlacementComplete;
        private bool _isPausedByHover;
        private bool _isManuallyMoved;
        /// <summary>
        /// NaN until the first SizeChanged, which only records the height without shifting Top.
        /// </summary>
        private double _lastLayoutHeight = double.NaN;

        public NetworkAlertResolution? Resolution { get; private set; }

        public NetworkConnectionAlertWindow(
            NetworkConnectionAlertDto alert,
            PipeClient pipeClient,
            int countdownSeconds = 30)
        {
            _alert = alert ?? throw new ArgumentNullException(nameof(alert));
            _pipeClient = pipeClient ?? throw new ArgumentNullException(nameof(pipeClient));
            // A zero or negative countdown falls back to 30 seconds. The bar maximum and the
            // starting remaining time both use this value.
            _totalSeconds = countdownSeconds > 0 ? countdownSeconds : 30;
            _remainingSeconds = _totalSeconds;

            InitializeComponent();

            CountdownBar.Maximum = _totalSeconds;
            CountdownBar.Value = _totalSeconds;

            _countdownTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _countdownTimer.Tick += OnCountdownTick;

            Loaded += OnWindowLoaded;
            Closed += OnWindowClosed;
            MouseLeftButtonDown += OnDragMove;
            SizeChanged += OnWindowSizeChanged;
            MouseEnter += OnWindowMouseEnter;
            MouseLeave += OnWindowMouseLeave;

            // Positioning is performed again on Loaded, after WPF has completed DPI/layout calculations.
            Rect initialArea = WindowHelper.GetCurrentMonitorWorkArea(this, true);
            double initialWidth = GetPreferredWidth(initialArea);
            // Estimated from the fallback height because the real size is not known yet. Example:
            // a work area from 0 to 1040 gives Top = 1040 − 440 − 10 = 590.
            Left = Math.Max(initialArea.Left + ScreenMargin, initialArea.Right - initialWidth - ScreenMargin);
            Top = Math.Max(initialArea.Top + ScreenMargin, initialArea.Bottom - FallbackWindowHeight - ScreenMargin);
        }
    }
}
