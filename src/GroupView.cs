/*
 * Holds one group's immutable display settings, maps its icon size to pixel measures and orders
 * entries for display. Read rebuilds a GroupView from XML attributes, falling back to Default for
 * each attribute on its own, and Write stores the same four attributes in a form Read parses back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace MelmeNo
{
    internal sealed class GroupView
    {
        /// <summary>
        /// Medium icons, name order, automatic arrangement, ascending; Read falls back to these
        /// field by field.
        /// </summary>
        internal static readonly GroupView Default = new GroupView(IconSize.Medium, IconSort.Name, true, false);

        internal readonly IconSize Size;
        internal readonly IconSort Sort;
        internal readonly bool Automatic;
        internal readonly bool Descending;

        internal GroupView(IconSize size, IconSort sort, bool automatic, bool descending)
        {
            Size = size;
            Sort = sort;
            Automatic = automatic;
            Descending = descending;
        }

        public int IconPixels
        {
            get
            {
                // Any size other than Small or Large gets the medium measure; CellWidth and
                // CellHeight follow the same rule.
                switch (Size)
                {
                    case IconSize.Small: return 24;
                    case IconSize.Large: return 48;
                    default: return 36;
                }
            }
        }

        public int CellWidth
        {
            get
            {
                switch (Size)
                {
                    case IconSize.Small: return 74;
                    case IconSize.Large: return 112;
                    default: return 98;
                }
            }
        }

        public int CellHeight
        {
            get
            {
                switch (Size)
                {
                    case IconSize.Small: return 72;
                    case IconSize.Large: return 104;
                    default: return 90;
                }
            }
        }

        internal static GroupView Read(XElement node)
        {
            IconSize size;
            IconSort sort;
            bool automatic, descending;
            // A missing attribute casts to null and fails to parse, which gives the default.
            // Enum.TryParse also accepts numeric strings, so IsDefined rejects a number that names
            // no member.
            return new GroupView(
                Enum.TryParse((string)node.Attribute("iconSize"), out size) && Enum.IsDefined(typeof(IconSize), size) ? size : Default.Size,
                Enum.TryParse((string)node.Attribute("iconSort"), out sort) && Enum.IsDefined(typeof(IconSort), sort) ? sort : Default.Sort,
                bool.TryParse((string)node.Attribute("autoArrange"), out automatic) ? automatic : Default.Automatic,
                bool.TryParse((string)node.Attribute("descending"), out descending) ? descending : Default.Descending);
        }

        internal void Write(XElement node)
        {
            // Enums are written by member name and bools as "true" or "false".
            node.SetAttributeValue("iconSize", Size);
            node.SetAttributeValue("iconSort", Sort);
            node.SetAttributeValue("autoArrange", Automatic);
            node.SetAttributeValue("descending", Descending);
        }

        // The arrangement the group is displaying.
        internal IEnumerable<ShortcutEntry> Arrange(IEnumerable<ShortcutEntry> items, Func<ShortcutEntry, string> path)
        {
            // Manual arrangement keeps the caller's order. Otherwise the sort is deferred, so date
            // and size sorting read the file system each time the result is enumerated.
            if (!Automatic)
                return items;
            StringComparer comparer = StringComparer.CurrentCultureIgnoreCase;
            // An entry that cannot be read sorts as -1.
            if (Sort == IconSort.Modified || Sort == IconSort.Size)
            {
                Func<ShortcutEntry, long> stamp = delegate(ShortcutEntry e)
                {
                    try
                    {
                        // Reference entries are measured at their Source, and other entries at the
                        // path the delegate supplies.
                        FileInfo info = new FileInfo(e.IsReference ? e.Source : path(e));
                        // Missing files also get -1, so ascending order lists them before every
                        // existing file.
                        return !info.Exists ? -1L : Sort == IconSort.Size ? info.Length : info.LastWriteTimeUtc.Ticks;
                    }
                    catch (IOException) { return -1L; }
                    catch (UnauthorizedAccessException) { return -1L; }
                };
                // Ties fall back to the name, in ascending order even when Descending is set.
                return Descending
                    ? items.OrderByDescending(stamp).ThenBy(delegate(ShortcutEntry e) { return e.Name; }, comparer)
                    : items.OrderBy(stamp).ThenBy(delegate(ShortcutEntry e) { return e.Name; }, comparer);
            }
            Func<ShortcutEntry, string> key = delegate(ShortcutEntry e)
            {
                // For Type the key is the extension with its dot, compared ignoring case. ".TXT"
                // groups with ".txt", and entries with no extension have an empty key, so they
                // come first when ascending.
                return Sort == IconSort.Type ? Path.GetExtension(e.IsReference ? e.Source : path(e)) : e.Name;
            };
            IEnumerable<ShortcutEntry> ordered = Descending
                ? items.OrderByDescending(key, comparer) : items.OrderBy(key, comparer);
            // Both branches yield an IOrderedEnumerable, so the cast holds.
            return ((IOrderedEnumerable<ShortcutEntry>)ordered).ThenBy(delegate(ShortcutEntry e) { return e.Name; }, comparer);
        }
    }
}
