/*
 * Runs a local HttpListener that answers /favicon.ico with a chosen content type and body and
 * answers every other path with 404, points an Internet shortcut at it, and checks WebsiteIcons
 * against it. A picture is fetched once, saved under the icons folder and reported once through
 * the callback; an HTML answer leaves no file and no callback. Each test gets its own temporary
 * folder and server, both removed in Dispose.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace MelmeNo.Tests {
    // Website tiles get the site's icon: fetched once in the background, cached in the icon folder,
    // then the panel is told to ask again.
    public class WebsiteIconsTests : IDisposable {
        private readonly string folder = Path.Combine(Path.GetTempPath(), "dalleRix-" + Guid.NewGuid().ToString("N"));
        private readonly HttpListener server = new HttpListener();
        private readonly string address;
        private int requests;

        public WebsiteIconsTests() {
            // Port 0 makes the system pick a free loopback port; the probe is stopped so that the
            // listener can take that port.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            address = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            Directory.CreateDirectory(folder);
            server.Prefixes.Add(address);
            server.Start();
        }

        private void Answer(string type, byte[] body) {
            ThreadPool.QueueUserWorkItem(_ => {
                while (server.IsListening) {
                    HttpListenerContext context;
                    try {
                        context = server.GetContext();
                    } catch (HttpListenerException) {
                        return;
                    } catch (ObjectDisposedException) {
                        return;
                    }
                    Interlocked.Increment(ref requests);
                    context.Response.ContentType = type;
                    // Only /favicon.ico gets 200; every other path, such as the page the shortcut
                    // names, gets 404 with the same body, and each request is counted first.
                    context.Response.StatusCode = context.Request.Url.AbsolutePath == "/favicon.ico" ? 200 : 404;
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                }
            });
        }

        private string Link() {
            string link = Path.Combine(folder, "site.url");
            File.WriteAllText(link, "[InternetShortcut]\r\nURL=" + address + "page\r\n");
            return link;
        }

        [Fact]
        public void AFetchedIconIsCachedAndReportedOnce() {
            byte[] png = { 0x89, 0x50, 0x4E, 0x47, 1, 2, 3 };
            Answer("image/png", png);
            string icons = Path.Combine(folder, "icons"), link = Link();
            int calls = 0;
            using (ManualResetEventSlim saved = new ManualResetEventSlim())
            using (WebsiteIcons websiteIcons = new WebsiteIcons(icons, () => { Interlocked.Increment(ref calls); saved.Set(); })) {
                Assert.Null(websiteIcons.Cached(link));
                // The fetch may already be done; either way it is not started twice.
                websiteIcons.Cached(link);
                Assert.True(saved.Wait(TimeSpan.FromSeconds(20)));
                string file = websiteIcons.Cached(link);
                Assert.Equal(png, File.ReadAllBytes(file));
                Assert.StartsWith(icons, file);
                // The pause gives a second fetch or a second callback time to show up before both
                // counts are checked.
                Thread.Sleep(300);
                Assert.Equal(1, calls);
                Assert.Equal(1, requests);
            }
        }

        [Fact]
        public void ASiteThatAnswersWithAPageGivesNoIconAndNoCallback() {
            Answer("text/html", new byte[] { 60, 104, 116, 109, 108, 62 });
            string icons = Path.Combine(folder, "icons"), link = Link();
            int calls = 0;
            using (WebsiteIcons websiteIcons = new WebsiteIcons(icons, () => Interlocked.Increment(ref calls))) {
                Assert.Null(websiteIcons.Cached(link));
                // Waits up to 20 seconds, 200 polls of 100 ms, for the first request, then half a
                // second more for the response to be handled before checking that nothing was
                // cached.
                for (int wait = 0; wait < 200 && requests == 0; wait++) Thread.Sleep(100);
                Thread.Sleep(500);
                Assert.Equal(1, requests);
                Assert.Null(websiteIcons.Cached(link));
                Assert.Equal(0, calls);
                // The icons folder may be missing or empty, but it must hold no file.
                Assert.False(Directory.Exists(icons) && Directory.GetFiles(icons).Length != 0);
            }
        }

        public void Dispose() {
            server.Close();
            // Deleting recursively removes the shortcut and any cached icons with the folder.
            Directory.Delete(folder, true);
        }
    }
}
