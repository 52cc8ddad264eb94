/*
 * Icons for website tiles: the icon of the site that a .url file's URL= line names. Each comes
 * from memory, else from its cache file in the library's icon folder, else the tile gets a plain
 * globe while the site's /favicon.ico is fetched in the background; once that is saved, the
 * callback lets the panel ask again. Every site is fetched at most once per run, so a site that
 * fails keeps the globe and never calls back.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace MelmeNo {
    internal sealed class WebsiteIcons : IDisposable {
        private readonly string directory;
        private readonly Action saved;
        private readonly HttpClient http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        private readonly CancellationTokenSource lifetime = new CancellationTokenSource();
        private readonly ConcurrentDictionary<string, bool> fetched = new ConcurrentDictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Frozen images by cache file ("" holds the globe); null for a file that could not be
        /// decoded. Typed by ImageSource's base in WindowsBase, so that the fetching part also loads
        /// where only WindowsBase is at hand (the tests under Mono).
        /// </summary>
        private readonly ConcurrentDictionary<string, Freezable> memory = new ConcurrentDictionary<string, Freezable>(StringComparer.OrdinalIgnoreCase);

        internal WebsiteIcons(string iconDirectory, Action saved) {
            directory = iconDirectory;
            this.saved = saved;
        }

        /// <summary>
        /// The site's icon for the .url file at path, at once and from any thread; never throws.
        /// </summary>
        internal ImageSource Get(string path) {
            string file = Cached(path);
            if (file != null && memory.GetOrAdd(file, Decode) is ImageSource icon) return icon;
            return (ImageSource)memory.GetOrAdd("", _ => {
                GeometryGroup globe = new GeometryGroup();
                globe.Children.Add(new EllipseGeometry(new Point(12, 12), 10, 10));
                globe.Children.Add(new EllipseGeometry(new Point(12, 12), 4.5, 10));
                globe.Children.Add(new LineGeometry(new Point(2, 12), new Point(22, 12)));
                DrawingImage image = new DrawingImage(new GeometryDrawing(null, new Pen(Brushes.Gray, 1.5), globe));
                image.Freeze();
                return image;
            });
        }

        /// <summary>
        /// The cache file of the site that the .url file at path names, or null while there is none
        /// (or the file names no web site). The first call for a site without one starts its fetch.
        /// </summary>
        internal string Cached(string path) {
            Uri site;
            try {
                string line = File.ReadLines(path).FirstOrDefault(text => text.StartsWith("URL=", StringComparison.OrdinalIgnoreCase));
                if (line == null || !Uri.TryCreate(line.Substring(4).Trim(), UriKind.Absolute, out site) ||
                    (site.Scheme != Uri.UriSchemeHttp && site.Scheme != Uri.UriSchemeHttps)) return null;
            } catch (IOException) {
                return null;
            } catch (UnauthorizedAccessException) {
                return null;
            }
            // "site-" keeps these apart from ShellTransfer.PrepareIcon's "link-" files.
            string file = Path.Combine(directory, "site-" + site.Host + (site.IsDefaultPort ? "" : "-" + site.Port) + ".icon");
            if (File.Exists(file)) return file;
            if (!lifetime.IsCancellationRequested && fetched.TryAdd(file, true)) Task.Run(() => Fetch(site, file));
            return null;
        }

        private async Task Fetch(Uri site, string file) {
            try {
                byte[] icon;
                using (HttpResponseMessage response = await http.GetAsync(new Uri(site, "/favicon.ico"), lifetime.Token).ConfigureAwait(false)) {
                    string type = response.Content.Headers.ContentType?.MediaType ?? "";
                    // Sites that answer every address with a page, and SVG icons, which WPF cannot show, fail here.
                    if (!response.IsSuccessStatusCode || !type.StartsWith("image/", StringComparison.OrdinalIgnoreCase) ||
                        type.Equals("image/svg+xml", StringComparison.OrdinalIgnoreCase)) return;
                    icon = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                }
                if (icon.Length == 0 || lifetime.IsCancellationRequested) return;
                Directory.CreateDirectory(directory);
                // Written aside first, so that Get never reads a half-written file.
                File.WriteAllBytes(file + ".part", icon);
                File.Move(file + ".part", file);
                if (!lifetime.IsCancellationRequested) saved();
            } catch (Exception) {
                // A failed fetch leaves the globe for this run and calls nothing.
            }
        }

        private static Freezable Decode(string file) {
            try {
                using (MemoryStream stream = new MemoryStream(File.ReadAllBytes(file))) {
                    // A loop, not a lambda: a BitmapFrame delegate field would keep Cached from loading under Mono.
                    BitmapFrame frame = null;
                    foreach (BitmapFrame candidate in BitmapDecoder.Create(stream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad).Frames)
                        if (frame == null || candidate.PixelWidth > frame.PixelWidth) frame = candidate;
                    frame.Freeze();
                    return frame;
                }
            } catch (Exception) {
                return null;
            }
        }

        public void Dispose() {
            lifetime.Cancel();
            http.Dispose();
        }
    }
}
