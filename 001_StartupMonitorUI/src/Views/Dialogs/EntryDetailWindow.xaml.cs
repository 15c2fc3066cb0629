/*
 * Shows one startup entry in a dialog and passes each button click to the shared MainViewModel,
 * giving it either the entry's Id or the entry object itself. Rating changes and AI re-rating go
 * through the view model's async methods. The AI fields of the returned entry are copied onto the
 * local entry, and the window then rebinds its DataContext so the bindings read the new values.
 * UpdateRatingUiState sets the rating-origin label and the reset button for the manual or AI case;
 * it runs on Loaded and after each rating change.
 */
using System;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using StartupMonitor.UI.ViewModels;
using StartupMonitor.Shared.Models;

namespace StartupMonitor.UI.Views.Dialogs;

public partial class EntryDetailWindow : Wpf.Ui.Controls.FluentWindow
{
    private readonly MainViewModel _vm;
    /// <summary>
    /// Id captured at construction; most view-model commands take it as their parameter.
    /// </summary>
    private readonly string _entryId;
    /// <summary>
    /// The same object that is bound as DataContext; handlers change it in place and then rebind so
    /// the window shows the new values.
    /// </summary>
    private readonly StartupEntry _entry;

    public EntryDetailWindow(StartupEntry entry, MainViewModel viewModel)
    {
        InitializeComponent();
        DataContext = entry;
        
        _entry = entry;
        _vm = viewModel;
        _entryId = entry.Id;

        // The origin label and reset button are first set once the window has loaded.
        Loaded += (_, _) => 
        {
            UpdateRatingUiState();
        };
    }

    private void UpdateRatingUiState()
    {
        // Any exception here is swallowed, for example FindResource throwing when the brush key is
        // not found, so the dialog stays open.
        try
        {
            // A manual rating shows a green label (RGB 16, 185, 129) and the reset button;
            // otherwise the label uses the theme's secondary text brush and the button is
            // collapsed, so it takes no layout space.
            if (_entry.IsUserRating)
            {
                TxtRatingOrigin.Text = "Установлено вручную";
                TxtRatingOrigin.Foreground = new SolidColorBrush(Color.FromRgb(16, 185, 129));
                BtnResetUserRating.Visibility = Visibility.Visible;
            }
            else
            {
                TxtRatingOrigin.Text = "Определено AI";
                TxtRatingOrigin.Foreground = (System.Windows.Media.Brush)FindResource("TextFillColorSecondaryBrush");
                BtnResetUserRating.Visibility = Visibility.Collapsed;
            }

            // Rebind so the rating fields are read again
            DataContext = null;
            DataContext = _entry;
        }
        catch
        {
        }
    }

    private async void OnStarClick(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement fe) return;
        var tagObj = fe.Tag;
        if (tagObj == null) return;

