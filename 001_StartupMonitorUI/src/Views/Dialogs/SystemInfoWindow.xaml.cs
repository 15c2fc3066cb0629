/*
 * Shows computer information held in a dependency property bound from XAML, lets the user collect
 * it again or copy it as a text report to the clipboard, and reports each result in a status line.
 */
using System;
using System.Windows;
using StartupMonitor.Shared.Models;
using StartupMonitor.UI.Services;

namespace StartupMonitor.UI.Views.Dialogs;

public partial class SystemInfoWindow : Wpf.Ui.Controls.FluentWindow
{
    /// <summary>
    /// A dependency property, so XAML bindings refresh when Refresh replaces the whole object.
    /// </summary>
    public static readonly DependencyProperty InfoProperty =
        DependencyProperty.Register(nameof(Info), typeof(SystemComputerInfo), typeof(SystemInfoWindow), new PropertyMetadata(null));

    public SystemComputerInfo Info
    {
        get => (SystemComputerInfo)GetValue(InfoProperty);
        set => SetValue(InfoProperty, value);
    }

    public SystemInfoWindow(SystemComputerInfo? initialInfo = null)
    {
        // Collects fresh data only when the caller passes none; it is set before
        // InitializeComponent so bindings find it when the XAML is built.
        Info = initialInfo ?? SystemComputerInfo.Collect();
        InitializeComponent();
    }

    private void OnRefreshClick(object sender, RoutedEventArgs e)
    {
        Info = SystemComputerInfo.Collect();
        TxtStatus.Text = $"{LocalizationService.Instance.SysInfoTitle} обновлена ({DateTime.Now:HH:mm:ss})";
    }

    private void OnCopyClick(object sender, RoutedEventArgs e)
    {
        try
        {
            string report = Info.ToReportString();
            Clipboard.SetText(report);
            TxtStatus.Text = LocalizationService.Instance.SysInfoCopiedToast;
        }
        catch (Exception ex)
        {
            // Clipboard errors go to the status line instead of propagating.
            TxtStatus.Text = $"Ошибка копирования: {ex.Message}";
        }
    }

    private void OnCloseClick(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
