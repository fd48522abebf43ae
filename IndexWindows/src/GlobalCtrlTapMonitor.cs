using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows.Threading;
using Index.Windows.Core;

namespace Index.Windows;

/// <summary>
/// Watches the keyboard system-wide through a low-level hook and feeds Ctrl presses and other keys
/// to CtrlTapStateMachine; a recognised gesture is posted to the handler on the dispatcher.
/// </summary>
internal sealed class GlobalCtrlTapMonitor : IDisposable
{
    private const int WH_KEYBOARD_LL = 13;
    private const int WM_KEYDOWN = 0x0100;
    private const int WM_SYSKEYDOWN = 0x0104;
    private const int VK_LCONTROL = 0xA2;
    private const int VK_RCONTROL = 0xA3;

    private readonly Dispatcher dispatcher;
    private readonly Action<CtrlTapAction> handler;
    private readonly CtrlTapStateMachine machine = new();
    /// <summary>Held in a field so the delegate lives as long as the hook that calls it.</summary>
    private readonly LowLevelKeyboardProc callback;
    private IntPtr hook;

    public GlobalCtrlTapMonitor(Dispatcher dispatcher, Action<CtrlTapAction> handler)
    {
        this.dispatcher = dispatcher;
        this.handler = handler;
        callback = HookCallback;
    }

    /// <summary>
    /// Does nothing while the hook is installed; throws Win32Exception when it can't be installed.
    /// </summary>
    public void Start()
    {
        if (hook != IntPtr.Zero) return;
        hook = SetWindowsHookEx(WH_KEYBOARD_LL, callback, GetModuleHandle(null), 0);
        if (hook == IntPtr.Zero) throw new Win32Exception(Marshal.GetLastWin32Error());
    }

    private IntPtr HookCallback(int code, IntPtr message, IntPtr data)
    {
        if (code >= 0)
        {
            // vkCode is the first field of KBDLLHOOKSTRUCT.
            var key = Marshal.ReadInt32(data);
            var isDown = (int)message is WM_KEYDOWN or WM_SYSKEYDOWN;
            var action = CtrlTapAction.None;
            if (key is VK_LCONTROL or VK_RCONTROL)
                action = machine.ControlChanged(isDown, DateTimeOffset.UtcNow);
            else if (isDown)
                machine.RecordShortcutInput();
            if (action != CtrlTapAction.None) dispatcher.BeginInvoke(handler, action);
        }
        return CallNextHookEx(hook, code, message, data);
    }

    /// <summary>
    /// Removes the hook and forgets any taps; Start may install it again.
    /// </summary>
    public void Dispose()
    {
        if (hook != IntPtr.Zero)
        {
            UnhookWindowsHookEx(hook);
            hook = IntPtr.Zero;
        }
        machine.Reset();
    }

    private delegate IntPtr LowLevelKeyboardProc(int code, IntPtr message, IntPtr data);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern IntPtr SetWindowsHookEx(int idHook, LowLevelKeyboardProc callback, IntPtr module, uint threadId);

    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool UnhookWindowsHookEx(IntPtr hook);

    [DllImport("user32.dll")]
    private static extern IntPtr CallNextHookEx(IntPtr hook, int code, IntPtr message, IntPtr data);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr GetModuleHandle(string? moduleName);
}
