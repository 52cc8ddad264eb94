/*
 * Produces and caches a 160-pixel shell thumbnail for one picture file. Supports tells whether an
 * extension is in the picture set, and FileKinds uses it to file entries as images. Get picks the
 * link target when one was given, else the stored path. It reuses the cached bitmap while the full
 * path, UTC write time and size are unchanged; otherwise it calls Read. Read asks the Windows
 * shell for an HBITMAP through IShellItemImageFactory and copies it into a frozen WPF
 * BitmapSource. Expected failures come back as null rather than as exceptions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Imaging;

namespace MelmeNo {
    internal sealed class PictureThumbnail {
        /// <summary>
        /// Case-insensitive, so ".JPG" and ".jpg" both match. Callers must pass the extension with
        /// its leading dot, as Path.GetExtension returns it.
        /// </summary>
        private static readonly HashSet<string> extensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase) {
            ".jpg", ".jpeg", ".jpe", ".jfif", ".png", ".bmp", ".gif", ".tif", ".tiff",
            ".webp", ".heic", ".heif", ".avif", ".dng", ".cr2", ".cr3", ".nef", ".arw"
        };

        /// <summary>
        /// When non-null, this path wins over the storedPath argument to Get, so a shortcut shows
        /// the picture it points at.
        /// </summary>
        private readonly string linkTarget;
        /// <summary>
        /// Cache key: cachedPath, modified and length together decide whether image can be returned
        /// again. All four are read and written only under the lock in Get.
        /// </summary>
        private string cachedPath;
        private DateTime modified;
        private long length;
        private BitmapSource image;

        /// <summary>
        /// Declared with the shell's IID so SHCreateItemFromParsingName can return it directly.
        /// PreserveSig keeps the HRESULT as a return value instead of turning failures into
        /// exceptions.
        /// </summary>
        [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("BCC18B79-BA16-442F-80C4-8A59C30C463B")]
        private interface IShellItemImageFactory {
            [PreserveSig]
            int GetImage(NativeSize size, uint flags, out IntPtr bitmap);
        }

        /// <summary>
        /// Sequential layout matches the native two-int SIZE passed by value to GetImage.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct NativeSize {
            public int Width;
            public int Height;
        }

        [DllImport("shell32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
        private static extern int SHCreateItemFromParsingName(string path, IntPtr context, ref Guid iid, [MarshalAs(UnmanagedType.Interface)] out IShellItemImageFactory factory);

        [DllImport("gdi32.dll")]
        private static extern bool DeleteObject(IntPtr handle);

        internal PictureThumbnail(string linkTarget) {
            this.linkTarget = linkTarget;
        }

        internal static bool Supports(string extension) {
            return extensions.Contains(extension);
        }

        /// <summary>
        /// Returns null when the file is missing, unreadable or not renderable. For example,
        /// editing a file changes its write time or length, so the cache check fails and Read runs
        /// again.
        /// </summary>
        internal BitmapSource Get(string storedPath) {
            try {
                // Locking on the instance serializes concurrent callers so the four cache fields
                // change together.
                lock (this) {
                    FileInfo file = new FileInfo(linkTarget ?? storedPath);
                    if (!file.Exists) return null;
                    DateTime changed = file.LastWriteTimeUtc;
                    long size = file.Length;
                    // A cached null image never passes this check, so a file whose thumbnail
                    // failed is retried on every call.
                    if (image != null && cachedPath == file.FullName && modified == changed && length == size) return image;
                    // Fields are assigned only after Read returns, so an exception from Read
                    // leaves the previous cache untouched.
                    image = Read(file.FullName, 160);
                    cachedPath = file.FullName;
                    modified = changed;
                    length = size;
                    return image;
                }
            } catch (IOException) {
                return null;
            } catch (UnauthorizedAccessException) {
                return null;
            } catch (COMException) {
                return null;
            } catch (ArgumentException) {
                return null;
            } catch (NotSupportedException) {
                return null;
            }
        }

        /// <summary>
        /// Asks for a square box of the given size. Returns null when the shell cannot parse the
        /// path or make an image; a negative HRESULT means failure.
        /// </summary>
        internal static BitmapSource Read(string path, int pixels) {
            Guid id = typeof(IShellItemImageFactory).GUID;
            IShellItemImageFactory factory;
            if (SHCreateItemFromParsingName(path, IntPtr.Zero, ref id, out factory) < 0) return null;
            IntPtr bitmap = IntPtr.Zero;
            try {
                NativeSize size = new NativeSize { Width = pixels, Height = pixels };
                if (factory.GetImage(size, 0x8, out bitmap) < 0 || bitmap == IntPtr.Zero) return null;
                // The pixels are copied into a managed bitmap, which is why the GDI handle can be
                // deleted in finally. Int32Rect.Empty takes the whole bitmap.
                BitmapSource source = Imaging.CreateBitmapSourceFromHBitmap(bitmap, IntPtr.Zero, Int32Rect.Empty,
                    BitmapSizeOptions.FromEmptyOptions());
                // Freezing makes the bitmap read-only so it can be used from threads other than
                // the one that created it.
                source.Freeze();
                return source;
            } finally {
                if (bitmap != IntPtr.Zero) DeleteObject(bitmap);
                Marshal.ReleaseComObject(factory);
            }
        }
    }
}
