/*
 * Decides whether blocking a process's network access may go ahead, based on its protection level.
 * Critical is refused with an error box, Warning asks for a Yes/No confirmation, and any other
 * level passes without a dialog. Each box is owned by the given window when one is passed;
 * otherwise it is unowned.
 */
using System.Windows;
using StartupMonitor.Shared.Models.Firewall;

namespace StartupMonitor.UI.Views.Dialogs;

public static class SystemProtectionDialogHelper
{
    public static bool ConfirmBlocking(Window? owner, string processName, ProcessProtectionLevel level)
    {
        if (level == ProcessProtectionLevel.Critical)
        {
            string message = $"Процесс «{processName}» является критическим компонентом ядра Windows (DNS, DHCP, RPC).\n\n" +
                             "Его блокировка нарушит работу сети и категорически запрещена политикой безопасности.";
            if (owner != null)
                MessageBox.Show(owner, message, "Защита ядра Windows", MessageBoxButton.OK, MessageBoxImage.Error);
            else
                MessageBox.Show(message, "Защита ядра Windows", MessageBoxButton.OK, MessageBoxImage.Error);
            // Critical processes are never blockable and the user gets no choice.
            return false;
        }

        if (level == ProcessProtectionLevel.Warning)
        {
            string message = $"ВНИМАНИЕ! «{processName}» является защищенным системным процессом Windows.\n\n" +
                             "Блокировка его сетевого доступа может нарушить работу проводника, сетевых папок или печати.\n\n" +
                             "Вы действительно уверены, что хотите заблокировать сетевой доступ для этого процесса?";
            
            // No is the default button, so pressing Enter declines the block.
            MessageBoxResult result = owner != null
                ? MessageBox.Show(owner, message, "Подтверждение блокировки системного процесса", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No)
                : MessageBox.Show(message, "Подтверждение блокировки системного процесса", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No);

            // Only an explicit Yes allows blocking.
            return result == MessageBoxResult.Yes;
        }

        return true;
    }
}
