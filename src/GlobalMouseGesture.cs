/*
 * Watches middle mouse button presses across the whole system through a native hook installed on a
 * dedicated background STA thread, which runs its own dispatcher loop so the hook gets its
 * callbacks. When the middle button goes down with exactly the configured modifiers held, no key
 * in the gesture and not paused, the press is swallowed and the toggle action is queued on the
 * caller's dispatcher. The matching release is swallowed too. Gesture and Paused are volatile so
 * other threads can change them while the hook thread reads them. Dispose stops the hook thread's
 * loop, and its exit removes the hook.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;

namespace MelmeNo
{
    internal sealed class GlobalMouseGesture : IDisposable
    {
        private delegate IntPtr HookCallback(int code, IntPtr message, IntPtr data);
        private const int MiddleButtonDown = 0x0207;
        private const int MiddleButtonUp = 0x0208;

        [DllImport("user32.dll", SetLastError = true)]
        private static extern IntPtr SetWindowsHookEx(int hookId, HookCallback callback, IntPtr module, uint thread);

        [DllImport("user32.dll")]
        private static extern IntPtr CallNextHookEx(IntPtr hook, int code, IntPtr message, IntPtr data);

        [DllImport("user32.dll")]
        private static extern bool UnhookWindowsHookEx(IntPtr hook);

        [DllImport("user32.dll")]
        private static extern short GetAsyncKeyState(int key);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr GetModuleHandle(string name);

        private readonly Dispatcher dispatcher;
        private readonly Action toggle;
        /// <summary>
        /// Kept in a field so the delegate handed to native code stays alive for as long as the
        /// hook is installed.
        /// </summary>
        private readonly HookCallback callback;
        private readonly Thread inputThread;
        /// <summary>
        /// Set by the hook thread as its first step; Dispose uses it to stop that thread's loop.
        /// </summary>
        private Dispatcher inputDispatcher;
        private volatile ShortcutGesture gesture;
        private volatile bool paused;
        private IntPtr hook;
        /// <summary>
        /// True between a swallowed press and its release, so the release is swallowed as well and
        /// other programs never see a lone button-up. It is only touched on the hook thread.
        /// </summary>
        private bool capturedMiddle;

        public GlobalMouseGesture(Dispatcher dispatcher, Action toggle, ShortcutGesture gesture)
        {
            this.dispatcher = dispatcher;
            this.toggle = toggle;
            Gesture = gesture;
            callback = OnMouse;
            // Written by the hook thread and read here only after ready.Wait returns.
            int installError = 0;
            using (var ready = new ManualResetEventSlim())
            {
                inputThread = new Thread(() =>
                {
                    inputDispatcher = Dispatcher.CurrentDispatcher;
                    // Installed on the thread that will pump messages, because the hook's
                    // callbacks arrive on the installing thread; Dispatcher.Run below provides
                    // that pumping.
                    hook = SetWindowsHookEx(14, callback, GetModuleHandle(null), 0);
                    if (hook == IntPtr.Zero)
                        installError = Marshal.GetLastWin32Error();
                    // Signalled on failure too, so the constructor never waits forever.
                    ready.Set();
                    if (hook == IntPtr.Zero)
                        return;
                    // The loop runs until Dispose shuts it down, and the finally block then
                    // removes the hook on the same thread.
                    try { Dispatcher.Run(); }
                    finally { UnhookWindowsHookEx(hook); }
                }) { IsBackground = true, Name = "MelmeNo middle button" };
                inputThread.SetApartmentState(ApartmentState.STA);
                inputThread.Start();
                ready.Wait();
            }
            // On failure the thread has already returned without running a loop, so throwing
            // leaves nothing running.
            if (installError != 0 || hook == IntPtr.Zero)
                throw new Win32Exception(installError);
        }

        public ShortcutGesture Gesture { get { return gesture; } set { gesture = value; } }
        public bool Paused { get { return paused; } set { paused = value; } }

        private IntPtr OnMouse(int code, IntPtr message, IntPtr data)
        {
            // Negative codes are passed on untouched.
            if (code < 0)
                return CallNextHookEx(hook, code, message, data);
            int activity = message.ToInt32();
            if (activity != MiddleButtonDown && activity != MiddleButtonUp)
                return CallNextHookEx(hook, code, message, data);
            // Swallow the release that pairs with a press this hook consumed.
            if (activity == MiddleButtonUp && capturedMiddle)
            {
                capturedMiddle = false;
                return new IntPtr(1);
            }
            // A fresh press clears any leftover flag, such as one left when a release was never
            // seen.
            if (activity == MiddleButtonDown)
                capturedMiddle = false;
            var pattern = Gesture;
            // VirtualKey 0 marks a mouse-only gesture, and modifiers must match exactly: with the
            // gesture set to Control, holding Control and Shift does not match.
            if (activity == MiddleButtonDown && !Paused && pattern.VirtualKey == 0 && GetModifiers() == pattern.Modifiers)
            {
                capturedMiddle = true;
                // Queued rather than invoked, so the hook returns without waiting on the UI
                // thread.
                dispatcher.BeginInvoke(DispatcherPriority.Input, toggle);
                // A nonzero return keeps the press from reaching other programs.
                return new IntPtr(1);
            }
            return CallNextHookEx(hook, code, message, data);
        }

        private static ModifierKeys GetModifiers()
        {
            var modifiers = ModifierKeys.None;
            if (IsDown(0x11)) modifiers |= ModifierKeys.Control;
            if (IsDown(0x12)) modifiers |= ModifierKeys.Alt;
            if (IsDown(0x10)) modifiers |= ModifierKeys.Shift;
            // Either Windows key counts.
            if (IsDown(0x5B) || IsDown(0x5C)) modifiers |= ModifierKeys.Windows;
            return modifiers;
        }

        private static bool IsDown(int key)
        {
            // The high bit reports whether the key is physically down right now.
            return (GetAsyncKeyState(key) & 0x8000) != 0;
        }

        public void Dispose()
        {
            // Once the thread has ended there is no loop left to shut down.
            if (!inputThread.IsAlive)
                return;
            inputDispatcher.BeginInvokeShutdown(DispatcherPriority.Send);
            // Join returns only after the finally block has removed the hook.
            inputThread.Join();
        }
    }
}
