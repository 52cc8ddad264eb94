/*
 * Keeps the current user's sign-in launch entry as a shortcut in the Startup folder.
 * ForCurrentUser picks the shortcut target and builds an instance for that folder. Enabled counts
 * either the current or the older shortcut name as on. Set either deletes both shortcuts, or
 * writes the current one through the Windows Script Host shell object and then removes the older
 * one.
 */
using System;
using System.IO;

namespace MelmeNo
{
    /// <summary>管理当前用户的开机启动入口。</summary>
    internal sealed class LoginStartup
    {
        private const string LegacyName = "小辣椒 Quick";

        /// <summary>
        /// Both shortcut paths are full paths in the same folder; only link is ever written, and
        /// target is what it points at.
        /// </summary>
        private readonly string link;
        private readonly string legacyLink;
        private readonly string target;

        internal LoginStartup(string folder, string target)
        {
            link = Path.Combine(folder, "小辣椒Quick.lnk");
            legacyLink = Path.Combine(folder, LegacyName + ".lnk");
            this.target = target;
        }

        internal static LoginStartup ForCurrentUser()
        {
            string target = typeof(Program).Assembly.Location;
            // Under ClickOnce the shortcut targets the Start menu application reference instead of
            // the assembly path, and the older folder's reference is taken only when the current
            // one is missing.
            if (System.Deployment.Application.ApplicationDeployment.IsNetworkDeployed)
            {
                string programs = Environment.GetFolderPath(Environment.SpecialFolder.Programs);
                target = Path.Combine(programs, "小辣椒Quick", "小辣椒Quick.appref-ms");
                string legacy = Path.Combine(programs, LegacyName, LegacyName + ".appref-ms");
                if (!File.Exists(target) && File.Exists(legacy))
                {
                    target = legacy;
                }
            }

            return new LoginStartup(
                Environment.GetFolderPath(Environment.SpecialFolder.Startup),
                target);
        }

        internal bool Enabled
        {
            get { return File.Exists(link) || File.Exists(legacyLink); }
        }

        internal void Set(bool enabled)
        {
            if (!enabled)
            {
                if (File.Exists(link)) File.Delete(link);
                if (File.Exists(legacyLink)) File.Delete(legacyLink);
                return;
            }

            // Checked before anything is written, so a missing target leaves existing shortcuts
            // untouched and the caller gets the exception with the path.
            if (!File.Exists(target))
            {
                throw new FileNotFoundException("找不到小辣椒的启动入口。", target);
            }

            Directory.CreateDirectory(Path.GetDirectoryName(link));

            Type shellType = Type.GetTypeFromProgID("WScript.Shell", true);
            dynamic shell = Activator.CreateInstance(shellType);
            try
            {
                dynamic lnk = shell.CreateShortcut(link);
                try
                {
                    // CreateShortcut loads an existing file at that path, so a shortcut already
                    // matching the target (case-insensitive) and description is not rewritten;
                    // otherwise every field is set and saved.
                    if (!(File.Exists(link)
                        && string.Equals((string)lnk.TargetPath, target, StringComparison.OrdinalIgnoreCase)
                        && (string)lnk.Description == "小辣椒Quick"))
                    {
                        lnk.TargetPath = target;
                        lnk.WorkingDirectory = Path.GetDirectoryName(target);
                        lnk.Description = "小辣椒Quick";
                        lnk.Save();
                    }
                }
                finally
                {
                    // Nested finally blocks free both COM references even when Save throws.
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(lnk);
                }
            }
            finally
            {
                System.Runtime.InteropServices.Marshal.ReleaseComObject(shell);
            }

            // The older shortcut is removed only after the current one is saved, so a failure
            // above leaves the old entry in place.
            if (File.Exists(legacyLink))
            {
                File.Delete(legacyLink);
            }
        }
    }
}
