using System;
using System.Runtime.InteropServices;

namespace OblaVan
{
    // Callback of SetWindowsHookEx(WH_KEYBOARD_LL, ...): the technician's keyboard hook.
    public delegate IntPtr LowLevelKeyboardProc(int code, IntPtr wParam, IntPtr lParam);

    // Callback of EnumWindows / EnumChildWindows.
    public delegate bool EnumWindowProc(IntPtr window, IntPtr value);

    // KBDLLHOOKSTRUCT as handed to the low-level keyboard hook in lParam.
    [StructLayout(LayoutKind.Sequential)]
    public struct KbdLlHookStruct
    {
        public uint VirtualKey;
        public uint ScanCode;
        public uint Flags;
        public uint Time;
        public UIntPtr ExtraInfo;
    }
}
