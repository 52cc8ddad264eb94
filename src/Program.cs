/*
 * Allows one launcher per session through a named mutex; a later start only signals a named event
 * and exits, and the first instance then shows its window on the UI thread. The first instance
 * runs the WPF loop until an explicit shutdown, then reads any downloaded installer path. That
 * installer is started silently only after both named handles are released.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows;

namespace MelmeNo
{
    internal static class Program
    {
        internal const string ProductName = "dalleRix";

        [STAThread]
        private static void Main()
        {
            string pendingInstaller = null;
            bool isFirstInstance;
            // With initiallyOwned true, isFirstInstance is true only when this call created the
            // mutex, and this thread then holds it.
            using (var mutex = new Mutex(true, @"Local\MelmeNo.Instance", out isFirstInstance))
            using (var showEvent = new EventWaitHandle(false, EventResetMode.AutoReset, @"Local\MelmeNo.Show"))
            {
                if (!isFirstInstance)
                {
                    // The auto-reset event wakes the first instance's registered wait once for
                    // each Set.
                    showEvent.Set();
                    return;
                }

                try
                {
                    // A null value removes the variable from this process's environment, so the
                    // installer started later does not inherit it.
                    Environment.SetEnvironmentVariable("ELECTRON_RUN_AS_NODE", null);

                    // Closing the window does not end Run; only an explicit Shutdown does.
                    var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
                    string appData = Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                        "MelmeNo"
                    );
                    var installedMutex = InstallerUpdates.Enabled
                        ? new Mutex(false, @"Local\MelmeNo.Installed")
                        : null;
                    try
                    {
                        using (var launcher = new Launcher(new ShortcutLibrary(appData), LoginStartup.ForCurrentUser()))
                        {
                            // Timeout -1 waits forever, and false keeps the wait registered after
                            // each signal, so every later start reaches ShowWindow on the
                            // dispatcher thread.
                            var showRequest = ThreadPool.RegisterWaitForSingleObject(
                                showEvent,
                                (state, timedOut) => app.Dispatcher.BeginInvoke(new Action(launcher.ShowWindow)),
                                null,
                                -1,
                                false
                            );
                            try
                            {
                                launcher.ShowWindow();
                                if (installedMutex != null)
                                {
                                    // Queued so the check runs once Run below is pumping messages.
                                    app.Dispatcher.BeginInvoke(new Action(launcher.CheckInstallerUpdate));
                                }
                                app.Run();
                                pendingInstaller = launcher.PendingInstaller;
                            }
                            finally
                            {
                                // Unregistered before the launcher is disposed, so later signals
                                // no longer queue calls on it.
                                showRequest.Unregister(null);
                            }
                        }
                    }
                    finally
                    {
                        if (installedMutex != null)
                        {
                            installedMutex.Dispose();
                        }
                    }
                }
                catch (Exception e)
                {
                    MessageBox.Show("启动器无法打开。\n\n" + e.Message, ProductName, MessageBoxButton.OK, MessageBoxImage.Error);
                    Environment.ExitCode = 1;
                }
                finally
                {
                    // Released even after a failed start, because this thread took ownership on
                    // creation.
                    mutex.ReleaseMutex();
                }
            }

            // Placed after the using blocks, so the instance mutex is already released and
            // disposed when the installer starts.
            if (pendingInstaller != null)
            {
                try
                {
                    var installer = new ProcessStartInfo(
                        pendingInstaller,
                        "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART /SP- /PEPPERUPDATE=1 /DIR=\""
                            + Path.GetDirectoryName(typeof(Program).Assembly.Location) + "\""
                    );
                    installer.UseShellExecute = true;
                    using (Process.Start(installer)) { }
                }
                catch (Exception e)
                {
                    MessageBox.Show("无法启动更新安装程序。\n" + e.Message, ProductName);
                }
            }
        }
    }
}
