/*
 * Models the launcher's key gesture and the saved shortcut records. ShortcutGesture keeps a
 * modifier set and a virtual key, and joins them into a readable label. ShortcutEntry is
 * immutable: WithName and WithCategory return new entries with the same Id. Its ManagedExtension
 * holds either a real file extension or one of the marker strings, and its flag properties
 * classify the entry from that value.
 */
using System;
using System.Windows.Input;

namespace MelmeNo
{
    internal sealed class ShortcutGesture
    {
        /// <summary>
        /// Has no modifiers and a VirtualKey of 0, so its DisplayName is only the label KeyLabel
        /// returns for 0.
        /// </summary>
        public static readonly ShortcutGesture Default = new ShortcutGesture(ModifierKeys.None);

        public ShortcutGesture(ModifierKeys modifiers, int virtualKey = 0)
        {
            Modifiers = modifiers;
            VirtualKey = virtualKey;
        }

        public ModifierKeys Modifiers { get; private set; }
        public int VirtualKey { get; private set; }

        public string DisplayName
        {
            get
            {
                // Parts always go in the order Ctrl, Alt, Shift, then the key, so Control|Shift
                // gives "Ctrl + Shift + " followed by the key label.
                var parts = new System.Collections.Generic.List<string>();
                if (Modifiers.HasFlag(ModifierKeys.Control))
                    parts.Add("Ctrl");
                if (Modifiers.HasFlag(ModifierKeys.Alt))
                    parts.Add("Alt");
                if (Modifiers.HasFlag(ModifierKeys.Shift))
                    parts.Add("Shift");
                parts.Add(LaunchHotkey.KeyLabel(VirtualKey));
                return string.Join(" + ", parts);
            }
        }
    }

    internal sealed class ShortcutEntry
    {
        /// <summary>
        /// The markers share the ManagedExtension slot with real extensions such as ".lnk", so one
        /// field decides every flag below.
        /// </summary>
        internal const string DirectoryMarker = "@directory";
        internal const string ReferenceMarker = "@reference";
        internal const string DesktopFolderMarker = "@desktop-folder";
        internal const string DesktopFileMarker = "@desktop-file";

        public ShortcutEntry(Guid id, string name, string source, string managedExtension, string category, string fileName = null)
        {
            Id = id;
            Name = name;
            Source = source;
            ManagedExtension = managedExtension;
            Category = category;
            FileName = fileName;
        }

        public Guid Id { get; private set; }
        public string Name { get; private set; }
        public string Source { get; private set; }
        public string ManagedExtension { get; private set; }
        public string Category { get; private set; }
        public string FileName { get; private set; }

        internal bool IsDesktopArchive
        {
            get
            {
                // A desktop folder counts both as a desktop archive and, through IsFolder, as a
                // folder.
                return ManagedExtension == DesktopFileMarker || ManagedExtension == DesktopFolderMarker;
            }
        }

        internal bool IsFolder
        {
            get
            {
                return ManagedExtension == DirectoryMarker || ManagedExtension == DesktopFolderMarker;
            }
        }

        internal bool IsReference
        {
            get
            {
                return ManagedExtension == ReferenceMarker;
            }
        }

        internal bool HoldsOriginalData
        {
            get
            {
                // A folder qualifies even with a null FileName. For a file, FileName "notes.txt"
                // with ".TXT" gives true, while ".LNK" or ".url" gives false because the check
                // ignores case.
                return !IsReference && (IsFolder || (FileName != null && ManagedExtension != null &&
                    !string.Equals(ManagedExtension, ".lnk", StringComparison.OrdinalIgnoreCase) &&
                    !string.Equals(ManagedExtension, ".url", StringComparison.OrdinalIgnoreCase)));
            }
        }

        /// <summary>
        /// Built on first read and then cached, which holds because no property can change after
        /// construction.
        /// </summary>
        private SearchNames searchNames;

        internal SearchNames SearchNames
        {
            get { return searchNames ?? (searchNames = new SearchNames(Name, new[] { FileName, System.IO.Path.GetFileName(Source), Category })); }
        }

        public ShortcutEntry WithName(string name, string fileName)
        {
            // Keeps Id, Source and the extension; the new entry starts with an empty SearchNames
            // cache.
            return new ShortcutEntry(Id, name, Source, ManagedExtension, Category, fileName);
        }

        public ShortcutEntry WithCategory(string category)
        {
            return new ShortcutEntry(Id, Name, Source, ManagedExtension, category, FileName);
        }
    }
}
