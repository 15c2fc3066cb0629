// Stand-in for WPF-UI's Wpf.Ui.Controls.SymbolRegular: only the icons the UI names.
namespace Wpf.Ui.Controls;

public enum SymbolRegular
{
    /// <summary>
    /// These numbers belong to this stub alone; the library's SymbolRegular values differ.
    /// </summary>
    Empty = 0,
    Apps24 = 1,
    ArrowClockwise24 = 2,
    Box24 = 3,
    Bug24 = 4,
    CalendarDate24 = 5,
    CheckmarkCircle24 = 6,
    Circle24 = 7,
    Delete24 = 8,
    Desktop24 = 9,
    Dismiss24 = 10,
    Document24 = 11,
    DocumentText24 = 12,
    ErrorCircle24 = 13,
    Flag24 = 14,
    Folder24 = 15,
    Globe24 = 16,
    Home24 = 17,
    Keyboard24 = 18,
    Library24 = 19,
    Link24 = 20,
    LockClosed24 = 21,
    Music24 = 22,
    Person24 = 23,
    Plug24 = 24,
    PlugDisconnected24 = 25,
    PowerStandby24 = 26,
    Search24 = 27,
    Settings24 = 28,
    Shield24 = 29,
    ShieldCheckmark24 = 30,
    Warning24 = 31
}
