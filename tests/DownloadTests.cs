/*
 * End-to-end download tests that serve pages and images from a TestSite, drive a TestPhone through
 * its text commands, and then check the picture albums, the site's request log and the transfer
 * queues. Each test builds its own pages with site.Page and site.Add, starts the scan through the
 * Download helper, and polls with TestPhone.WaitFor, since transfers finish in the background.
 * Done is the common end condition: every counter, the queue's view model, the transfer service
 * and the shared/transfers folder must all be empty. Scan skips the UI and runs the parser
 * directly on a fresh instance with both start-address checks chosen by the caller.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Controls;
using ImageDownloaderSettings;
using Microsoft.Phone.BackgroundTransfer;
using StandIn;
using Xunit;

namespace ImageDownloader.Tests
{
    public sealed class DownloadTests : IDisposable
    {
        /// <summary>
        /// The agent string that every request must carry once user-agent item 5 is picked in
        /// SettingsPickersChooseUserAgentTypesAndFollowLinks.
        /// </summary>
        private const string Chrome = "Mozilla/5.0 (Windows; U; Windows NT 6.1; en-US) AppleWebKit/533.4 (KHTML, like Gecko) Chrome/5.0.375.99 Safari/533.4";
        /// <summary>
        /// xUnit builds a new class instance for each test, so every test gets its own site, which
        /// Dispose releases.
        /// </summary>
        private readonly TestSite site = new TestSite();

        [Fact]
        public void DownloadSavesTheImagesThatPassAsJpeg()
        {
            AddGallery();
            using (var phone = new TestPhone())
            {
                Download(phone, "a/index.html");
                // The album count alone could be reached before the queue is emptied, so the wait
                // also requires Done.
                TestPhone.WaitFor(() => Album("Saved Pictures").Length == 3 && Done(phone));
                // The PNG and GIF are saved under .jpg names; the loop below reads each saved file
                // back and checks that it is really a JPEG of its source's size.
                Assert.Equal(new[] { "big.jpg", "deep.jpg", "linked.jpg" }, Album("Saved Pictures"));
                Assert.Empty(Album("Camera Roll"));
                foreach (var (name, size) in new[] { ("big.jpg", 400), ("deep.jpg", 300), ("linked.jpg", 320) })
                {
                    byte[] file = File.ReadAllBytes(Path.Combine(TestPhone.Pictures, "Saved Pictures", name));
                    ImageHeader.ImageInfo info = ImageHeader.GetDimensionsAndFormat(new BinaryReader(new MemoryStream(file)));
                    Assert.Equal((HTMLParser.ImageType.Jpeg, size, size), (info.Type, info.Width, info.Height));
                }
                // small.jpg is 400 by 400 on the server yet is never requested, so it is dropped
                // on its width attribute of 50 alone; tiny.bmp has no size attributes, so it is
                // fetched and only then left out of the album.
                Assert.DoesNotContain("/a/small.jpg", site.Fetched);
                Assert.Contains("/a/tiny.bmp", site.Fetched);
            }
        }

        [Fact]
        public void PageOnlyIntoCameraRollSkipsTheLinkedPage()
        {
            AddGallery();
            using (var phone = new TestPhone())
            {
                // Depth item 0 keeps the crawl on the start page and CameraRoll sends saves to the
                // Camera Roll album; linked.png still comes in because the start page links it
                // directly.
                phone.Run("tap Settings", "tap buttonDepth", "pick 0", "check CameraRoll", "back");
                Download(phone, "a/index.html");
                TestPhone.WaitFor(() => Album("Camera Roll").Length == 2 && Done(phone));
                Assert.Equal(new[] { "big.jpg", "linked.jpg" }, Album("Camera Roll"));
                Assert.Empty(Album("Saved Pictures"));
                Assert.DoesNotContain("/a/page2.html", site.Fetched);
                // Since page2.html is never fetched, deep.gif is never even discovered.
                Assert.DoesNotContain("/a/deep.gif", site.Fetched);
            }
        }

        [Fact]
        public void StopEndsTheScanAndClearsTheTransfers()
        {
            string images = string.Empty;
            for (int i = 0; i < 5; i++)
            {
                // The long last argument delays each image's answer, so the transfers are still
                // open when Stop is tapped.
                site.Add("/s/" + i + ".jpg", "image/jpeg", TestImages.Jpeg(400, 400), 200, 20000);
                images += "<a href=\"" + i + ".jpg\">" + i + "</a>";
            }
            site.Page("/s/index.html", images + "<a href=\"slow.html\">next</a>");
            // slow.html answers late and holds the only reference to late.jpg, so a stop while it
            // is in flight must keep late.jpg out of the image list.
            site.Page("/s/slow.html", "<img src=\"late.jpg\">", 1500);
            using (var phone = new TestPhone())
            {
                phone.Run("tap Settings", "uncheck Confirm", "back");
                Download(phone, "s/index.html", false);
                // With five images found, three are in the transfer service and the other two show
                // as pending, as the next line asserts.
                TestPhone.WaitFor(() => BackgroundTransferService.Requests.Count() == 3 && site.Fetched.Contains("/s/slow.html"));
                Assert.Equal("2", Text(phone, "PendingDownloadsCount"));
                // Stop asks for confirmation, answered here with ok.
                phone.Run("tap Stop", "ok");
                TestPhone.WaitFor(() => !HTMLParser.Instance.IsScanning);
                Assert.True(Done(phone));
                Assert.DoesNotContain(HTMLParser.Instance.Images, url => url.EndsWith("late.jpg"));
                Assert.Empty(Album("Saved Pictures"));

                // After a stop, the next scan still offers its list for confirmation.
                phone.Run("tap Settings", "check Confirm", "back", "tap Download", "ok");
                TestPhone.WaitFor(() => Screen.Message != null && Screen.Message.Text.Contains("late.jpg"));
                phone.Run("cancel");

                // Stop cuts off a page that never answers, and the stopped scan offers no list.
                site.Page("/s/slow.html", "<img src=\"late.jpg\">", -1);
                TestPhone.WaitFor(() => phone.Named<Button>("Download").IsEnabled);
                phone.Run("tap Download", "ok");
                // One fetch of slow.html per scan so far; the third shows that the new scan is
                // blocked on it.
                TestPhone.WaitFor(() => site.Fetched.Count(p => p == "/s/slow.html") == 3);
                phone.Run("tap Stop", "ok");
                TestPhone.WaitFor(() => !HTMLParser.Instance.IsScanning, 5);
                // Confirm is still checked, so a null Message proves the interrupted scan never
                // offered its list.
                Assert.Null(Screen.Message);
            }
        }

        [Fact]
        public void PendingAndRunningTransfersGoOnAfterARestart()
        {
            string links = string.Empty;
            for (int i = 0; i < 3; i++)
            {
                site.Add("/p/" + i + ".jpg", "image/jpeg", TestImages.Jpeg(400, 400), 200, 1000);
                links += "<a href=\"" + i + ".jpg\">" + i + "</a>";
            }
            site.Page("/p/index.html", links);
            using (var phone = new TestPhone())
            {
                // With Concurrency item 0 and confirmation off, only one of the three images runs
                // at a time here, so two stay pending when the scan ends.
                phone.Run("tap Settings", "select Concurrency 0", "uncheck Confirm", "back");
                Download(phone, "p/index.html", false);
                TestPhone.WaitFor(() => Text(phone, "PendingDownloadsCount") == "2" && !HTMLParser.Instance.IsScanning);
                Assert.Empty(Album("Saved Pictures"));
                // back on the main page closes the app while one transfer runs and two wait.
                phone.Run("back");
            }
            // keepFiles: true starts a new phone over the same storage, so the pending list and
            // the running request left behind must be picked up and completed.
            using (var phone = new TestPhone(keepFiles: true))
            {
                TestPhone.WaitFor(() => Album("Saved Pictures").Length == 3 && Done(phone));
                Assert.Equal(new[] { "0.jpg", "1.jpg", "2.jpg" }, Album("Saved Pictures"));
            }
        }

        [Fact]
        public void ImageAnsweredNotFoundIsDropped()
        {
            site.Page("/n/index.html", "<a href=\"gone.jpg\">gone</a>");
            // The image exists on the site but is answered with status 404.
            site.Add("/n/gone.jpg", "image/jpeg", TestImages.Jpeg(400, 400), 404);
            using (var phone = new TestPhone())
            {
                Download(phone, "n/index.html");
                TestPhone.WaitFor(() => site.Fetched.Contains("/n/gone.jpg") && Done(phone));
                Assert.Empty(Album("Saved Pictures"));
                // The failed transfer leaves no partial file in BackgroundTransfers.tmp.
                Assert.Empty(Storage.IsoStore.GetFileNames("BackgroundTransfers.tmp/*"));
            }
        }

        [Fact]
        public void ParserResolvesAddressesAndChecksTheStart()
        {
            // s is the start folder; every expected address below is built from it.
            string s = site.Root + "r/s/";
            // s.Substring(5) drops the first five characters of the address, which for an http:
            // root gives a scheme-relative src.
            site.Page("/r/s/index.html", "<img src=\"rel.jpg\"><img src=\"../up.jpg\"><img src=\"" + s.Substring(5) + "proto.jpg\">"
                + "<img src=\"/r/s/root.jpg\"><a href=\"frag.png#x\">f</a><a href=\"#top\">t</a><a href=\"mailto:a@b.example\">m</a>"
                + "<a href=\"javascript:go()\">j</a><a href=\"sub/based.html\">b</a><a href=\"../o/page.html\">o</a>");
            site.Page("/r/s/sub/based.html", "<base href=\"/r/s/b/\"><img src=\"in.jpg\">");
            site.Page("/r/o/page.html", "<img src=\"far.jpg\">");
            // Expected with images held to the start folder: the base element of based.html moves
            // in.jpg under b/, the fragment is cut from frag.png, and the #top, mailto: and
            // javascript: links yield nothing; ../up.jpg and far.jpg lie outside the folder.
            string[] found = { s + "b/in.jpg", s + "frag.png", s + "proto.jpg", s + "rel.jpg", s + "root.jpg" };

            // Only images are checked here, so ../o/page.html is still fetched but its far.jpg is
            // not kept.
            Assert.Equal(found, Scan("r/s/index.html", true, false));
            Assert.Equal(new[] { "/r/s/index.html", "/r/s/sub/based.html", "/r/o/page.html" }, site.Fetched);

            site.Requests.Clear();
            // With pages checked and images not, up.jpg joins the list and ../o/page.html is no
            // longer fetched; up.jpg sorts last because r/s/ comes before r/up.
            Assert.Equal(found.Append(site.Root + "r/up.jpg").OrderBy(u => u), Scan("r/s/index.html", false, true));
            Assert.Equal(new[] { "/r/s/index.html", "/r/s/sub/based.html" }, site.Fetched);

            // A start address that is itself an image yields just that image and fetches no page.
            Assert.Equal(new[] { site.Root + "r/s/x.png" }, Scan("r/s/x.png", true, true));

            // Pages answered 404 give their connection back, so the crawl keeps to one.
            site.Requests.Clear();
            // a.html, b.html and c.html are not on the site, so three of the four fetches are
            // answered 404, and all of them must share one port.
            site.Page("/r/m/index.html", "<a href=\"a.html\">a</a><a href=\"b.html\">b</a><a href=\"c.html\">c</a>");
            Scan("r/m/index.html", true, true);
            Assert.Equal(4, site.Fetched.Length);
            Assert.Single(site.Requests.Select(r => r.Port).Distinct());
        }

        [Fact]
        public void SettingsPickersChooseUserAgentTypesAndFollowLinks()
        {
            site.Page("/u/s/index.html", "<img src=\"emb.jpg\"><a href=\"linked.png\">l</a><a href=\"../o/page.html\">o</a>");
            site.Page("/u/o/page.html", "<img src=\"out.jpg\">");
            using (var phone = new TestPhone())
            {
                // With these picks every request carries the Chrome string, and the scan keeps the
                // embedded image, skips the linked PNG without fetching it, and takes the image
                // from the page outside the start folder.
                phone.Run("tap Settings", "tap buttonUserAgent", "pick 5", "select Types 2", "select URLRoot 3", "back");
                phone.Run("type URL " + site.Root + "u/s/index.html", "tap Go", "tap Download", "ok");
                TestPhone.WaitFor(() => Screen.Message != null);
                // cancel refuses the found list, but the parser's Images still hold it for the
                // checks below.
                phone.Run("cancel");
                Assert.Equal(new[] { site.Root + "u/o/out.jpg", site.Root + "u/s/emb.jpg" }, HTMLParser.Instance.Images.OrderBy(u => u));
                Assert.Equal(new[] { "/u/s/index.html", "/u/o/page.html" }, site.Fetched);
                Assert.All(site.Requests, r => Assert.Equal(Chrome, r.UserAgent));
            }
        }

        /// <summary>
        /// The gallery mixes cases: big.jpg declares its size in attributes, small.jpg declares a
        /// width of 50, linked.png and page2.html are reached by links, deep.gif lies one page
        /// deep, and tiny.bmp is only 100 by 100.
        /// </summary>
        private void AddGallery()
        {
            site.Page("/a/index.html", "<img src=\"big.jpg\" width=\"400\" height=\"400\"><img src=\"small.jpg\" width=\"50\">"
                + "<a href=\"linked.png\">PNG</a><a href=\"page2.html\">next</a><img src=\"tiny.bmp\">");
            site.Page("/a/page2.html", "<img src=\"deep.gif\">");
            site.Add("/a/big.jpg", "image/jpeg", TestImages.Jpeg(400, 400));
            site.Add("/a/small.jpg", "image/jpeg", TestImages.Jpeg(400, 400));
            site.Add("/a/linked.png", "image/png", TestImages.Png(320, 320));
            site.Add("/a/deep.gif", "image/gif", TestImages.Gif(300, 300));
            site.Add("/a/tiny.bmp", "image/bmp", TestImages.Bmp(100, 100));
        }

        /// <summary>
        /// Go to the page, Download, OK on the settings summary and, when confirm, on the found list.
        /// </summary>
        private void Download(TestPhone phone, string path, bool confirm = true)
        {
            phone.Run("type URL " + site.Root + path, "tap Go", "tap Download", "ok");
            if (confirm)
            {
                TestPhone.WaitFor(() => Screen.Message != null);
                phone.Run("ok");
            }
        }

        /// <summary>
        /// A scan as Download_Click starts it with the default settings, but the start-address checks.
        /// </summary>
        private string[] Scan(string path, bool checkImages, bool checkPages)
        {
            // Nulling the singleton field makes Instance build a fresh parser, so Images holds
            // only this scan's results.
            HTMLParser.instance = null;
            HTMLParser.Instance.ScanURL(site.Root + path, 2, true, true, true, true, true, 300, 300, checkImages, checkPages, true, true, true, string.Empty);
            // Sorted so the asserts can compare against fixed arrays whatever the discovery order.
            return HTMLParser.Instance.Images.OrderBy(u => u).ToArray();
        }

        /// <summary>
        /// No transfer active, pending, listed, in the service or in shared/transfers.
        /// </summary>
        private static bool Done(TestPhone phone)
        {
            return Text(phone, "ActiveDownloadsCount") == "0" && Text(phone, "PendingDownloadsCount") == "0"
                && FileTransferQueue.Instance.viewModel.Count == 0 && !BackgroundTransferService.Requests.Any()
                && Storage.IsoStore.GetFileNames("shared/transfers/*").Length == 0;
        }

        private static string Text(TestPhone phone, string name)
        {
            return phone.Named<TextBlock>(name).Text;
        }

        private static string[] Album(string name)
        {
            string folder = Path.Combine(TestPhone.Pictures, name);
            // A folder that was never created counts as an empty album, so Assert.Empty works
            // before anything is saved.
            return Directory.Exists(folder) ? Directory.GetFiles(folder).Select(Path.GetFileName).OrderBy(n => n).ToArray() : new string[0];
        }

        public void Dispose()
        {
            site.Dispose();
        }
    }
}
