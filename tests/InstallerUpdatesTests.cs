/*
 * Builds release elements signed with a freshly made RSA key and runs InstallerUpdates.Verify on
 * them. A newer, well-formed and correctly signed offer passes and hands back its size and digest,
 * while an offer that fails any single check is refused. A last test expects the updater to report
 * itself disabled and its download to give null.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using Xunit;

namespace MelmeNo.Tests {
    // An update offer is taken only when its signed attributes check out against the public key.
    public class InstallerUpdatesTests {
        private static readonly Version Current = new Version(1, 2, 0, 0);
        /// <summary>
        /// Sixty-four hex characters, the length of a SHA-256 digest written in hex.
        /// </summary>
        private static readonly string Digest = new string('a', 64);

        /// <summary>
        /// Signs the UTF-8 text of the product name, version, size and digest joined by newlines,
        /// using SHA-256 and PKCS#1 v1.5 padding, so any attribute changed afterwards no longer
        /// matches the signature.
        /// </summary>
        private static XElement Offer(RSA key, string version, string size, string digest) {
            byte[] signature = key.SignData(Encoding.UTF8.GetBytes("MelmeNo\n" + version + "\n" + size + "\n" + digest),
                HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            return new XElement("release", new XAttribute("version", version), new XAttribute("size", size),
                new XAttribute("sha256", digest), new XAttribute("signature", Convert.ToBase64String(signature)));
        }

        [Fact]
        public void ASignedNewerReleaseIsAcceptedWithItsSizeAndDigest() {
            using (RSA key = RSA.Create()) {
                // Each test makes its own key, so the key that Verify is given matches only the
                // signatures made in that test.
                key.KeySize = 2048;
                long size;
                string digest;
                Assert.True(InstallerUpdates.Verify(Offer(key, "1.3.0.0", "4096", Digest), key, Current, out size, out digest));
                Assert.Equal(4096, size);
                Assert.Equal(Digest, digest);
            }
        }

        [Fact]
        public void ReleasesThatFailAnyCheckAreRefused() {
            using (RSA key = RSA.Create())
            using (RSA other = RSA.Create()) {
                key.KeySize = 2048;
                other.KeySize = 2048;
                long size;
                string digest;
                XElement tampered = Offer(key, "1.3.0.0", "4096", Digest);
                // Changing the size after signing leaves a well-formed offer whose signature no
                // longer covers its attributes.
                tampered.SetAttributeValue("size", "4097");
                XElement[] refused = {
                    Offer(key, "1.2.0.0", "4096", Digest),                     // not newer
                    Offer(key, "1.3.0", "4096", Digest),                       // three parts only
                    Offer(key, "1.3.0.0", "+4096", Digest),                    // signed digits only
                    Offer(key, "1.3.0.0", "134217729", Digest),                // over 128 MiB
                    Offer(key, "1.3.0.0", "4096", new string('g', 64)),        // not hex
                    Offer(other, "1.3.0.0", "4096", Digest),                   // another key's signature
                    tampered
                };
                foreach (XElement release in refused)
                    Assert.False(InstallerUpdates.Verify(release, key, Current, out size, out digest), release.ToString());
            }
        }

        [Fact]
        public async System.Threading.Tasks.Task WithoutTheKeyResourceTheUpdaterStaysOff() {
            Assert.False(InstallerUpdates.Enabled);
            Assert.Null(await InstallerUpdates.DownloadAsync());
        }
    }
}
