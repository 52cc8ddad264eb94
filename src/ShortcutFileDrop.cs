/*
 * Reads a drop's file paths once, picks the drag effect from the page's kind rules and the effects
 * the source allows, and on drop hands every path to the import callback.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;

namespace MelmeNo {
sealed class ShortcutFileDrop {
    private readonly string[] paths;
    private readonly bool canCopy;
    private readonly Lazy<string[]> kinds;

    internal ShortcutFileDrop(DragEventArgs args) {
        // Data that is not a file list becomes an empty array, so canCopy is false and every
        // effect is None.
        paths = args.Data.GetData(DataFormats.FileDrop) as string[] ?? new string[0];
        canCopy = paths.Any(ShortcutLibrary.Supports);
        // Kinds are worked out only when the "文件" page check first needs them.
        kinds = new Lazy<string[]>(() => paths.Select(p => FileKinds.Of(p, Directory.Exists(p))).Distinct().ToArray());
    }

    internal DragDropEffects Effect(DragEventArgs args, string page, string fileKind) {
        // One bad path rejects the whole drop; with fileKind "a", kinds {"a", "b"} give None.
        if (page == "文件" && kinds.Value.Any(k => k == null || k == "网址" || fileKind != null && k != fileKind)) {
            return DragDropEffects.None;
        }
        // Link wins when the source allows both Link and Copy.
        if (canCopy && (args.AllowedEffects & DragDropEffects.Link) != 0) {
            return DragDropEffects.Link;
        }
        if ((args.AllowedEffects & DragDropEffects.Copy) == 0 || !canCopy) {
            return DragDropEffects.None;
        }
        return DragDropEffects.Copy;
    }

    internal void Accept(DragEventArgs args, string category, string page, string fileKind,
        Action<System.Collections.Generic.IEnumerable<string>, string> import) {
        DragDropEffects effect = Effect(args, page, fileKind);
        // Cleared first, so if import throws, the source sees None.
        args.Effects = DragDropEffects.None;
        if (effect == DragDropEffects.None) {
            return;
        }
        import(paths, category);
        args.Effects = effect;
    }
}
}
