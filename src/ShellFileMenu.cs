/*
 * An item's context menu: the shell's own menu for the file (as Explorer shows it, through its
 * IContextMenu), followed by the program's items - move to another group, rename, preview and
 * delete - which call back into the caller instead of touching the file directly.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Interop;

namespace MelmeNo {
    /// <summary>
    /// Builds a single native popup menu in which the shell's verbs use command ids 1 to 0x7FFF and
    /// the program's own items use ids from 0x8000 up, so the id that TrackPopupMenuEx returns
    /// tells which side owns the choice. Show turns the path into an ID list, binds to its parent
    /// folder, gets the item's IContextMenu and lets it fill the menu, then appends its own
    /// entries. While the menu is open, a window hook passes popup and owner-draw messages to
    /// IContextMenu2. The COM objects, the menu and the ID list are released in the finally block,
    /// before any caller action runs.
    /// </summary>
    internal static class ShellFileMenu {
        /// <summary>
        /// Shows the menu at location (screen pixels) and runs the chosen item. The shell's delete
        /// and rename go to the caller's actions too, so the library learns of them; preview may be
        /// null, and the move submenu is left out when there are no other groups. True when a shell
        /// command that opens the item ran (its default command, open or run as administrator).
        /// </summary>
        internal static bool Show(Window window, string path, Point location, string[] otherGroups,
            Action<string> move, Action rename, Action preview, Action delete) {
            IntPtr owner = new WindowInteropHelper(window).Handle;
            // This runs before the try block, so a failing HRESULT throws while nothing is held
            // yet; on success, item is an absolute ID list that the finally block frees with
            // FreeCoTaskMem.
            Marshal.ThrowExceptionForHR(SHParseDisplayName(path, IntPtr.Zero, out IntPtr item, 0, out _));
            IntPtr menu = IntPtr.Zero;
            object folder = null, shellMenu = null;
            HwndSource source = HwndSource.FromHwnd(owner);
            HwndSourceHook hook = null;
            Action chosenAction = null;
            try {
                Guid folderId = typeof(IShellFolder).GUID, menuId = typeof(IContextMenu).GUID;
                // child points inside item rather than being a separate allocation, so it is not
                // freed on its own and stays valid only until item is freed.
                Marshal.ThrowExceptionForHR(SHBindToParent(item, ref folderId, out folder, out IntPtr child));
                ((IShellFolder)folder).GetUIObjectOf(owner, 1, [child], ref menuId, IntPtr.Zero, out shellMenu);
                IContextMenu context = (IContextMenu)shellMenu;
                menu = CreatePopupMenu();
                // The HRESULT's code part is the number of ids the handler used, so a success can
                // be positive; only a negative value is an error.
                int result = context.QueryContextMenu(menu, 0, FirstShellId, LastShellId, 0);
                if (result < 0) Marshal.ThrowExceptionForHR(result);
                AppendMenu(menu, Separator, UIntPtr.Zero, null);
                // With no other groups the move submenu is left out, and no group ids can come
                // back.
                if (otherGroups.Length != 0) {
                    IntPtr groups = CreatePopupMenu();
                    for (int i = 0; i < otherGroups.Length; i++)
                        AppendMenu(groups, 0, (UIntPtr)(FirstGroupId + i), otherGroups[i]);
                    // With MF_POPUP the id argument carries the submenu's handle, and DestroyMenu
                    // on the parent menu destroys the submenu with it.
                    AppendMenu(menu, Popup, (UIntPtr)(ulong)groups.ToInt64(), "移到分组");
                }
                AppendMenu(menu, 0, (UIntPtr)RenameId, "重命名");
                if (preview != null) AppendMenu(menu, 0, (UIntPtr)PreviewId, "预览");
                // The tab only right-aligns the key's name in the menu; it does not bind the key.
                AppendMenu(menu, 0, (UIntPtr)DeleteId, "删除\tDelete");
                // Submenus such as Send to and Open with fill themselves through the owner's messages.
                if (shellMenu is IContextMenu2 handler && source != null) {
                    // Draw and measure messages are marked handled so that WPF does not process
                    // them as well. WM_INITMENUPOPUP is forwarded but left unhandled, so the
                    // window's normal handling still runs.
                    hook = (IntPtr hwnd, int message, IntPtr wParam, IntPtr lParam, ref bool handled) => {
                        if (message == InitMenuPopup || message == DrawItem || message == MeasureItem) {
                            handler.HandleMenuMsg(message, wParam, lParam);
                            handled = message != InitMenuPopup;
                        }
                        return IntPtr.Zero;
                    };
                    source.AddHook(hook);
                }
                // TPM_RETURNCMD makes the call return the chosen id instead of posting WM_COMMAND,
                // and 0 means the menu was dismissed.
                int chosen = TrackPopupMenuEx(menu, ReturnCommand | RightButton,
                    (int)location.X, (int)location.Y, owner, IntPtr.Zero);
                if (chosen == 0) return false;
                // Group ids sit above every other id, so for example 0x8011 maps to
                // otherGroups[1].
                if (chosen >= FirstGroupId) chosenAction = () => move(otherGroups[chosen - FirstGroupId]);
                else if (chosen == RenameId) chosenAction = rename;
                else if (chosen == PreviewId) chosenAction = preview;
                else if (chosen == DeleteId) chosenAction = delete;
                else {
                    StringBuilder verb = new StringBuilder(256);
                    // The handler expects an offset from the first id, not the menu id, so id 5
                    // becomes offset 4. When the handler has no verb for it, the buffer is
                    // cleared, name becomes "", and the command is invoked normally.
                    if (context.GetCommandString((UIntPtr)(chosen - FirstShellId), VerbW, IntPtr.Zero, verb, verb.Capacity) < 0)
                        verb.Clear();
                    string name = verb.ToString().ToLowerInvariant();
                    // The shell's own delete and rename are replaced by the caller's actions, so
                    // the library learns of the change.
                    if (name == "delete") chosenAction = delete;
                    else if (name == "rename") chosenAction = rename;
                    else {
                        // GetMenuDefaultItem returns -1 when there is no default item, and that
                        // never equals a chosen id, which is 1 or more.
                        bool opens = chosen == GetMenuDefaultItem(menu, 0, 0) || name == "open" || name == "runas";
                        // An offset below 0x10000 in the verb fields is read as a command offset,
                        // not a string. With the Unicode mask the handler reads the W fields, and
                        // PointInvoke makes it use X and Y.
                        InvokeInfo info = new InvokeInfo {
                            Size = Marshal.SizeOf<InvokeInfo>(), Mask = Unicode | PointInvoke, Owner = owner,
                            Verb = (IntPtr)(chosen - FirstShellId), VerbW = (IntPtr)(chosen - FirstShellId),
                            Directory = Path.GetDirectoryName(path), DirectoryW = Path.GetDirectoryName(path),
                            Show = ShowNormal, X = (int)location.X, Y = (int)location.Y
                        };
                        // A failing HRESULT throws here, and the finally block still releases
                        // everything.
                        context.InvokeCommand(ref info);
                        return opens;
                    }
                }
            } finally {
                // The hook is removed before the menu it serves is destroyed.
                if (hook != null) source.RemoveHook(hook);
                if (menu != IntPtr.Zero) DestroyMenu(menu);
                if (shellMenu != null) Marshal.ReleaseComObject(shellMenu);
                if (folder != null) Marshal.ReleaseComObject(folder);
                Marshal.FreeCoTaskMem(item);
            }
            // The caller's actions run after the menu is gone, since they may show dialogs.
            chosenAction?.Invoke();
            return false;
        }

        private const uint FirstShellId = 1, LastShellId = 0x7FFF, Separator = 0x800, Popup = 0x10;
        private const int RenameId = 0x8000, PreviewId = 0x8001, DeleteId = 0x8002, FirstGroupId = 0x8010;
        private const uint ReturnCommand = 0x100, RightButton = 2, VerbW = 4, Unicode = 0x4000, PointInvoke = 0x20000000;
        private const int InitMenuPopup = 0x117, DrawItem = 0x2B, MeasureItem = 0x2C, ShowNormal = 1;

        /// <summary>
        /// Mirrors CMINVOKECOMMANDINFOEX field for field. The ANSI fields are marshalled as LPStr,
        /// and the W fields are wide because of CharSet.Unicode.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct InvokeInfo {
            public int Size;
            public uint Mask;
            public IntPtr Owner;
            public IntPtr Verb;
            [MarshalAs(UnmanagedType.LPStr)] public string Parameters;
            [MarshalAs(UnmanagedType.LPStr)] public string Directory;
            public int Show;
            public uint HotKey;
            public IntPtr Icon;
            [MarshalAs(UnmanagedType.LPStr)] public string Title;
            public IntPtr VerbW;
            public string ParametersW;
            public string DirectoryW;
            public string TitleW;
            public int X;
            public int Y;
        }

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern int SHParseDisplayName(string name, IntPtr context, out IntPtr item, uint query, out uint attributes);
        [DllImport("shell32.dll")]
        private static extern int SHBindToParent(IntPtr item, ref Guid id,
            [MarshalAs(UnmanagedType.Interface)] out object folder, out IntPtr child);
        [DllImport("user32.dll")] private static extern IntPtr CreatePopupMenu();
        [DllImport("user32.dll")] private static extern bool DestroyMenu(IntPtr menu);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern bool AppendMenu(IntPtr menu, uint flags, UIntPtr id, string text);
        [DllImport("user32.dll")]
        private static extern int TrackPopupMenuEx(IntPtr menu, uint flags, int x, int y, IntPtr owner, IntPtr parameters);
        [DllImport("user32.dll")] private static extern int GetMenuDefaultItem(IntPtr menu, uint byPosition, uint flags);

        // Only the called methods have their real signatures; the others hold their place in the table.
        [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("000214E6-0000-0000-C000-000000000046")]
        private interface IShellFolder {
            void ParseDisplayName();
            void EnumObjects();
            void BindToObject();
            void BindToStorage();
            void CompareIDs();
            void CreateViewObject();
            void GetAttributesOf();
            void GetUIObjectOf(IntPtr owner, uint count, [MarshalAs(UnmanagedType.LPArray)] IntPtr[] items,
                ref Guid id, IntPtr reserved, [MarshalAs(UnmanagedType.Interface)] out object result);
        }

        [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("000214E4-0000-0000-C000-000000000046")]
        private interface IContextMenu {
            /// <summary>
            /// PreserveSig keeps the positive count that QueryContextMenu returns, which would
            /// otherwise be discarded.
            /// </summary>
            [PreserveSig] int QueryContextMenu(IntPtr menu, uint index, uint first, uint last, uint flags);
            void InvokeCommand(ref InvokeInfo info);
            /// <summary>
            /// PreserveSig lets a handler with no verb string for a command report failure without
            /// throwing.
            /// </summary>
            [PreserveSig] int GetCommandString(UIntPtr command, uint type, IntPtr reserved,
                [MarshalAs(UnmanagedType.LPWStr)] StringBuilder name, int size);
        }

        /// <summary>
        /// The type test in Show queries for this interface and simply fails for handlers that lack
        /// it, which leaves the hook out.
        /// </summary>
        [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("000214F4-0000-0000-C000-000000000046")]
        private interface IContextMenu2 {
            void QueryContextMenu();
            void InvokeCommand();
            void GetCommandString();
            [PreserveSig] int HandleMenuMsg(int message, IntPtr wParam, IntPtr lParam);
        }
    }
}
