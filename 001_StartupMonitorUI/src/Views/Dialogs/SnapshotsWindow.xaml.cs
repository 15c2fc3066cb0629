/*
 * Lists saved baseline snapshots fetched through the pipe client and lets the user create, delete
 * or compare them. A comparison's added, modified and removed entries are shown in badges, tab
 * headers and grids. Loading runs when the window is loaded and again after each create or delete,
 * and every successful load also pushes the snapshot count into the shared main view model. A
 * successful comparison is kept in _currentDiff, which the apply button hands to the main view
 * model before closing the window.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using StartupMonitor.Shared.Models.Snapshot;
using StartupMonitor.UI.Services;
using StartupMonitor.UI.ViewModels;

namespace StartupMonitor.UI.Views.Dialogs;

public partial class SnapshotsWindow : Wpf.Ui.Controls.FluentWindow
{
    private readonly PipeClient _pipeClient;
    private readonly MainViewModel _vm;
    /// <summary>
    /// Last successful comparison; stays null until a compare succeeds, and a failed compare leaves
    /// the previous result in place.
    /// </summary>
    private SnapshotComparisonResult? _currentDiff;

    public SnapshotsWindow(PipeClient pipeClient, MainViewModel viewModel)
    {
        InitializeComponent();
        _pipeClient = pipeClient;
        _vm = viewModel;
        // Snapshots are fetched only once the window has loaded, and LoadSnapshotsAsync handles
        // its own errors.
        Loaded += async (_, _) => await LoadSnapshotsAsync();
    }

    private async Task LoadSnapshotsAsync()
    {
        try
        {
            var snapshots = await _pipeClient.GetSnapshotsAsync();
            GridSnapshots.ItemsSource = snapshots;
            TxtNoSnapshots.Visibility = snapshots.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

            // Обновляем счетчик снимков
            _vm.SavedSnapshotsCount = snapshots.Count;
        }
        catch (Exception ex)
        {
            // On failure the grid keeps what it showed before and the view model count is not
            // changed.
            MessageBox.Show($"Ошибка загрузки снимков: {ex.Message}", "Startup Monitor", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private async void OnCreateSnapshotClick(object sender, RoutedEventArgs e)
    {
        var name = TxtSnapshotName.Text.Trim();
        var desc = TxtSnapshotDesc.Text.Trim();
        // Disabled while the request runs so repeated clicks can't start several creations; the
        // finally block re-enables it on every path.
        BtnCreateSnapshot.IsEnabled = false;

        try
        {
            // Blank or whitespace-only fields are sent as null rather than as empty strings.
            var (success, msg, snapshot) = await _pipeClient.CreateSnapshotAsync(
                string.IsNullOrEmpty(name) ? null : name,
                string.IsNullOrEmpty(desc) ? null : desc);

            // Both a success flag and a returned snapshot are required; a success with no snapshot
            // falls to the warning branch.
            if (success && snapshot != null)
            {
                TxtSnapshotName.Text = string.Empty;
                TxtSnapshotDesc.Text = string.Empty;
                // The list is reloaded first so the new snapshot is in the grid before the diff
                // panel is filled against it.
                await LoadSnapshotsAsync();

                // Сразу выполняем сравнение с созданным снимком
                await CompareSnapshotInternalAsync(snapshot.Id);
            }
            else
            {
                MessageBox.Show(msg ?? "Не удалось создать снимок.", "Startup Monitor", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Ошибка: {ex.Message}", "Startup Monitor", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            BtnCreateSnapshot.IsEnabled = true;
        }
    }

    private async void OnCompareSnapshotClick(object sender, RoutedEventArgs e)
    {
        // Row buttons carry their snapshot as DataContext; a click from an element without one is
        // ignored.
        if (sender is FrameworkElement fe && fe.DataContext is BaselineSnapshot snapshot)
        {
            await CompareSnapshotInternalAsync(snapshot.Id);
        }
    }

    private async Task CompareSnapshotInternalAsync(string snapshotId)
    {
        try
        {
            var (success, msg, diff) = await _pipeClient.CompareSnapshotAsync(snapshotId);
            if (success && diff != null)
            {
                _currentDiff = diff;
                DisplayDiffResults(diff);
            }
            else
            {
                MessageBox.Show(msg ?? "Ошибка при сравнении со снимком.", "Startup Monitor", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Ошибка: {ex.Message}", "Startup Monitor", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void DisplayDiffResults(SnapshotComparisonResult diff)
    {
        // Counts render with their sign, e.g. three added, one modified and two removed entries
        // give +3, ~1 and -2.
        TxtDiffHeader.Text = $"Сравнение со снимком «{diff.SnapshotName}»:";
        BadgeAdded.Text = $"+{diff.AddedEntries.Count} Новых";
        BadgeModified.Text = $"~{diff.ModifiedEntries.Count} Измененных";
        BadgeRemoved.Text = $"-{diff.RemovedEntries.Count} Удаленных";
        BadgeUnchanged.Text = $"{diff.UnchangedCount} Без изменений";

        TabAdded.Header = $"Новые записи (+{diff.AddedEntries.Count})";
        TabModified.Header = $"Измененные (~{diff.ModifiedEntries.Count})";
        TabRemoved.Header = $"Удаленные (-{diff.RemovedEntries.Count})";

        GridAdded.ItemsSource = diff.AddedEntries;
        GridModified.ItemsSource = diff.ModifiedEntries;
        GridRemoved.ItemsSource = diff.RemovedEntries;

        // Applying to the main view is possible only when the comparison found differences.
        BtnApplyFilter.IsEnabled = diff.HasDifferences;
    }

    private async void OnDeleteSnapshotClick(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement fe && fe.DataContext is BaselineSnapshot snapshot)
        {
            // The snapshot is deleted only after an explicit Yes, and the list is then reloaded to
            // drop its row and refresh the count.
            var confirm = MessageBox.Show(LocalizationService.Instance.SnapshotDeleteConfirm, "Startup Monitor", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (confirm == MessageBoxResult.Yes)
            {
                await _pipeClient.DeleteSnapshotAsync(snapshot.Id);
                await LoadSnapshotsAsync();
            }
        }
    }

    private void OnApplyFilterToMainClick(object sender, RoutedEventArgs e)
    {
        // Does nothing until a comparison has succeeded in this window.
        if (_currentDiff != null)
        {
            _vm.ApplySnapshotComparison(_currentDiff);
            Close();
        }
    }

    private void OnCloseClick(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
