/*
 * Builds what the preview shows for one path. Shortcuts are followed to their target when it
 * exists, folders get a fixed note, and files get a type, size and date line. Listed text types
 * yield at most 8192 characters, and picture types are decoded at a bounded size with JPEG
 * orientation applied. Files that are not launchers or links can then fall back to
 * PictureThumbnail.Read. Anything left without an image gets a message pointing to the open
 * action.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Media.Imaging;

namespace MelmeNo
{
    /// <summary>
    /// 单项资源的可安全展示内容。文本只保留一小段节选，图片采用有限尺寸解码，
    /// 其余类型落到图标加信息的摘要，保证预览不会拖慢主界面或触发外部程序。
    /// </summary>
    internal sealed class PreviewContent
    {
        /// <summary>
        /// Matched case-insensitively against FileInfo.Extension, which keeps the leading dot.
        /// </summary>
        private static readonly HashSet<string> textTypes = new HashSet<string>(
            StringComparer.OrdinalIgnoreCase)
        {
            ".txt", ".md", ".csv", ".log", ".json", ".ini", ".yaml", ".yml",
            ".xml", ".cs", ".js", ".css", ".py"
        };

        /// <summary>
        /// Detail is the summary line and Message the fallback note; Text and Image stay null
        /// unless a text or picture preview was produced.
        /// </summary>
        internal string Detail;
        internal string Message;
        internal string Text;
        internal BitmapSource Image;

        internal static PreviewContent Load(string path)
        {
            string second;
            string kind;
            // The first out value is used as the new path only when it names an existing file or
            // folder; otherwise the shortcut file itself is summarised.
            if (Path.GetExtension(path).Equals(".lnk", StringComparison.OrdinalIgnoreCase))
            {
                ShellTransfer.ReadLink(path, out second, out kind, false);
                if (File.Exists(second) || Directory.Exists(second))
                {
                    path = second;
                }
            }

            PreviewContent result = new PreviewContent();
            result.Message = "";

            if (Directory.Exists(path))
            {
                result.Detail = "文件夹";
                result.Message = "点「打开」浏览文件夹。";
                return result;
            }

            FileInfo info = new FileInfo(path);
            string extension = info.Extension;
            // Sizes below 1 MiB round up to whole KB, so 1500 bytes gives 2 KB and an empty file 0
            // KB; 3,000,000 bytes gives 2.86, shown as 2.9 MB.
            result.Detail = extension.TrimStart('.').ToUpperInvariant()
                + "　" + (info.Length < 1048576L
                    ? Math.Ceiling(info.Length / 1024d) + " KB"
                    : (info.Length / 1048576d).ToString("0.#") + " MB")
                + "　" + info.LastWriteTime.ToString("yyyy-MM-dd");

            if (textTypes.Contains(extension))
            {
                // Sharing read, write and delete means the open does not ask for exclusive access.
                // The reader starts as UTF-8 but follows a byte order mark.
                using (FileStream stream = new FileStream(path, FileMode.Open,
                    FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                using (StreamReader reader = new StreamReader(stream,
                    System.Text.Encoding.UTF8, true))
                {
                    // One spare slot detects truncation: a 10000-character file reads 8193, keeps
                    // 8192 and is tagged as an excerpt, while exactly 8192 characters reads 8192
                    // and is not tagged.
                    char[] buffer = new char[8193];
                    int read = reader.ReadBlock(buffer, 0, buffer.Length);
                    result.Text = new string(buffer, 0, Math.Min(read, 8192));
                    if (read == buffer.Length)
                    {
                        result.Detail += "　节选";
                    }
                }
                return result;
            }

            // These decode failures are swallowed so the thumbnail fallback below still gets a
            // try.
            if (PictureThumbnail.Supports(extension))
            {
                try
                {
                    result.Image = DecodePicture(path);
                }
                catch (NotSupportedException)
                {
                }
                catch (IOException)
                {
                }
                catch (FileFormatException)
                {
                }
                catch (System.Runtime.InteropServices.COMException)
                {
                }
            }

            // Executables, shortcuts, links and installers never get a thumbnail request and end
            // with the plain summary.
            if (result.Image == null
                && !new[] { ".exe", ".com", ".lnk", ".url", ".msi", ".appref-ms" }.Contains(
                    extension, StringComparer.OrdinalIgnoreCase))
            {
                result.Image = PictureThumbnail.Read(path, 1536);
            }

            if (result.Image == null)
            {
                result.Message = "此项目没有内容预览，可点「打开」查看。";
            }

            return result;
        }

        /// <summary>
        /// Reads the first frame with delayed creation only to learn its size and metadata, then
        /// decodes the same stream into a BitmapImage. The longer side is capped at 1800 pixels
        /// with the other side following the aspect ratio, so a 4000×3000 photo decodes at
        /// 1800×1350. OnLoad caching and Freeze let the result outlive the stream and be used
        /// across threads.
        /// </summary>
        private static BitmapSource DecodePicture(string path)
        {
            using (FileStream stream = new FileStream(path, FileMode.Open,
                FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            {
                BitmapFrame frame = BitmapDecoder.Create(stream,
                    BitmapCreateOptions.DelayCreation, BitmapCacheOption.None).Frames[0];
                BitmapImage image = new BitmapImage();
                image.BeginInit();
                image.CacheOption = BitmapCacheOption.OnLoad;
                if (frame.PixelWidth >= frame.PixelHeight)
                {
                    image.DecodePixelWidth = Math.Min(1800, frame.PixelWidth);
                }
                else
                {
                    image.DecodePixelHeight = Math.Min(1800, frame.PixelHeight);
                }
                BitmapMetadata meta = frame.Metadata as BitmapMetadata;
                // Tag 274 in the APP1 IFD is the EXIF orientation. Values 3, 6 and 8 map to the
                // rotations below, and any other value leaves the image as stored.
                if (meta != null
                    && (path.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase)
                        || path.EndsWith(".jpeg", StringComparison.OrdinalIgnoreCase))
                    && meta.GetQuery("/app1/ifd/{ushort=274}") is ushort)
                {
                    switch ((ushort)meta.GetQuery("/app1/ifd/{ushort=274}"))
                    {
                        case 3: image.Rotation = Rotation.Rotate180; break;
                        case 6: image.Rotation = Rotation.Rotate90; break;
                        case 8: image.Rotation = Rotation.Rotate270; break;
                    }
                }
                // Rewound because reading the frame may have moved the position. With OnLoad,
                // EndInit finishes decoding before the using block disposes the stream.
                stream.Position = 0;
                image.StreamSource = stream;
                image.EndInit();
                image.Freeze();
                return image;
            }
        }
    }
}
