/*
 * Implements a dialog that asks for one port number, previews its service, description and risk
 * level from PortDefenderPortHelper, and returns the accepted port through ResultPort with
 * DialogResult set to true. The constructor copies the caller's ports into a duplicate set, builds
 * the preset list, then fills the title, buttons and field for add or edit mode. Typing and
 * picking a preset both refresh the preview, and saving runs the checks in a fixed order. The last
 * error key and its arguments are kept so that a language switch can rebuild titles, presets,
 * preview and the error text.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using StartupMonitor.UI.Models;
using StartupMonitor.UI.Services;
using Wpf.Ui.Controls;

namespace StartupMonitor.UI.Views.Dialogs
{
    /// <summary>
    /// Окно добавления или редактирования одного порта PortDefender.
    /// </summary>
    public partial class PortDefenderPortEditWindow : FluentWindow
    {
        // ===== Режим работы =====
        private readonly int? _originalPort;                 // null — добавление, не null — редактирование
        private readonly System.Collections.Generic.HashSet<int> _existingPorts; // уже занятые порты в списке
        /// <summary>
        /// Set only while OnLanguageChanged rebuilds the presets, so the selection change that the
        /// rebuild fires does not overwrite the port field.
        /// </summary>
        private bool _updatingLanguage;
        /// <summary>
        /// Key of the error on screen, or null when none is shown; OnLanguageChanged uses it to
        /// re-translate the message.
        /// </summary>
        private string? _errorKey;
        private object[] _errorArguments = Array.Empty<object>();

        /// <summary>
        /// Итоговый порт, который вернул пользователь.
        /// </summary>
        public int ResultPort { get; private set; }

        // ===================================================================
        // КОНСТРУКТОР
        // ===================================================================

        /// <summary>
        /// Создаёт окно.
        /// </summary>
        /// <param name="currentPort">null — добавление нового порта, число — редактирование существующего</param>
        /// <param name="existingPorts">Все существующие порты в списке (для проверки дублей)</param>
        public PortDefenderPortEditWindow(
            int? currentPort = null,
            System.Collections.Generic.IEnumerable<int>? existingPorts = null)
        {
            // Must run first, because every later step writes to controls created from the XAML.
            InitializeComponent();

            _originalPort = currentPort;
            // A HashSet drops repeated ports and gives constant-time lookups in OnSaveClick; a
            // null argument means no port counts as a duplicate. Example: editing 8080 with
            // existing {80, 8080} leaves {80}.
            _existingPorts = existingPorts != null
                ? new System.Collections.Generic.HashSet<int>(existingPorts)
                : new System.Collections.Generic.HashSet<int>();

            // Если редактируем — исключаем текущее значение из проверки дублей,
            // чтобы можно было нажать «Сохранить» без изменений
            if (_originalPort.HasValue)
                _existingPorts.Remove(_originalPort.Value);

            // Наполняем комбобокс предустановками
            PopulatePresets();

            // Устанавливаем заголовок и режим редактирования
            SetupMode(currentPort);

            // Weak subscription to the localization singleton, so the singleton does not keep a
            // closed window alive; the empty property name makes any change notification trigger
            // OnLanguageChanged.
            System.ComponentModel.PropertyChangedEventManager.AddHandler(LocalizationService.Instance, OnLanguageChanged, string.Empty);
        }

        private void SetupMode(int? port)
        {
            bool isEditMode = port.HasValue;
            // The same localized title goes to the window, the title bar and the header text.
            string title = LocalizationService.Instance[isEditMode ? "DefenderEditTitle" : "DefenderAddTitle"];
            Title = title;
            DialogTitleBar.Title = title;
            TxtHeaderTitle.Text = title;

            if (isEditMode)
            {
                TxtPort.Text = port!.Value.ToString();
                // The edit-mode preview shows the port being edited.
                UpdatePreview(port.Value);
                BtnSave.Content = LocalizationService.Instance["DefenderApply"];
            }
            else
            {
                TxtPort.Text = string.Empty;
                // Add mode previews 3389 while the field stays empty; a later language switch
                // replaces this with the range-hint placeholder, because the field holds no valid
                // port.
                UpdatePreview(3389);
                BtnSave.Content = LocalizationService.Instance["DefenderAdd"];
            }
        }

        private void PopulatePresets()
        {
            // Remembers the port of the selected preset before the list is rebuilt with
            // new-language labels. On the first call nothing is selected, so the value is 0, the
            // tag of the hint item.
            int selectedPort = (CmbPresets.SelectedItem as ComboBoxItem)?.Tag as int? ?? 0;
            CmbPresets.Items.Clear();

            // Первый пункт — подсказка
            CmbPresets.Items.Add(new ComboBoxItem
            {
                Content = LocalizationService.Instance["DefenderChoosePreset"],
                Tag = 0
            });

            foreach (var (port, label) in PortDefenderPortHelper.GetPresets())
            {
                CmbPresets.Items.Add(new ComboBoxItem { Content = label, Tag = port });
            }

            // Reselects the preset with the same port, falling back to the hint item at index 0.
            // Setting SelectedItem fires OnPresetSelected, which is why the caller sets
            // _updatingLanguage.
            CmbPresets.SelectedItem = CmbPresets.Items.Cast<ComboBoxItem>()
                                                 .FirstOrDefault(item => (int?)item.Tag == selectedPort)
                                      ?? CmbPresets.Items[0];
        }

        private void OnLanguageChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            var localization = LocalizationService.Instance;
            Title = localization[_originalPort.HasValue ? "DefenderEditTitle" : "DefenderAddTitle"];
            DialogTitleBar.Title = Title;
            TxtHeaderTitle.Text = Title;
            BtnSave.Content = localization[_originalPort.HasValue ? "DefenderApply" : "DefenderAdd"];
            _updatingLanguage = true;
            try { PopulatePresets(); }
            finally { _updatingLanguage = false; }
            // Recomputes the preview from whatever is typed, so service and risk texts appear in
            // the new language.
            UpdatePreviewFromInput();
            // Re-formats the stored error with its saved arguments, so the message does not stay
            // in the old language.
            if (_errorKey != null) TxtError.Text = localization.Format(_errorKey, _errorArguments);
        }

        // ===================================================================
        // ПРЕДУСТАНОВКИ
        // ===================================================================

        private void OnPresetSelected(object sender, SelectionChangedEventArgs e)
        {
            // Skips selection changes caused by the language rebuild, so a preset label refresh
            // never changes the port the user typed.
            if (_updatingLanguage) return;

            // The hint item has tag 0 and fails the port > 0 test, so choosing it leaves the field
            // untouched.
            if (CmbPresets.SelectedItem is ComboBoxItem item && item.Tag is int port && port > 0)
            {
                TxtPort.Text = port.ToString();
                TxtPort.CaretIndex = TxtPort.Text.Length;   // переносим курсор в конец
                UpdatePreview(port);
                HideError();
            }
        }

        // ===================================================================
        // ИЗМЕНЕНИЕ ПОЛЯ ПОРТА
        // ===================================================================

        private void OnPortTextChanged(object sender, TextChangedEventArgs e)
        {
            // Any edit clears the previous validation message.
            HideError();

            // Uses the same 1–65535 range that OnSaveClick enforces, so the preview never shows a
            // port that saving would reject for range.
            if (int.TryParse(TxtPort.Text.Trim(), out int port) && port >= 1 && port <= 65535)
            {
                UpdatePreview(port);
            }
            else
            {
                UpdatePreviewFromInput();
            }
        }

        // ===================================================================
        // ПРЕВЬЮ
        // ===================================================================

        private void UpdatePreviewFromInput()
        {
            if (int.TryParse(TxtPort.Text.Trim(), out int port) && port >= 1 && port <= 65535)
            {
                UpdatePreview(port);
                return;
            }

            // Placeholder shown for empty, non-numeric or out-of-range input: a dash as service
            // name, the range hint, a "#?" badge and a grey background.
            TxtPreviewService.Text = LocalizationService.Instance.Format("DefenderServiceFormat", "—");
            TxtPreviewDesc.Text = LocalizationService.Instance["DefenderPortRangeHint"];
            TxtPreviewPortBadge.Text = "#?";
            TxtPreviewRisk.Text = LocalizationService.Instance["DefenderUnknown"];
            BorderRiskBadge.Background = new SolidColorBrush(Color.FromRgb(0x80, 0x80, 0x80));
        }

        private void UpdatePreview(int port)
        {
            // All preview texts come from the helper tuple for this port; only the badge text
            // "#port" is built here.
            var (serviceName, description, riskLevel) = PortDefenderPortHelper.GetPortInfo(port);

            TxtPreviewService.Text = LocalizationService.Instance.Format("DefenderServiceFormat", serviceName);
            TxtPreviewDesc.Text = description;
            TxtPreviewPortBadge.Text = $"#{port}";
            TxtPreviewRisk.Text = PortDefenderPortHelper.GetRiskBadgeText(riskLevel);

            try
            {
                // The helper returns colours as strings. A string that ColorConverter cannot parse
                // throws, and the catch falls back to a teal background with white text instead of
                // ending the handler with an exception.
                var bgColor = (Color)ColorConverter.ConvertFromString(PortDefenderPortHelper.GetRiskBadgeColor(riskLevel));
                BorderRiskBadge.Background = new SolidColorBrush(bgColor);

                var textColor = (Color)ColorConverter.ConvertFromString(PortDefenderPortHelper.GetRiskTextColor(riskLevel));
                TxtPreviewRisk.Foreground = new SolidColorBrush(textColor);
            }
            catch (Exception ex) when (ex is FormatException or NotSupportedException)
            {
                App.Log($"PortDefenderPortEditWindow: некорректный цвет бейджа риска: {ex.Message}");
                BorderRiskBadge.Background = new SolidColorBrush(Color.FromRgb(0x00, 0x89, 0x7B));
                TxtPreviewRisk.Foreground = System.Windows.Media.Brushes.White;
            }
        }

        // ===================================================================
        // СОХРАНЕНИЕ
        // ===================================================================

        private void OnSaveClick(object sender, RoutedEventArgs e)
        {
            // Checks run in order: empty, not an integer, out of range, duplicate. Each one shows
            // its error, focuses the field and keeps the dialog open. Example: "70000" parses but
            // fails the range check, while "99999999999" overflows int and is reported as not an
            // integer.
            string portText = TxtPort.Text?.Trim() ?? string.Empty;

            // Проверка: пустое поле
            if (string.IsNullOrWhiteSpace(portText))
            {
                ShowError("DefenderPortRequired");
                TxtPort.Focus();
                return;
            }

            // Проверка: не число
            if (!int.TryParse(portText, out int port))
            {
                ShowError("DefenderPortInteger");
                TxtPort.Focus();
                return;
            }

            // Проверка: вне диапазона
            if (port < 1 || port > 65535)
            {
                ShowError("DefenderPortRangeError");
                TxtPort.Focus();
                return;
            }

            // Проверка: дубликат
            if (_existingPorts.Contains(port))
            {
                // The port is passed as the format argument and stored with the key, so the
                // message can be rebuilt after a language change.
                ShowError("DefenderDuplicatePortFormat", port);
                TxtPort.Focus();
                return;
            }

            // The caller should read ResultPort only when the dialog returns true, because
            // cancelling leaves it at 0.
            ResultPort = port;
            DialogResult = true;
            Close();
        }

        // ===================================================================
        // ОШИБКА
        // ===================================================================

        private void ShowError(string key, params object[] arguments)
        {
            _errorKey = key;
            // Stored together with the key so OnLanguageChanged can format the same message again.
            _errorArguments = arguments;
            TxtError.Text = LocalizationService.Instance.Format(key, arguments);
            TxtError.Visibility = Visibility.Visible;
        }

        private void HideError()
        {
            // Clearing the key stops a later language switch from showing the hidden message
            // again.
            _errorKey = null;
            _errorArguments = Array.Empty<object>();
            TxtError.Text = string.Empty;
            TxtError.Visibility = Visibility.Collapsed;
        }

        // ===================================================================
        // ОТМЕНА
        // ===================================================================

        private void OnCancelClick(object sender, RoutedEventArgs e)
        {
            // Closes without touching ResultPort, so it keeps its default of 0.
            DialogResult = false;
            Close();
        }
    }
}