        // Each star element's Tag holds its star count, so Tag "4" calls SetUserRatingAsync(id, 4,
        // false); a Tag that does not parse as an integer makes the click do nothing.
        if (int.TryParse(tagObj.ToString(), out int starsValue))
        {
            try
            {
                var updated = await _vm.SetUserRatingAsync(_entryId, starsValue, false);
                // If the result is null, the local entry keeps its old values, but the label is
                // still refreshed.
                if (updated != null)
                {
                    _entry.IsUserRating = true;
                    _entry.AiRating = updated.AiRating;
                    _entry.AiCategory = updated.AiCategory;
                    _entry.AiRisk = updated.AiRisk;
                    _entry.AiRecommendation = updated.AiRecommendation;
                }
                UpdateRatingUiState();
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show("Ошибка установки рейтинга: " + ex.Message, "Startup Monitor", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
    }

    private async void OnResetUserRatingClick(object sender, RoutedEventArgs e)
    {
        try
        {
            // Passing 0 with the reset flag set to true asks the view model to drop the manual
            // rating; the returned AI fields replace the local ones and IsUserRating goes back to
            // false.
            var updated = await _vm.SetUserRatingAsync(_entryId, 0, true);
            if (updated != null)
            {
                _entry.IsUserRating = false;
                _entry.AiRating = updated.AiRating;
                _entry.AiCategory = updated.AiCategory;
                _entry.AiRisk = updated.AiRisk;
                _entry.AiRecommendation = updated.AiRecommendation;
            }
            UpdateRatingUiState();
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show("Ошибка сброса рейтинга: " + ex.Message, "Startup Monitor", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private async void OnBlockClick(object sender, RoutedEventArgs e)
    {
        await _vm.BlockEntryByIdCommand.ExecuteAsync(_entryId);
    }

    private async void OnUnblockClick(object sender, RoutedEventArgs e)
    {
        // Unlike most actions, unblocking and the Kaspersky scan receive the whole entry object
        // rather than its Id.
        await _vm.UnblockEntryCommand.ExecuteAsync(_entry);
    }

    private async void OnDisableClick(object sender, RoutedEventArgs e)
    {
        await _vm.DisableEntryCommand.ExecuteAsync(_entryId);
    }

    private async void OnEnableClick(object sender, RoutedEventArgs e)
    {
        await _vm.EnableEntryCommand.ExecuteAsync(_entryId);
    }

    private async void OnSetDelayClick(object sender, RoutedEventArgs e)
    {
        // The command parameter packs the Id and a delay as "id|30", so this dialog always sends
        // the fixed value 30.
        await _vm.SetDelayedEntryCommand.ExecuteAsync(_entryId + "|30");
    }

    private async void OnCancelDelayClick(object sender, RoutedEventArgs e)
    {
        await _vm.CancelDelayedEntryCommand.ExecuteAsync(_entryId);
    }

    private async void OnLaunchNowClick(object sender, RoutedEventArgs e)
    {
        await _vm.LaunchDelayedEntryCommand.ExecuteAsync(_entryId);
    }

    private async void OnRemoveClick(object sender, RoutedEventArgs e)
    {
        var result = System.Windows.MessageBox.Show(
            $"Удалить «{_entry.Name}» из автозапуска системы?",
            "Подтверждение удаления",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);

        // Only a Yes answer removes the entry; the window closes after the awaited command
        // finishes, so it stays open while the removal runs.
        if (result == MessageBoxResult.Yes)
        {
            await _vm.RemoveFromSystemCommand.ExecuteAsync(_entryId);
            this.Close();
        }
    }

    private async void OnRefreshRatingClick(object sender, RoutedEventArgs e)
    {
        // The button is disabled while the request runs, so a second click cannot start another
        // request; the finally block restores its content and enables it again.
        BtnRefreshAi.IsEnabled = false;
        var prevContent = BtnRefreshAi.Content;
        BtnRefreshAi.Content = "Оценка AI...";

        // Keep the current AI data so it can be put back if no new rating arrives
        var prevRating = _entry.AiRating;
        var prevCategory = _entry.AiCategory;
        var prevRisk = _entry.AiRisk;
        var prevRecommendation = _entry.AiRecommendation;

        // Show a pending state while the new rating is requested
        _entry.AiRating = 0;
        _entry.AiCategory = "Подключение к AI...";
        _entry.AiRisk = "Отправлен прямой запрос нейросети. Ожидание вердикта...";
        _entry.AiRecommendation = "Идёт расчет рейтинга безопасности...";

        // Switch DataContext back and forth to force a refresh of the bindings
        DataContext = null;
        DataContext = _entry;

        try
        {
            var updated = await _vm.ReRateEntryAsync(_entryId);
            // A null result and an exception both restore the four saved fields, so the
            // placeholder text is never left on the entry.
            if (updated != null)
            {
                _entry.AiRating = updated.AiRating;
                _entry.AiCategory = updated.AiCategory;
                _entry.AiRisk = updated.AiRisk;
                _entry.AiRecommendation = updated.AiRecommendation;
            }
            else
            {
                _entry.AiRating = prevRating;
                _entry.AiCategory = prevCategory;
                _entry.AiRisk = prevRisk;
                _entry.AiRecommendation = prevRecommendation;
            }
        }
        catch (Exception ex)
        {
            _entry.AiRating = prevRating;
            _entry.AiCategory = prevCategory;
            _entry.AiRisk = prevRisk;
            _entry.AiRecommendation = prevRecommendation;
            System.Windows.MessageBox.Show("Ошибка запроса к AI: " + ex.Message, "Startup Monitor", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            // Force refresh UI Bindings completely!
            DataContext = null;
            DataContext = _entry;

            // These steps run on success and on failure alike, so the button always returns to its
            // original state.
            BtnRefreshAi.IsEnabled = true;
            BtnRefreshAi.Content = prevContent;
        }
    }

    private async void OnScanKasperskyClick(object sender, RoutedEventArgs e)
    {
        await _vm.ScanKasperskyEntryCommand.ExecuteAsync(_entry);
    }

    private void OnOpenLocationClick(object sender, RoutedEventArgs e)
    {
        // Opening the location and copying the path use the synchronous Execute; nothing here is
        // awaited.
        _vm.OpenFileLocationCommand.Execute(_entryId);
    }

    private void OnCopyPathClick(object sender, RoutedEventArgs e)
    {
        _vm.CopyFilePathCommand.Execute(_entryId);
    }

    private void OnCloseClick(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
