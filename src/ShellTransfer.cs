/*
 * The program's calls into the Windows shell for files that move in and out of the library: shell
 * links (read, retarget, icon), the recycle bin, the properties sheet, the ID lists that drag
 * targets such as Explorer read, and the desktop's change notifications.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Security.Cryptography;
using System.Text;
using System.Windows;

namespace MelmeNo {
    internal static class ShellTransfer {
        /// <summary>
        /// Reads a .lnk file's target path and arguments; with resolve the shell first looks for a
        /// moved target, without any UI. Failures surface as COMException or IO errors.
        /// </summary>
        internal static void ReadLink(string path, out string target, out string arguments, bool resolve) {
            IShellLinkW link = Open(path, 0);
            try {
                if (resolve) link.Resolve(IntPtr.Zero, NoUi | NoUpdate);
                target = Text((buffer, size) => link.GetPath(buffer, size, IntPtr.Zero, 0));
                arguments = Text((buffer, size) => link.GetArguments(buffer, size));
            } finally {
                Marshal.ReleaseComObject(link);
            }
        }

        /// <summary>
        /// Points a shortcut that targeted before (or, for a folder, anything inside it) at the same
        /// place under after, working folder included. Other shortcuts are left untouched.
        /// </summary>
        internal static void RetargetLink(string shortcut, string before, string after, bool folder) {
            IShellLinkW link = Open(shortcut, StgmReadWrite);
            try {
                string target = Moved(Text((buffer, size) => link.GetPath(buffer, size, IntPtr.Zero, 0)), before, after, folder);
                string directory = Moved(Text((buffer, size) => link.GetWorkingDirectory(buffer, size)), before, after, folder);
                if (target == null && directory == null) return;
                if (target != null) link.SetPath(target);
                if (directory != null) link.SetWorkingDirectory(directory);
                ((IPersistFile)link).Save(shortcut, true);
            } finally {
                Marshal.ReleaseComObject(link);
            }
        }

        /// <summary>
        /// The new path for one that was before or, for a folder, inside it; otherwise null.
        /// </summary>
        private static string Moved(string path, string before, string after, bool folder) {
            if (string.IsNullOrEmpty(path)) return null;
            string old = before.TrimEnd(Path.DirectorySeparatorChar);
            if (path.Equals(old, StringComparison.OrdinalIgnoreCase)) return after;
            if (folder && path.StartsWith(old + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                return after.TrimEnd(Path.DirectorySeparatorChar) + path.Substring(old.Length);
            return null;
        }

        /// <summary>
        /// A shortcut's own .ico or .png artwork, copied into iconDirectory so that it survives the
        /// shortcut's move out of source's folder (a relative icon location is read against that
        /// folder). Returns the copy, or null when there is no such artwork or it cannot be read.
        /// Unless keepLink, the shortcut is also pointed at the copy before it leaves the library.
        /// </summary>
        internal static string PrepareIcon(string path, string source, string iconDirectory, bool keepLink) {
            if (!path.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase) || !File.Exists(path)) return null;
            try {
                IShellLinkW link = Open(path, keepLink ? 0 : StgmReadWrite);
                try {
                    int index = 0;
                    string location = Environment.ExpandEnvironmentVariables(
                        Text((buffer, size) => link.GetIconLocation(buffer, size, out index)));
                    string extension = Path.GetExtension(location).ToLowerInvariant();
                    if (location.Length == 0 || (extension != ".ico" && extension != ".png")) return null;
                    string folder = Path.GetDirectoryName(string.IsNullOrEmpty(source) ? path : source);
                    location = Path.GetFullPath(Path.Combine(folder ?? "", location));
                    string copy;
                    using (SHA256 sha = SHA256.Create())
                        copy = Path.Combine(iconDirectory, "link-" + BitConverter.ToString(sha.ComputeHash(
                            Encoding.UTF8.GetBytes((source ?? path).ToUpperInvariant()))).Replace("-", "") + extension);
                    if (!location.Equals(copy, StringComparison.OrdinalIgnoreCase)) {
                        if (File.Exists(location)) {
                            Directory.CreateDirectory(iconDirectory);
                            File.Copy(location, copy, true);
                        } else if (!File.Exists(copy)) return null;
                    }
                    if (!keepLink && !location.Equals(copy, StringComparison.OrdinalIgnoreCase)) {
                        link.SetIconLocation(copy, index);
                        ((IPersistFile)link).Save(path, true);
                    }
                    return copy;
                } finally {
                    Marshal.ReleaseComObject(link);
                }
            } catch (COMException) {
                return null;
            } catch (IOException) {
                return null;
            } catch (UnauthorizedAccessException) {
                return null;
            }
        }

        /// <summary>
        /// Tells the shell that paths changed (or are gone) and that each desktop folder's listing did.
        /// </summary>
        internal static void RefreshDesktop(IEnumerable<string> folders, string[] paths) {
            foreach (string path in paths)
                SHChangeNotify(File.Exists(path) || Directory.Exists(path) ? UpdateItem : Delete, PathW, path, null);
            foreach (string folder in folders) SHChangeNotify(UpdateDirectory, PathW, folder, null);
        }

        /// <summary>
        /// Moves paths to the recycle bin with the shell's own progress and prompts. False when the
        /// user cancelled or aborted; other failures throw.
        /// </summary>
        internal static bool Recycle(IntPtr owner, string[] paths) {
            FileOperation operation = new FileOperation {
                Owner = owner, Function = FoDelete, From = string.Join("\0", paths) + "\0\0",
                Flags = AllowUndo | NoConfirmMkdir
            };
            int result;
            if (IntPtr.Size == 4) {
                PackedFileOperation packed = new PackedFileOperation {
                    Owner = operation.Owner, Function = operation.Function, From = operation.From, Flags = operation.Flags
                };
                result = SHFileOperation(ref packed);
                operation.Aborted = packed.Aborted;
            } else result = SHFileOperation(ref operation);
            if (result == ErrorCancelled || operation.Aborted) return false;
            if (result != 0) throw new Win32Exception(result);
            return true;
        }

        /// <summary>
        /// Opens the shell's properties sheet for the files in data.
        /// </summary>
        internal static void ShowProperties(DataObject data) {
            int result = SHMultiFileProperties(data, 0);
            if (result < 0) Marshal.ThrowExceptionForHR(result);
        }

        /// <summary>
        /// Adds the "Shell IDList Array" format, which shell drop targets prefer over the file list:
        /// the desktop as parent, then one absolute item ID list per path.
        /// </summary>
        internal static void AddShellIds(DataObject data, string[] paths) {
            IntPtr[] items = paths.Select(ILCreateFromPath).ToArray();
            try {
                if (items.Contains(IntPtr.Zero)) throw new FileNotFoundException("无法读取要传送的文件。");
                byte[][] lists = new[] { new byte[2] }.Concat(items.Select(item => {
                    byte[] bytes = new byte[ILGetSize(item)];
                    Marshal.Copy(item, bytes, 0, bytes.Length);
                    return bytes;
                })).ToArray();
                MemoryStream stream = new MemoryStream();
                BinaryWriter writer = new BinaryWriter(stream);
                writer.Write((uint)paths.Length);
                int offset = 4 * (lists.Length + 1);
                foreach (byte[] list in lists) {
                    writer.Write((uint)offset);
                    offset += list.Length;
                }
                foreach (byte[] list in lists) writer.Write(list);
                writer.Flush();
                data.SetData("Shell IDList Array", stream);
            } finally {
                foreach (IntPtr item in items) if (item != IntPtr.Zero) ILFree(item);
            }
        }

        private static IShellLinkW Open(string path, int mode) {
            IShellLinkW link = (IShellLinkW)new ShellLink();
            try {
                ((IPersistFile)link).Load(path, mode);
                return link;
            } catch {
                Marshal.ReleaseComObject(link);
                throw;
            }
        }

        private static string Text(Action<StringBuilder, int> read) {
            StringBuilder buffer = new StringBuilder(32768);
            read(buffer, buffer.Capacity);
            return buffer.ToString();
        }

        private const int StgmReadWrite = 2, NoUi = 1, NoUpdate = 8, ErrorCancelled = 1223;
        private const int UpdateItem = 0x2000, Delete = 4, UpdateDirectory = 0x1000, PathW = 5;
        private const uint FoDelete = 3;
        private const ushort AllowUndo = 0x40, NoConfirmMkdir = 0x200;

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct FileOperation {
            public IntPtr Owner;
            public uint Function;
            public string From;
            public string To;
            public ushort Flags;
            [MarshalAs(UnmanagedType.Bool)] public bool Aborted;
            public IntPtr NameMappings;
            public string ProgressTitle;
        }

        /// <summary>
        /// FileOperation as a 32-bit process lays it out: shellapi.h packs it to 1 byte there.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 1)]
        private struct PackedFileOperation {
            public IntPtr Owner;
            public uint Function;
            public string From;
            public string To;
            public ushort Flags;
            [MarshalAs(UnmanagedType.Bool)] public bool Aborted;
            public IntPtr NameMappings;
            public string ProgressTitle;
        }

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern int SHFileOperation(ref FileOperation operation);
        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern int SHFileOperation(ref PackedFileOperation operation);
        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern void SHChangeNotify(int eventId, int flags, string item1, string item2);
        [DllImport("shell32.dll")]
        private static extern int SHMultiFileProperties(
            [MarshalAs(UnmanagedType.Interface)] System.Runtime.InteropServices.ComTypes.IDataObject data, int flags);
        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr ILCreateFromPath(string path);
        [DllImport("shell32.dll")] private static extern uint ILGetSize(IntPtr item);
        [DllImport("shell32.dll")] private static extern void ILFree(IntPtr item);

        [ComImport, Guid("00021401-0000-0000-C000-000000000046")]
        private class ShellLink { }

        [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("000214F9-0000-0000-C000-000000000046")]
        private interface IShellLinkW {
            void GetPath([MarshalAs(UnmanagedType.LPWStr)] StringBuilder file, int size, IntPtr findData, int flags);
            void GetIDList(out IntPtr list);
            void SetIDList(IntPtr list);
            void GetDescription([MarshalAs(UnmanagedType.LPWStr)] StringBuilder name, int size);
            void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string name);
            void GetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] StringBuilder directory, int size);
            void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string directory);
            void GetArguments([MarshalAs(UnmanagedType.LPWStr)] StringBuilder arguments, int size);
            void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string arguments);
            void GetHotkey(out short hotkey);
            void SetHotkey(short hotkey);
            void GetShowCmd(out int command);
            void SetShowCmd(int command);
            void GetIconLocation([MarshalAs(UnmanagedType.LPWStr)] StringBuilder path, int size, out int index);
            void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string path, int index);
            void SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string path, int reserved);
            void Resolve(IntPtr window, int flags);
            void SetPath([MarshalAs(UnmanagedType.LPWStr)] string file);
        }
    }
}
