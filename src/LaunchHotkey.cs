/*
 * Registers a keyboard shortcut that works across the whole system against a WPF window handle,
 * and calls the toggle action when that window receives the matching message. TrySet checks a
 * gesture and registers the new combination before releasing the old one. It alternates between
 * two ids so both registrations can exist during the swap. A gesture with VirtualKey 0 is the
 * mouse-only choice, so no hotkey is registered for it. The static helpers decide which keys are
 * allowed and build display names for them.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Input;
using System.Windows.Interop;

namespace MelmeNo
{
    internal sealed class LaunchHotkey : IDisposable
    {
        [DllImport("user32")]
        private static extern bool RegisterHotKey(IntPtr hwnd, int id, int modifiers, int vk);
        [DllImport("user32")]
        private static extern bool UnregisterHotKey(IntPtr hwnd, int id);
        [DllImport("user32", EntryPoint = "MapVirtualKeyW")]
        private static extern uint MapVirtualKey(uint key, uint mode);
        [DllImport("user32", CharSet = CharSet.Unicode)]
        private static extern int GetKeyNameText(int code, StringBuilder text, int size);

        private readonly HwndSource source;
        private readonly Action toggle;
        /// <summary>
        /// Only firstId and firstId + 1 are ever used as ids.
        /// </summary>
        private readonly int firstId;
        /// <summary>
        /// 0 means no hotkey is registered.
        /// </summary>
        private int id;
        private int key;
        private ModifierKeys modifiers;

        internal LaunchHotkey(HwndSource source, Action toggle, int firstId = 20801)
        {
            this.source = source;
            this.toggle = toggle;
            this.firstId = firstId;
            // The hook stays attached until Dispose and ignores messages while nothing is
            // registered.
            source.AddHook(OnMessage);
        }

        internal static bool Supported(int vk)
        {
            // 0 is the mouse-only choice and is always accepted.
            if (vk == 0) return true;
            // Rejects codes outside the range, the modifier codes that GetModifiers reads, and the
            // other listed codes.
            if (vk < 0x08 || vk > 0xFE || (vk >= 0x10 && vk <= 0x12) || (vk >= 0xA0 && vk <= 0xA5) || vk == 0x5B || vk == 0x5C || vk == 0xE5 || vk == 0xE7)
                return false;
            return KeyInterop.KeyFromVirtualKey(vk) != Key.None;
        }

        internal static string KeyLabel(int vk)
        {
            if (vk == 0) return "鼠标中键";
            // 0x70 gives F1 and 0x87 gives F24.
            if (vk >= 0x70 && vk <= 0x87) return "F" + (vk - 0x6F);
            // Digits and letters share their ASCII code, so 0x41 gives "A".
            if ((vk >= 0x30 && vk <= 0x39) || (vk >= 0x41 && vk <= 0x5A)) return ((char)vk).ToString();
            // Number pad keys get a fixed prefix plus their digit, so 0x63 ends in 3.
            if (vk >= 0x60 && vk <= 0x69) return "小键盘 " + (vk - 0x60);
            switch (vk)
            {
                case 0x20: return "空格";
                case 0x25: return "←";
                case 0x26: return "↑";
                case 0x27: return "→";
                case 0x28: return "↓";
                case 0x0D: return "Enter";
                case 0x1B: return "Esc";
                case 0x2E: return "Delete";
            }
            var text = new StringBuilder(64);
            uint scanCode = MapVirtualKey((uint)vk, 4);
            // Builds the argument for the key-name call: the scan code goes into bits 16–23, and
            // an 0xE0 high byte sets bit 24. For example, 0xE047 gives 0x01470000.
            int nativeCode = (int)((scanCode & 0xFF) << 16) | ((scanCode & 0xFF00) == 0xE000 ? 0x1000000 : 0);
            // Falls back to the WPF key name when no scan code or no name comes back.
            if (scanCode == 0 || GetKeyNameText(nativeCode, text, text.Capacity) <= 0)
                return KeyInterop.KeyFromVirtualKey(vk).ToString();
            return text.ToString();
        }

        internal bool Active { get { return id != 0; } }

        internal bool TrySet(ShortcutGesture gesture)
        {
            // A keyboard gesture needs at least one modifier and a supported key; mouse-only
            // gestures skip this check.
            if (gesture.VirtualKey != 0 && ((int)gesture.Modifiers == 0 || !Supported(gesture.VirtualKey)))
                return false;
            // The gesture is already in effect, so there is nothing to do. key == 0 covers the
            // mouse case, which has no registration.
            if (gesture.VirtualKey == key && gesture.Modifiers == modifiers && (key == 0 || Active))
                return true;
            // Picks the id not in use so the new registration can succeed while the old one is
            // still held. For example, 20801 leads to 20802, and 0 or 20802 leads to 20801.
            int nextId = id == firstId ? firstId + 1 : firstId;
            // Registering first means a failure leaves the old hotkey and all fields as they were.
            if (gesture.VirtualKey != 0 && !RegisterHotKey(source.Handle, nextId, (int)gesture.Modifiers | 0x4000, gesture.VirtualKey))
                return false;
            if (Active)
                UnregisterHotKey(source.Handle, id);
            // A mouse-only gesture leaves no id, so Active becomes false.
            id = gesture.VirtualKey == 0 ? 0 : nextId;
            key = gesture.VirtualKey;
            modifiers = gesture.Modifiers;
            return true;
        }

        private IntPtr OnMessage(IntPtr hwnd, int message, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            // Only the current id triggers the toggle.
            if (Active && message == 0x0312 && wParam.ToInt32() == id)
            {
                handled = true;
                toggle();
            }
            return IntPtr.Zero;
        }

        public void Dispose()
        {
            // Cleanup is skipped once the source is disposed.
            if (source.IsDisposed) return;
            if (Active)
                UnregisterHotKey(source.Handle, id);
            source.RemoveHook(OnMessage);
        }
    }
}
