// MelmeNo upgrader, enabled only when the public RSA key resource is
// embedded together with the digest manifest.
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;

namespace MelmeNo {
    /// <summary>
    /// Verify judges a parsed release element; DownloadAsync fetches, verifies and stores the
    /// installer, returning its path or null.
    /// </summary>
    internal static class InstallerUpdates {
        private const string Origin = "https://updates.example/";
        private const string Resource = "InstallerUpdateKey.xml";

        /// <summary>
        /// True only when the running assembly carries the key resource; no network or file access
        /// happens.
        /// </summary>
        internal static bool Enabled {
            get { return typeof(Program).Assembly.GetManifestResourceInfo(Resource) != null; }
        }

        /// <summary>
        /// Returns false at the first failed check, before any signature work. Version needs all
        /// four parts (Revision is -1 for text like 2.1.0) and must exceed current.
        /// NumberStyles.None accepts plain digits only, so +5 or 1,024 fail. Size must be 1 to
        /// 134217728 bytes, and the digest exactly 64 hex characters.
        /// </summary>
        internal static bool Verify(XElement release, RSA key, Version current,
                out long size, out string digest) {
            string version = (string)release.Attribute("version");
            string sizeText = (string)release.Attribute("size");
            digest = (string)release.Attribute("sha256") ?? "";
            size = 0;
            Version newer;
            if (release.Name != "release" || !Version.TryParse(version, out newer) ||
                    newer.Revision < 0 || newer <= current ||
                    !long.TryParse(sizeText, NumberStyles.None,
                                   CultureInfo.InvariantCulture, out size) ||
                    size < 1 || size > 128L * 1024L * 1024L ||
                    digest.Length != 64 ||
                    !Array.TrueForAll(digest.ToCharArray(), Uri.IsHexDigit))
                return false;
            byte[] message = Encoding.UTF8.GetBytes(
                "MelmeNo\n" + version + "\n" + sizeText + "\n" + digest);
            // A missing signature decodes to an empty array and fails; malformed Base64 throws
            // FormatException, which DownloadAsync turns into null.
            return key.VerifyData(message,
                    Convert.FromBase64String((string)release.Attribute("signature") ?? ""),
                    HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        }

        /// <summary>
        /// path names the temporary file until it is moved, so finally deletes it on every early
        /// exit; null means no update.
        /// </summary>
        internal static async Task<string> DownloadAsync() {
            string path = null;
            try {
                // With redirects off, responses come only from Origin and a 3xx fails the status
                // check. One two-minute token bounds both requests and all body reads.
                using (HttpClientHandler handler = new HttpClientHandler {
                            AllowAutoRedirect = false, UseCookies = false,
                            SslProtocols = SslProtocols.Tls12 })
                using (HttpClient client = new HttpClient(handler) {
                            BaseAddress = new Uri(Origin), MaxResponseContentBufferSize = 16384 })
                using (CancellationTokenSource timeout = new CancellationTokenSource(TimeSpan.FromMinutes(2)))
                using (Stream keyResource = typeof(Program).Assembly.GetManifestResourceStream(Resource))
                using (RSA rsa = RSA.Create()) {
                    if (keyResource == null) return null;
                    // Public key used only for detached signatures.
                    using (StreamReader reader = new StreamReader(keyResource))
                        rsa.FromXmlString(reader.ReadToEnd());
                    XElement release;
                    using (HttpResponseMessage http = await client.GetAsync(
                                   "update.xml", timeout.Token).ConfigureAwait(false)) {
                        http.EnsureSuccessStatusCode();
                        // DTDs are rejected, no external resolver is used, and documents over
                        // 16384 characters throw XmlException.
                        using (Stream body = await http.Content.ReadAsStreamAsync().ConfigureAwait(false))
                        using (XmlReader reader = XmlReader.Create(body,
                                   new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit,
                                                           XmlResolver = null, MaxCharactersInDocument = 16384 }))
                            release = XElement.Load(reader);
                    }
                    long size;
                    string expected;
                    // The offer must be newer than the running assembly's version; size and
                    // expected come from the signed attributes.
                    if (!Verify(release, rsa, typeof(Program).Assembly.GetName().Version,
                                    out size, out expected)) return null;
                    string dir = Path.Combine(Environment.GetFolderPath(
                            Environment.SpecialFolder.LocalApplicationData),
                            "MelmeNo", "Updates");
                    Directory.CreateDirectory(dir);
                    // A random name with CreateNew makes an existing file raise IOException
                    // instead of being overwritten.
                    path = Path.Combine(dir, Guid.NewGuid().ToString("N") + ".tmp");
                    using (HttpResponseMessage http = await client.GetAsync("MelmeNo.exe",
                                   HttpCompletionOption.ResponseHeadersRead, timeout.Token).ConfigureAwait(false)) {
                        using (FileStream file = new FileStream(path, FileMode.CreateNew,
                                       FileAccess.ReadWrite, FileShare.None))
                        using (SHA256 sha = SHA256.Create()) {
                            // Checked after the file exists, so a failed status leaves an empty
                            // file for finally to delete.
                            http.EnsureSuccessStatusCode();
                            using (Stream body = await http.Content.ReadAsStreamAsync().ConfigureAwait(false)) {
                                byte[] buffer = new byte[65536]; int n;
                                while ((n = await body.ReadAsync(buffer, 0, buffer.Length, timeout.Token).ConfigureAwait(false)) > 0) {
                                    // Stops once the bytes would pass the signed size, so an
                                    // oversized body is never fully written.
                                    if (file.Length + n > size) return null;
                                    file.Write(buffer, 0, n);
                                }
                            }
                            // Rewinds so the hash reads the whole file; ReadWrite access allows
                            // this read-back.
                            file.Position = 0;
                            // Short files fail too. BitConverter's dashes are removed and case is
                            // ignored in the comparison.
                            if (file.Length != size ||
                                    !string.Equals(BitConverter.ToString(sha.ComputeHash(file)).Replace("-", ""),
                                                   expected, StringComparison.OrdinalIgnoreCase)) return null;
                        }
                    }
                    string final = Path.Combine(dir, "MelmeNo.exe");
                    // An earlier download is replaced in place without backup; otherwise the file
                    // is renamed. Clearing path afterwards keeps finally away from it.
                    if (File.Exists(final)) File.Replace(path, final, null); else File.Move(path, final);
                    path = null;
                    return final;
                }
            } catch (Exception e) when (e is HttpRequestException || e is OperationCanceledException ||
                                        e is IOException || e is UnauthorizedAccessException ||
                                        e is XmlException || e is FormatException ||
                                        e is CryptographicException || e is WebException) {
                // These failures mean no update; any other exception type reaches the caller.
                return null;
            } finally {
                if (path != null) {
                    // Best-effort cleanup; its failures are swallowed so they never replace the
                    // result.
                    try {
                        File.Delete(path);
                    } catch (IOException) {
                    } catch (UnauthorizedAccessException) {
                    }
                }
            }
        }
    }
}
