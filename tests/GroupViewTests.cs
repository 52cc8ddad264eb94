/*
 * Checks that a GroupView written onto a category node in XML reads back with the same size, sort,
 * automatic and descending settings, and that an unreadable attribute falls back to its default
 * without disturbing the others. It also checks Arrange: when automatic is off it leaves the items
 * in their given order, and when automatic is on it sorts them by type.
 */
using System;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace MelmeNo.Tests {
    // Each group's layout is saved on its category node in library.xml and read back on start.
    public class GroupViewTests {
        [Fact]
        public void WrittenViewReadsBackAndEachBadAttributeFallsBackAlone() {
            XElement node = new XElement("category", "文档");
            new GroupView(IconSize.Large, IconSort.Modified, false, true).Write(node);
            GroupView read = GroupView.Read(node);
            Assert.Equal(new object[] { IconSize.Large, IconSort.Modified, false, true },
                new object[] { read.Size, read.Sort, read.Automatic, read.Descending });

            // A number that names no member, and a word that is no bool, give the default; the rest stay.
            node.SetAttributeValue("iconSize", "7");
            node.SetAttributeValue("autoArrange", "yes");
            read = GroupView.Read(node);
            Assert.Equal(new object[] { GroupView.Default.Size, IconSort.Modified, GroupView.Default.Automatic, true },
                new object[] { read.Size, read.Sort, read.Automatic, read.Descending });
        }

        [Fact]
        public void ArrangeKeepsManualOrderAndSortsByTypeIgnoringCaseWithNameTies() {
            ShortcutEntry[] items = { Entry("b", "b.TXT"), Entry("c", "c"), Entry("a", "a.txt"), Entry("d", "d.bmp") };
            Func<ShortcutEntry, string> path = entry => entry.FileName;
            // With the third argument false, automatic arranging is off, so Arrange must return
            // the items exactly as given.
            Assert.Equal(items, new GroupView(IconSize.Medium, IconSort.Type, false, false).Arrange(items, path));
            // Sorting by type puts c first because it has no extension, then d.bmp; b.TXT and
            // a.txt tie because case is ignored, so the name decides and a comes before b.
            Assert.Equal(new[] { "c", "d", "a", "b" },
                new GroupView(IconSize.Medium, IconSort.Type, true, false).Arrange(items, path).Select(entry => entry.Name));
        }

        private static ShortcutEntry Entry(string name, string file) {
            return new ShortcutEntry(Guid.NewGuid(), name, file, ".lnk", "文档", file);
        }
    }
}
