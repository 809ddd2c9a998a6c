/*
 * Registers system-wide Ctrl+Shift key combinations on a WPF window's native handle and runs the
 * matching action when Windows sends WM_HOTKEY to that window. The constructor ensures the handle
 * exists and hooks the window's message procedure; Register asks user32 for each combination under
 * a new id and fills the id-to-action map that WndProc looks up. Dispose unregisters every id and
 * removes the hook.
 */
using System.Runtime.InteropServices;
using System.Windows.Input;
using System.Windows.Interop;

namespace TelephoneSip.UI;

/// <summary>
/// Raccourcis clavier globaux : actifs même quand l'application n'a pas le focus.
/// </summary>
public sealed class GlobalHotkeys : IDisposable
{
    private const int WmHotkey = 0x0312;
    private const uint ModControl = 0x0002;
    private const uint ModShift = 0x0004;
    private const uint ModNoRepeat = 0x4000;

    /// <summary>
    /// Null when no HwndSource is found for the handle; Register then always returns false.
    /// </summary>
    private readonly HwndSource? _source;
    private readonly Dictionary<int, Action> _actions = new();
    /// <summary>
    /// Ids start at 1 and only increase; an id used by a failed registration is not reused.
    /// </summary>
    private int _nextId = 1;

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool UnregisterHotKey(IntPtr hWnd, int id);

    public GlobalHotkeys(System.Windows.Window window)
    {
        // EnsureHandle creates the native window if needed, so hotkeys can be registered before
        // the window is shown.
        var handle = new WindowInteropHelper(window).EnsureHandle();
        _source = HwndSource.FromHwnd(handle);
        _source?.AddHook(WndProc);
    }

    /// <summary>Enregistre Ctrl+Maj+touche ; renvoie faux si le raccourci n'a pas pu être pris.</summary>
    public bool Register(Key key, Action action)
    {
        if (_source == null)
        {
            return false;
        }

        var id = _nextId++;
        var vk = (uint)KeyInterop.VirtualKeyFromKey(key);
        // MOD_NOREPEAT stops a held combination from firing the action again and again.
        if (!RegisterHotKey(_source.Handle, id, ModControl | ModShift | ModNoRepeat, vk))
        {
            return false; // déjà pris par un autre programme
        }

        // The action is stored only after Windows has accepted the combination.
        _actions[id] = action;
        return true;
    }

    /// <summary>Relâche tous les raccourcis enregistrés.</summary>
    public void UnregisterAll()
    {
        if (_source != null)
        {
            foreach (var id in _actions.Keys)
            {
                UnregisterHotKey(_source.Handle, id);
            }
        }

        _actions.Clear();
    }

    private IntPtr WndProc(IntPtr hwnd, int message, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        // For WM_HOTKEY, wParam carries the id given at registration; unknown ids are left to
        // other handlers.
        if (message == WmHotkey && _actions.TryGetValue(wParam.ToInt32(), out var action))
        {
            handled = true;
            // The action runs synchronously on the window's thread, inside the message hook.
            action();
        }

        return IntPtr.Zero;
    }

    public void Dispose()
    {
        UnregisterAll();
        _source?.RemoveHook(WndProc);
    }
}
