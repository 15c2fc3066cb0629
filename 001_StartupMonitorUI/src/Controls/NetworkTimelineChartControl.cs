/*
 * A WPF element that draws a network traffic timeline: inbound and outbound rates as smoothed
 * curves over a filled area, blocked counts as vertical bars, and a faint grid underneath. Callers
 * pass samples to SetDataPoints, which sanitizes them and marks the cached drawing dirty. OnRender
 * rebuilds a frozen DrawingGroup only when the data or the render size has changed, then overlays
 * the empty-state text and the hover hairline. Mouse moves snap to the nearest sample index,
 * storing hover state that OnRender turns into a crosshair and a cached tooltip; a left click
 * raises TimeSliceSelected with that sample's timestamp. RebuildDrawing computes the vertical
 * scale (_cachedMinimum, _cachedSpan), and ProjectTraffic uses it for both the curves and the
 * hover marker.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;
using System.Windows.Input;
using StartupMonitor.UI.Services;

namespace StartupMonitor.UI.Controls;

public sealed class NetworkTimelineChartControl : FrameworkElement
{
    /// <summary>
    /// Brushes and pens are frozen once and shared by every instance; frozen Freezables skip change
    /// tracking and can be reused across renders.
    /// </summary>
    private static readonly Brush BackgroundGridBrush = Freeze(new SolidColorBrush(Color.FromArgb(0x14, 0xFF, 0xFF, 0xFF)));
    private static readonly Pen GridLinePen = Freeze(new Pen(BackgroundGridBrush, 1.0));
    private static readonly Color CyanColor = Color.FromRgb(0x00, 0xD2, 0xD3);
    private static readonly Color CrimsonColor = Color.FromRgb(0xEF, 0x44, 0x44);
    private static readonly Pen CyanGlowPen = Freeze(new Pen(new SolidColorBrush(Color.FromArgb(0x28, 0x00, 0xD2, 0xD3)), 4.0));
    private static readonly Pen CyanLinePen = Freeze(new Pen(new SolidColorBrush(CyanColor), 1.5));
    private static readonly Pen CrimsonGlowPen = Freeze(new Pen(new SolidColorBrush(Color.FromArgb(0x32, 0xEF, 0x44, 0x44)), 4.0));
    private static readonly Pen CrimsonLinePen = Freeze(new Pen(new SolidColorBrush(CrimsonColor), 1.8));
    private static readonly Pen HairlinePen = Freeze(new Pen(new SolidColorBrush(Color.FromArgb(0xB4, 0x00, 0xD2, 0xD3)), 1.0) { DashStyle = DashStyles.Dash });
    private static readonly Brush TooltipBackgroundBrush = Freeze(new SolidColorBrush(Color.FromArgb(0xEB, 0x12, 0x18, 0x24)));
    private static readonly Pen TooltipBorderPen = Freeze(new Pen(new SolidColorBrush(Color.FromArgb(0x78, 0x00, 0xD2, 0xD3)), 1.0));
    private static readonly Brush TextWhiteBrush = Freeze(new SolidColorBrush(Colors.White));
    private static readonly Brush MarkerGlowBrush = Freeze(new SolidColorBrush(Color.FromArgb(0x50, 0x00, 0xD2, 0xD3)));
    private static readonly Brush MarkerBrush = Freeze(new SolidColorBrush(CyanColor));
    private static readonly Brush TrafficFillBrush = Freeze(new LinearGradientBrush(Color.FromArgb(0x37, 0x00, 0xD2, 0xD3), Color.FromArgb(0x02, 0x00, 0xD2, 0xD3), 90d));
    private static readonly Pen OutboundPen = Freeze(new Pen(new SolidColorBrush(Color.FromRgb(0x60, 0xA5, 0xFA)), 1.5));
    private static readonly Typeface TooltipTypeface = new(new FontFamily("Segoe UI Variable Text, Segoe UI"), FontStyles.Normal, FontWeights.SemiBold, FontStretches.Normal);

    /// <summary>
    /// One sample of the timeline; HasMeasurement false marks a gap where the traffic curves break.
    /// </summary>
    public readonly struct ChartDataPoint
    {
        public readonly DateTime Timestamp;
        public readonly double InboundBps;
        public readonly double OutboundBps;
        public readonly int BlockedCount;
        public readonly int AlertCount;
        public readonly bool HasMeasurement;

        public ChartDataPoint(DateTime timestamp, double inBps, double outBps, int blocked, int alerts, bool hasMeasurement = true)
        {
            Timestamp = timestamp;
            InboundBps = inBps;
            OutboundBps = outBps;
            BlockedCount = blocked;
            AlertCount = alerts;
            HasMeasurement = hasMeasurement;
        }
    }

    public static readonly DependencyProperty TimeWindowProperty =
        DependencyProperty.Register(nameof(TimeWindow), typeof(TimeSpan), typeof(NetworkTimelineChartControl),
            new FrameworkPropertyMetadata(TimeSpan.FromHours(1), FrameworkPropertyMetadataOptions.AffectsRender));

    public TimeSpan TimeWindow
    {
        get => (TimeSpan)GetValue(TimeWindowProperty);
        set => SetValue(TimeWindowProperty, value);
    }

    /// <summary>
    /// Raised on left click with the timestamp of the sample currently under the cursor.
    /// </summary>
    public event Action<DateTime>? TimeSliceSelected;

    /// <summary>
    /// SetDataPoints keeps at most 4096 entries here.
    /// </summary>
    private readonly List<ChartDataPoint> _points = new(512);

    /// <summary>
    /// The drawing is reused until _dataDirty is set or RenderSize no longer matches _cachedSize.
    /// </summary>
    private DrawingGroup? _cachedDrawing;
    private Size _cachedSize;
    private bool _dataDirty = true;
    /// <summary>
    /// Vertical scale in bytes per second, set by RebuildDrawing; the span is kept at least 1 so
    /// ProjectTraffic never divides by zero.
    /// </summary>
    private double _cachedMinimum;
    private double _cachedSpan = 1024.0;
    /// <summary>
    /// False when no sample carries a measurement, including an empty list; OnRender then shows
    /// placeholder text.
    /// </summary>
    private bool _hasMeasurements;

    private int _hoveredIndex = -1;
    /// <summary>
    /// The tooltip text is rebuilt whenever this differs from _hoveredIndex, or when the culture or
    /// DPI recorded alongside it changes.
    /// </summary>
    private int _tooltipIndex = -1;
    private string _tooltipCulture = string.Empty;
    private double _tooltipDpi;
    private FormattedText? _cachedTooltip;
    private Point? _cursorPosition;
    private ChartDataPoint? _hoveredPoint;

    public NetworkTimelineChartControl()
    {
        ClipToBounds = true;
        SnapsToDevicePixels = true;

        MouseMove += OnChartMouseMove;
        MouseLeave += OnChartMouseLeave;
        MouseLeftButtonDown += OnChartMouseLeftButtonDown;

        // A weak-event subscription, so the shared localization instance does not keep this
        // control alive; the empty property name listens to every property change.
        PropertyChangedEventManager.AddHandler(
            LocalizationService.Instance,
            OnLanguageChanged,
            string.Empty);
    }

    /// <summary>
    /// Dropping the cached tooltip forces the next render to read the localized strings again.
    /// </summary>
    private void OnLanguageChanged(object? sender, PropertyChangedEventArgs e)
    {
        _cachedTooltip = null;
        InvalidateVisual();
    }

    public void SetDataPoints(IEnumerable<ChartDataPoint>? dataPoints)
    {
        // Throws when called off the owning UI thread, because _points and the hover fields are
        // used without locking.
        VerifyAccess();
        _points.Clear();
        if (dataPoints is not null)
        {
            foreach (var point in dataPoints)
            {
                // Input beyond 4096 items is ignored.
                if (_points.Count >= 4096) break;
                // A point that is unmeasured, non-finite, negative or above long.MaxValue is kept
                // as a gap with zeroed rates rather than dropped, so horizontal positions still
                // follow the input order; negative counts are clamped to zero.
                bool valid = point.HasMeasurement
                    && double.IsFinite(point.InboundBps)
                    && double.IsFinite(point.OutboundBps)
                    && point.InboundBps >= 0d
                    && point.OutboundBps >= 0d
                    && point.InboundBps <= long.MaxValue
                    && point.OutboundBps <= long.MaxValue;
                _points.Add(new ChartDataPoint(
                    point.Timestamp,
                    valid ? point.InboundBps : 0d,
                    valid ? point.OutboundBps : 0d,
                    Math.Max(0, point.BlockedCount),
                    Math.Max(0, point.AlertCount),
                    valid));
            }
        }

        // Hover state is cleared because the old index would point into the replaced list.
        _dataDirty = true;
        _hoveredIndex = -1;
        _tooltipIndex = -1;
        _cursorPosition = null;
        _hoveredPoint = null;
        InvalidateVisual();
    }

    protected override void OnRender(DrawingContext dc)
    {
        base.OnRender(dc);

        double width = ActualWidth;
        double height = ActualHeight;

        // Below 30 px in either direction nothing is drawn, not even the grid.
        if (width < 30 || height < 30)
            return;

        // Background grid (drawn first as base)
        DrawBackgroundGrid(dc, width, height);

        // Render cached Drawing
        if (_dataDirty || _cachedDrawing == null || _cachedSize != RenderSize)
        {
            // The rebuild also refreshes _hasMeasurements and the vertical scale that the code
            // below relies on.
            RebuildDrawing(width, height);
        }

        if (_cachedDrawing != null)
        {
            dc.DrawDrawing(_cachedDrawing);
        }

        if (!_hasMeasurements)
        {
            var empty = new FormattedText(
                LocalizationService.Instance["TimelineNoMeasurements"],
                System.Globalization.CultureInfo.CurrentUICulture,
                FlowDirection.LeftToRight,
                TooltipTypeface,
                11,
                TextWhiteBrush,
                VisualTreeHelper.GetDpi(this).PixelsPerDip);
            dc.DrawText(empty, new Point(8, Math.Max(0, (height - empty.Height) / 2)));
        }

        // Interactive crosshair & tooltip
        if (_cursorPosition.HasValue && _hoveredPoint is ChartDataPoint pt && pt.HasMeasurement)
        {
            // The marker follows the inbound rate on the same scale as the curves; the cursor X
            // was already snapped to the sample's position by the mouse handler.
            double markerY = ProjectTraffic(pt.InboundBps, height);
            DrawInteractiveHairline(dc, _cursorPosition.Value.X, height, pt, markerY);
        }
    }

    /// <summary>
    /// Returns the value range for the y-axis. Invalid input, or a maximum below 10, gives (0,
    /// 1024); with no measurements the caller passes minimum double.MaxValue and maximum 0, which
    /// lands here too. A wide spread starts at zero with 15% headroom: min 100, max 1000, span 900
    /// &gt;= 400, giving (0, 1150). A narrow band is zoomed around its center: min 900, max 1000,
    /// span 100, newSpan max(200, 350) = 350, center 950, giving (775, 1125).
    /// </summary>
    internal static (double Minimum, double Maximum) CalculateTrafficRange(double minimum, double maximum)
    {
        if (!double.IsFinite(minimum) || !double.IsFinite(maximum) ||
            minimum < 0d || maximum < minimum || maximum > long.MaxValue)
            return (0, 1024);

        if (maximum < 10)
            return (0, 1024);

        double span = maximum - minimum;
        if (span >= maximum * 0.4)
            return (0, maximum * 1.15);

        double center = (maximum + minimum) / 2;
        double newSpan = Math.Max(span * 2, maximum * 0.35);
        double newMinimum = Math.Max(0, center - newSpan / 2);
        return (newMinimum, newMinimum + newSpan);
    }

    private double ProjectTraffic(double value, double height)
    {
        // Maps a rate to y with the baseline at height - 10 and a plot height of max(10, height -
        // 22); values outside the range are clamped. Example: height 100, minimum 0, span 1150,
        // value 575 gives 100 - 10 - 0.5 * 78 = 51.
        return height - 10 - Math.Clamp((value - _cachedMinimum) / _cachedSpan, 0, 1) * Math.Max(10.0, height - 22);
    }

    /// <summary>
    /// Rebuild the Drawing off-screen and cache it.
    /// </summary>
    private void RebuildDrawing(double width, double height)
    {
        // Compute value ranges
        double minVal = double.MaxValue;
        // maxBlocked starts at 1, so the bar-height division never divides by zero.
        double maxVal = 0;
        int maxBlocked = 1;
        _hasMeasurements = false;

        foreach (var pt in _points)
        {
            // Blocked counts are taken from every point, including gaps, so bars can appear where
            // the curves break.
            maxBlocked = Math.Max(maxBlocked, pt.BlockedCount);
            if (!pt.HasMeasurement)
                continue;
            _hasMeasurements = true;
            minVal = Math.Min(minVal, Math.Min(pt.InboundBps, pt.OutboundBps));
            maxVal = Math.Max(maxVal, Math.Max(pt.InboundBps, pt.OutboundBps));
        }

        var trafficRange = CalculateTrafficRange(minVal, maxVal);
        _cachedMinimum = trafficRange.Minimum;
        _cachedSpan = Math.Max(1.0, trafficRange.Maximum - trafficRange.Minimum);

        // Build DrawingGroup off-screen
        var group = new DrawingGroup();
        using (var dc = group.Open())
        {
            if (_points.Count > 0)
            {
                // Samples are spread evenly across the width by index, not by timestamp; a single
                // point gets step 0 and sits at x = 0.
                double step = _points.Count > 1 ? (width / (_points.Count - 1)) : 0;
                var inboundGeom = BuildTrafficGeometry(step, height, false, false);
                var outboundGeom = BuildTrafficGeometry(step, height, true, false);
                var fillGeom = BuildTrafficGeometry(step, height, false, true);

                // The fill goes down first, then each glow pen under its line, so the lines stay
                // on top.
                dc.DrawGeometry(TrafficFillBrush, null, fillGeom);
                dc.DrawGeometry(null, CyanGlowPen, inboundGeom);
                dc.DrawGeometry(null, CyanLinePen, inboundGeom);
                dc.DrawGeometry(null, OutboundPen, outboundGeom);

                // Blocked geometry
                var blockedGeom = new StreamGeometry();
                using (var gc = blockedGeom.Open())
                {
                    for (int i = 0; i < _points.Count; i++)
                    {
                        if (_points[i].BlockedCount != 0)
                        {
                            double x = i * step;
                            // Bars scale against maxBlocked over 85% of the plot height, plus 6 px
                            // so small counts stay visible, capped at 75% of the height. Example:
                            // height 100, count 5, maxBlocked 10 gives 0.5 * 78 * 0.85 + 6 =
                            // 39.15.
                            double barH = Math.Min(height * 0.75, (_points[i].BlockedCount / (double)maxBlocked) * (Math.Max(10, height - 22) * 0.85) + 6);
                            gc.BeginFigure(new Point(x, height - 10), false, false);
                            gc.LineTo(new Point(x, height - 10 - barH), true, false);
                        }
                    }
                }
                blockedGeom.Freeze();
                dc.DrawGeometry(null, CrimsonGlowPen, blockedGeom);
                dc.DrawGeometry(null, CrimsonLinePen, blockedGeom);
            }
        }

        // Frozen so the cached group can be drawn on later renders without being rebuilt.
        group.Freeze();
        _cachedDrawing = group;
        _cachedSize = RenderSize;
        _dataDirty = false;
    }

    /// <summary>
    /// Emits one figure per run of consecutive measured points, so gaps break the line; with fill
    /// set, each figure is closed down to the bottom edge to form the area.
    /// </summary>
    private StreamGeometry BuildTrafficGeometry(double step, double height, bool outbound, bool fill)
    {
        Point At(int index) => new(
            index * step,
            ProjectTraffic(outbound ? _points[index].OutboundBps : _points[index].InboundBps, height));

        var geometry = new StreamGeometry();
        using (var gc = geometry.Open())
        {
            for (int start = 0; start < _points.Count; start++)
            {
                if (!_points[start].HasMeasurement) continue;
                int end = start;
                while (end + 1 < _points.Count && _points[end + 1].HasMeasurement) end++;
                var first = At(start);
                // A fill figure starts at the bottom edge and is filled and closed; a line figure
                // starts at the first point and stays open.
                gc.BeginFigure(fill ? new Point(first.X, height) : first, fill, fill);
                if (fill) gc.LineTo(first, true, false);
                // A run of one point gets a 0.5 px segment so it still shows up as a dot.
                if (end == start) gc.LineTo(new Point(first.X + 0.5, first.Y), true, false);
                for (int i = start; i < end; i++)
                {
                    var p1 = At(i);
                    var p2 = At(i + 1);
                    // Bezier control points follow the direction from the previous to the next
                    // neighbour; at run ends a reflected point stands in for the missing
                    // neighbour, so the curve leaves along its own segment.
                    var m0 = i > start ? At(i - 1) : new Point(2 * p1.X - p2.X, 2 * p1.Y - p2.Y);
                    var m3 = i + 1 < end ? At(i + 2) : new Point(2 * p2.X - p1.X, 2 * p2.Y - p1.Y);
                    // Control Y values are clamped to the plot band, which keeps curve overshoot
                    // between the top margin and the baseline.
                    var c1 = new Point(p1.X + (p2.X - m0.X) * 0.13333333333333333, Math.Clamp(p1.Y + (p2.Y - m0.Y) * 0.13333333333333333, 12, height - 10));
                    var c2 = new Point(p2.X - (m3.X - p1.X) * 0.13333333333333333, Math.Clamp(p2.Y - (m3.Y - p1.Y) * 0.13333333333333333, 12, height - 10));
                    gc.BezierTo(c1, c2, p2, true, true);
                }
                // The fill closes back down to the bottom edge under the last point of the run.
                if (fill) gc.LineTo(new Point(end * step, height), true, false);
                // Jumps to the end of the run; the loop increment then moves past it.
                start = end;
            }
        }
        geometry.Freeze();
        return geometry;
    }

    /// <summary>
    /// Freezes only when possible and returns the same object, which allows freezing inline in the
    /// field initializers.
    /// </summary>
    private static T Freeze<T>(T freezable) where T : Freezable
    {
        if (freezable.CanFreeze)
            freezable.Freeze();
        return freezable;
    }

    private static void DrawBackgroundGrid(DrawingContext dc, double width, double height)
    {
        // Three horizontal and five vertical lines split the area into 4 rows and 6 columns; the
        // +0.5 offset centres each 1 px line on a device pixel.
        double rowHeight = height / 4;
        for (int i = 1; i <= 3; i++)
        {
            double y = Math.Round(i * rowHeight) + 0.5;
            dc.DrawLine(GridLinePen, new Point(0, y), new Point(width, y));
        }

        double colWidth = width / 6;
        for (int i = 1; i <= 5; i++)
        {
            double x = Math.Round(i * colWidth) + 0.5;
            dc.DrawLine(GridLinePen, new Point(x, 0), new Point(x, height));
        }
    }

    private void DrawInteractiveHairline(DrawingContext dc, double x, double height, ChartDataPoint pt, double markerY)
    {
        dc.DrawLine(HairlinePen, new Point(x, 0), new Point(x, height));
        dc.DrawEllipse(MarkerGlowBrush, null, new Point(x, markerY), 7, 7);
        dc.DrawEllipse(MarkerBrush, null, new Point(x, markerY), 3.5, 3.5);

        string currentCulture = System.Globalization.CultureInfo.CurrentUICulture.Name;
        double dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        // The tooltip text is rebuilt only when the hovered index, UI culture or DPI has changed,
        // or after a language change has cleared it.
        if (_cachedTooltip is null ||
            _tooltipIndex != _hoveredIndex ||
            _tooltipCulture != currentCulture ||
            _tooltipDpi != dpi)
        {
            var loc = LocalizationService.Instance;
            // When nothing was blocked this part is empty, so the format's slot for it contributes
            // nothing.
            string blockedText = pt.BlockedCount > 0
                ? string.Format(System.Globalization.CultureInfo.CurrentUICulture, loc["TimelineBlockedFormat"], pt.BlockedCount)
                : string.Empty;
            // ToLocalTime treats timestamps of unspecified kind as UTC.
            string timeText = pt.Timestamp.ToLocalTime().ToString("HH:mm:ss", System.Globalization.CultureInfo.CurrentUICulture);
            string tooltipText = string.Format(
                System.Globalization.CultureInfo.CurrentUICulture,
                loc["TimelineTooltipFormat"],
                timeText,
                FormatBytesPerSec(pt.InboundBps),
                FormatBytesPerSec(pt.OutboundBps),
                blockedText);

            _cachedTooltip = new FormattedText(
                tooltipText,
                System.Globalization.CultureInfo.CurrentUICulture,
                FlowDirection.LeftToRight,
                TooltipTypeface,
                11.5,
                TextWhiteBrush,
                dpi);
            _tooltipIndex = _hoveredIndex;
            _tooltipCulture = currentCulture;
            _tooltipDpi = dpi;
        }

        const double paddingX = 9;
        const double paddingY = 5;
        const double margin = 8;
        double boxWidth = _cachedTooltip.Width + paddingX * 2;
        double boxHeight = _cachedTooltip.Height + paddingY * 2;

        // Skipped when the box cannot fit inside the margins; otherwise the Math.Clamp calls below
        // would receive a minimum larger than their maximum and throw.
        if (height < boxHeight + margin * 2 || ActualWidth < boxWidth + margin * 2)
            return;

        // Places the box to the right of the cursor and above the marker, pushed back inside the
        // control when near an edge.
        double tooltipX = Math.Clamp(x + 10, margin, ActualWidth - boxWidth - margin);
        double tooltipY = Math.Clamp(markerY - boxHeight - margin, margin, height - boxHeight - margin);

        dc.DrawRoundedRectangle(TooltipBackgroundBrush, TooltipBorderPen, new Rect(tooltipX, tooltipY, boxWidth, boxHeight), 6, 6);
        dc.DrawText(_cachedTooltip, new Point(tooltipX + paddingX, tooltipY + paddingY));
    }

    // ─── Interactive Mouse Events ────────────────────────────────────────────

    private void OnChartMouseMove(object sender, MouseEventArgs e)
    {
        // At least two points are needed, because the step divides by Count - 1.
        if (_points.Count < 2 || ActualWidth <= 0)
            return;

        Point pos = e.GetPosition(this);
        double stepWidth = ActualWidth / (_points.Count - 1);
        // Rounds to the nearest sample: width 300 with 4 points gives a step of 100, so x = 160
        // gives 1.6 and index 2.
        int index = (int)Math.Round(pos.X / stepWidth);
        index = Math.Clamp(index, 0, _points.Count - 1);

        // The control redraws only when the snapped index changes, not on every pixel of movement.
        if (index != _hoveredIndex)
        {
            _hoveredIndex = index;
            _cursorPosition = new Point(index * stepWidth, pos.Y);
            _hoveredPoint = _points[index];
            InvalidateVisual();
        }
    }

    private void OnChartMouseLeave(object sender, MouseEventArgs e)
    {
        _hoveredIndex = -1;
        _cursorPosition = null;
        _hoveredPoint = null;
        InvalidateVisual();
    }

    private void OnChartMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // A click with nothing hovered does nothing; a hovered gap sample still raises the event,
        // even though no hairline is drawn for it.
        if (_hoveredPoint.HasValue)
            TimeSliceSelected?.Invoke(_hoveredPoint.Value.Timestamp);
    }

    /// <summary>
    /// Uses binary thresholds: below 1024 it shows whole bytes, below 1024 * 1024 it shows KB with
    /// one decimal (1536 gives 1.5), otherwise MB with two decimals (3145728 gives 3.00).
    /// </summary>
    private static string FormatBytesPerSec(double bytesPerSec)
    {
        var loc = LocalizationService.Instance;
        if (bytesPerSec < 1024)
        {
            return $"{bytesPerSec:0} {loc["UnitBytesPerSecond"]}";
        }
        if (bytesPerSec < 1024 * 1024)
        {
            return $"{bytesPerSec / 1024.0:F1} {loc["UnitKilobytesPerSecond"]}";
        }
        return $"{bytesPerSec / (1024.0 * 1024.0):F2} {loc["UnitMegabytesPerSecond"]}";
    }
}
