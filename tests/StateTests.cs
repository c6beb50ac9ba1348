/*
 * Unit tests for the persistence singletons, ObservableDictionary and ImageHeader that drive no
 * page. The settings tests null the static instance fields and call ReadFromDisk, which clears the
 * phone's state dictionary first so values can only come from the files in isolated storage.
 * ImageHeader is fed each TestImages format plus a text body, through Header, which reports zero
 * sizes when none is detected.
 */
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using ImageDownloaderSettings;
using Xunit;

namespace ImageDownloader.Tests
{
    public class StateTests
    {
        [Fact]
        public void SettingsAndRuntimeRoundTripThroughIsolatedStorage()
        {
            using (new TestPhone())
            {
            }
            // Nulling the instance fields makes the next Instance access build new objects that
            // carry nothing over.
            ApplicationSettings.instance = null;
            ApplicationRuntime.instance = null;
            ReadFromDisk();
            SettingsData settings = ApplicationSettings.Instance.Settings;
            settings.MinimumWidth = 640;
            settings.Gif = false;
            settings.UserAgent = 7;
            RuntimeData data = ApplicationRuntime.Instance.Data;
            data.URL = "http://127.0.0.1/a/";
            data.DownloadEnabled = true;
            // Both stores are saved, dropped and read back, so the asserts below see only what
            // went through the files.
            ApplicationSettings.Instance.Save();
            ApplicationRuntime.Instance.Save();

            ApplicationSettings.instance = null;
            ApplicationRuntime.instance = null;
            ReadFromDisk();
            Assert.Equal(640, ApplicationSettings.Instance.Settings.MinimumWidth);
            Assert.False(ApplicationSettings.Instance.Settings.Gif);
            Assert.Equal(7, ApplicationSettings.Instance.Settings.UserAgent);
            Assert.Equal("http://127.0.0.1/a/", ApplicationRuntime.Instance.Data.URL);
            Assert.True(ApplicationRuntime.Instance.Data.DownloadEnabled);
            // No pending transfers were added, and the list reads back empty rather than null,
            // since Assert.Empty throws on null.
            Assert.Empty(ApplicationRuntime.Instance.Data.PendingTransferRequests);
        }

        [Fact]
        public void CorruptFilesLeaveTheDefaultsAndInitialized()
        {
            using (new TestPhone())
            {
            }
            // Both files are overwritten with text that is not valid content; reading must neither
            // throw nor leave either store uninitialized.
            foreach (string name in new[] { "settings.xml", "runtime.xml" })
                using (var writer = new StreamWriter(Storage.IsoStore.CreateFile(name)))
                    writer.Write("not a settings file");
            ApplicationSettings.instance = null;
            ApplicationRuntime.instance = null;
            ReadFromDisk();
            Assert.True(ApplicationSettings.Instance.Initialized);
            Assert.True(ApplicationRuntime.Instance.Initialized);
            Assert.Equal(SettingsData.DefaultWidth, ApplicationSettings.Instance.Settings.MinimumWidth);
            Assert.Equal(string.Empty, ApplicationRuntime.Instance.Data.URL);
        }

        [Fact]
        public void ObservableDictionaryRaisesActionAndIndex()
        {
            var dictionary = new ObservableDictionary<string, int>();
            var events = new List<NotifyCollectionChangedEventArgs>();
            dictionary.Add("a", 1);
            dictionary.Add("b", 2);
            dictionary.Add("c", 3);
            // The handler is attached after the three adds, so only the remove, replace and add
            // below are recorded.
            dictionary.CollectionChanged += (sender, e) => events.Add(e);

            dictionary.Remove("b");
            dictionary["c"] = 30;
            dictionary["d"] = 4;

            // Indexes follow insertion order: b was at 1; after its removal c moves to 1, where it
            // is replaced; d goes on the end at index 2.
            Assert.Equal(NotifyCollectionChangedAction.Remove, events[0].Action);
            Assert.Equal(1, events[0].OldStartingIndex);
            Assert.Equal(NotifyCollectionChangedAction.Replace, events[1].Action);
            Assert.Equal(1, events[1].NewStartingIndex);
            Assert.Equal(new KeyValuePair<string, int>("c", 30), events[1].NewItems[0]);
            Assert.Equal(NotifyCollectionChangedAction.Add, events[2].Action);
            Assert.Equal(2, events[2].NewStartingIndex);
            Assert.Equal(new[] { "a", "c", "d" }, dictionary.Keys);
            Assert.Equal(new[] { 1, 30, 4 }, dictionary.Values);
        }

        [Fact]
        public void ImageHeaderGivesTypeAndSize()
        {
            // Each format uses its own width and height, so a swapped or mixed-up field fails.
            Assert.Equal((HTMLParser.ImageType.Jpeg, 40, 30), Header(TestImages.Jpeg(40, 30)));
            Assert.Equal((HTMLParser.ImageType.Png, 41, 31), Header(TestImages.Png(41, 31)));
            Assert.Equal((HTMLParser.ImageType.Gif, 42, 32), Header(TestImages.Gif(42, 32)));
            Assert.Equal((HTMLParser.ImageType.Bmp, 43, 33), Header(TestImages.Bmp(43, 33)));
            // A text body is NotAnImage and has no size detected.
            Assert.Equal((HTMLParser.ImageType.NotAnImage, 0, 0), Header(System.Text.Encoding.ASCII.GetBytes("<html>text</html>")));
        }

        private static void ReadFromDisk()
        {
            // Clearing the state dictionary keeps ReadFromMemoryOrDisk from finding values in
            // memory, so it must read the files.
            Microsoft.Phone.Shell.PhoneApplicationService.Current.State.Clear();
            ApplicationSettings.Instance.ReadFromMemoryOrDisk();
            ApplicationRuntime.Instance.ReadFromMemoryOrDisk();
        }

        private static (HTMLParser.ImageType, int, int) Header(byte[] file)
        {
            ImageHeader.ImageInfo info = ImageHeader.GetDimensionsAndFormat(new BinaryReader(new MemoryStream(file)));
            // Width and height count only when SizeDetected is set; otherwise they are reported as
            // 0.
            return (info.Type, info.SizeDetected ? info.Width : 0, info.SizeDetected ? info.Height : 0);
        }
    }
}
