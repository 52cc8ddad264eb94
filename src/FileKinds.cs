/*
 * Decides which library group a path belongs to. Folders go to the project group, picture formats
 * (those PictureThumbnail supports plus extra artwork formats) go to the image group, and
 * everything else goes to documents. Shortcuts are judged by their target. Applications and
 * installers get null, and .url files get a separate web-link label that is not one of the three
 * Groups.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

namespace MelmeNo {
    internal static class FileKinds {
        internal const string Images = "图片素材";
        internal const string Documents = "资料文件";
        internal const string Projects = "项目归档";
        /// <summary>
        /// Order here is the order the three groups are listed in. Of can also return null or the
        /// web-link label, and neither is in this array.
        /// </summary>
        internal static readonly string[] Groups = { Documents, Images, Projects };
        private static readonly HashSet<string> artwork = new HashSet<string>(StringComparer.OrdinalIgnoreCase) {
            ".svg", ".svgz", ".ico", ".cur", ".jfif", ".psd", ".psb", ".eps", ".ai", ".jxl",
            ".jp2", ".dds", ".tga", ".raw", ".crw", ".orf", ".rw2", ".raf", ".pef", ".srw"
        };
        private static readonly HashSet<string> applications = new HashSet<string>(StringComparer.OrdinalIgnoreCase) {
            ".exe", ".com", ".msc", ".appref-ms", ".lnk", ".bat", ".cmd", ".scr", ".cpl", ".msi", ".msp",
            ".msix", ".msixbundle", ".appx", ".appxbundle", ".appinstaller"
        };

        internal static bool IsApplication(string extension) {
            return applications.Contains(extension);
        }

        internal static string Of(string path, bool folder) {
            if (folder) return Projects;
            // Lower-casing is needed for the == comparisons below; the sets ignore case anyway. A
            // name without an extension yields an empty string and falls through to Documents.
            string extension = Path.GetExtension(path).ToLowerInvariant();
            // A shortcut is classified by what it points at. For example, a .lnk whose target is
            // a.png gives ".png" and so Images, and one pointing at a folder gives Projects. A
            // target that cannot be read, or any error while reading the link, gives null.
            if (extension == ".lnk") {
                try {
                    string target; string arguments;
                    ShellTransfer.ReadLink(path, out target, out arguments, false);
                    if (string.IsNullOrEmpty(target)) return null;
                    if (Directory.Exists(target)) return Projects;
                    extension = Path.GetExtension(target).ToLowerInvariant();
                } catch (COMException) {
                    return null;
                } catch (IOException) {
                    return null;
                } catch (UnauthorizedAccessException) {
                    return null;
                }
            }
            // Also catches shortcuts to programs, and a shortcut to another .lnk, because the
            // resolved target extension is the one tested here.
            if (IsApplication(extension)) return null;
            if (extension == ".url") return "网址";
            return PictureThumbnail.Supports(extension) || artwork.Contains(extension) ? Images : Documents;
        }
    }
}
