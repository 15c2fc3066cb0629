/*
 * Handles the view's visibility changes and defines two row types for its tables.
 * OnIsVisibleChanged deactivates the view whenever it is hidden, and activates it when it is
 * shown, already loaded and not inside a minimized window. FirewallAppEntry turns an application
 * path into a display row, reading size and timestamp from disk when it can. FirewallRuleRow wraps
 * a FirewallRuleDto, and each of its properties reads and writes that dto.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using StartupMonitor.Shared.Models.Firewall;
using StartupMonitor.UI.Models;

namespace StartupMonitor.UI.Views
{
    public partial class NetworkSecurityHubView : UserControl
    {
        private void OnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (!IsVisible)
            {
                Deactivate();
                return;
            }

            if (IsLoaded)
            {
                Window window = Window.GetWindow(this);
                // A control with no host window still activates; only a minimized window holds
                // activation back.
                if (window == null || window.WindowState != WindowState.Minimized)
                {
                    Activate();
                }
            }
        }

        /// <summary>Строка таблицы разрешённых/заблокированных приложений.</summary>
        public sealed class FirewallAppEntry
        {
            public string FullPath { get; set; } = string.Empty;

            public string ProcessName { get; set; } = string.Empty;

            public string DateAddedDisplay { get; set; } = "—";

            public string FileSizeDisplay { get; set; } = "—";

            public string StatusBadge { get; set; } = string.Empty;

            public bool ExistsOnDisk { get; set; }

            /// <summary>
            /// Builds a row from a path, falling back to "—" placeholders when the file is missing
            /// or unreadable.
            /// </summary>
            public static FirewallAppEntry FromPath(string path, bool isBlacklist = false)
            {
                // Null becomes empty; surrounding whitespace, then quotes at either end, are
                // removed, so " \"C:\\app.exe\" " becomes C:\app.exe.
                string normalized = (path ?? string.Empty).Trim().Trim('"');
                string processName = Path.GetFileName(normalized);
                // A path ending in a separator, or an empty path, has no file name, so the whole
                // normalized path is shown instead.
                if (string.IsNullOrWhiteSpace(processName))
                {
                    processName = normalized;
                }

                bool exists = false;
                string dateDisplay = "—";
                string sizeDisplay = "—";

                // Any exception from the file checks leaves exists false and both placeholders in
                // place.
                try
                {
                    if (File.Exists(normalized))
                    {
                        exists = true;
                        var info = new FileInfo(normalized);
                        // Shows the file's last write time in local time.
                        dateDisplay = info.LastWriteTime.ToString("yyyy-MM-dd HH:mm");
                        // Bytes to mebibytes with one decimal, e.g. 3,670,016 bytes gives "3.5
                        // МБ".
                        sizeDisplay = $"{info.Length / 1024.0 / 1024.0:F1} МБ";
                    }
                }
                catch
                {
                    // Файл недоступен — оставляем заглушки.
                }

                return new FirewallAppEntry
                {
                    FullPath = normalized,
                    ProcessName = processName,
                    DateAddedDisplay = dateDisplay,
                    FileSizeDisplay = sizeDisplay,
                    ExistsOnDisk = exists,
                    StatusBadge = isBlacklist ? "🚫 Заблокирован" : (exists ? "🛡\uFE0F Доверен" : "⚠\uFE0F Не найден")
                };
            }
        }

        /// <summary>Строка таблицы правил фаервола.</summary>
        public sealed partial class FirewallRuleRow
        {
            public FirewallRuleRow(FirewallRuleDto dto)
            {
                // A null dto is replaced by a default instance so the forwarding properties never
                // dereference null.
                Dto = dto ?? new FirewallRuleDto();
            }

            /// <summary>
            /// The row keeps no copies; every property below goes through this instance, so edits
            /// made through the row change the dto directly.
            /// </summary>
            public FirewallRuleDto Dto { get; }

            public string Name { get => Dto.Name; set => Dto.Name = value; }

            public string Description { get => Dto.Description; set => Dto.Description = value; }

            public FirewallDirection Direction { get => Dto.Direction; set => Dto.Direction = value; }

            public FirewallAction Action { get => Dto.Action; set => Dto.Action = value; }

            public FirewallProtocol Protocol { get => Dto.Protocol; set => Dto.Protocol = value; }

            public string LocalPorts { get => Dto.LocalPorts; set => Dto.LocalPorts = value; }

            public string RemotePorts { get => Dto.RemotePorts; set => Dto.RemotePorts = value; }

            public string RemoteAddresses { get => Dto.RemoteAddresses; set => Dto.RemoteAddresses = value; }

            public string ApplicationPath { get => Dto.ApplicationPath; set => Dto.ApplicationPath = value; }

            public string ServiceName { get => Dto.ServiceName; set => Dto.ServiceName = value; }

            public bool Enabled { get => Dto.Enabled; set => Dto.Enabled = value; }

            public FirewallProfile Profiles { get => Dto.Profiles; set => Dto.Profiles = value; }

            public string Grouping { get => Dto.Grouping; set => Dto.Grouping = value; }

            public bool IsManaged { get => Dto.IsManaged; set => Dto.IsManaged = value; }
        }
    }
}
