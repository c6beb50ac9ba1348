/*
 * UI tests for the main and settings pages that send text commands to a TestPhone and read back
 * the screen description, named controls and the ApplicationSettings and ApplicationRuntime
 * singletons. Phones opened with keepFiles or activate show what survives closing or deactivation.
 * One test sets the static LicenseInformation.Paid and restores it in a finally block, so the
 * other tests still run as trial.
 */
using System.Windows.Controls;
using System.Windows.Media;
using ImageDownloaderSettings;
using Microsoft.Advertising.Mobile.UI;
using Microsoft.Phone.Marketplace;
using Xunit;

namespace ImageDownloader.Tests
{
    /// <summary>
    /// The jobs of the main and settings pages, driven through the stand-in phone's commands.
    /// </summary>
    public class HostTests
    {
        [Fact]
        public void LaunchShowsTheHelpPageAndTheTrialTexts()
        {
            using (var phone = new TestPhone())
            {
                string screen = phone.Run("show");
                Assert.Contains("Page: MainPage", screen);
                Assert.Contains("WebBrowser: page from a string", screen);
                Assert.Contains("Download: 'Download' (disabled)", screen);
                Assert.Contains("You are using trial version", screen);
                Assert.Contains("Rate: 'Buy this App'", screen);
                Assert.Contains("ApplicationTitle: \"Image Downloader PRO 1.0.0.0\"", screen);
                // In the trial the layout root also holds an AdControl.
                Assert.Contains(phone.Named<Grid>("LayoutRoot").Children, c => c is AdControl);
            }
        }

        [Fact]
        public void BrowseGoBackAndClear()
        {
            using (var phone = new TestPhone())
            {
                phone.Run("type URL example.com/a/", "tap Go", "type URL example.com/b/", "key URL Enter");
                Assert.True(phone.Named<Button>("Download").IsEnabled);
                Assert.Equal("http://example.com/b/", ApplicationRuntime.Instance.Data.URL);
                Assert.True(ApplicationRuntime.Instance.Data.DownloadEnabled);

                // Back in the pop-up returns the browser to the first page and writes its address
                // back into the URL box.
                Assert.Contains("WebBrowser: http://example.com/a/", phone.Run("tap PopUp", "tap Back", "show"));
                Assert.Equal("http://example.com/a/", phone.Named<TextBox>("URL").Text);

                // An address that cannot be parsed shows an Invalid URI message, dismissed with
                // ok, and leaves Download disabled.
                Assert.Contains("Invalid URI", phone.Run("type URL http://", "tap Go"));
                phone.Run("ok");
                Assert.False(phone.Named<Button>("Download").IsEnabled);

                // Clear returns to the built-in page and empties the stored URL; tapping Download
                // afterwards only reports that it is disabled.
                string screen = phone.Run("tap PopUp", "tap Clear", "show");
                Assert.Contains("WebBrowser: page from a string", screen);
                Assert.Contains("Download2: 'Download' (disabled)", screen);
                Assert.Equal(string.Empty, ApplicationRuntime.Instance.Data.URL);
                Assert.Contains("Download is disabled", phone.Run("tap Download"));
            }
        }

        [Fact]
        public void SettingsPageStoresTheChoicesOnBack()
        {
            using (var phone = new TestPhone())
            {
                // Picker items are zero-based: depth item 3 shows as 4 levels and is stored as 3,
                // colour item 1 is Black, and checking CameraRoll stores SaveTo as 1.
                phone.Run("tap Settings", "type MinimumWidth 500", "uncheck Gif", "tap buttonDepth", "pick 3",
                    "tap buttonUserAgent", "pick 6", "tap buttonColor", "pick 1", "check CameraRoll");
                Assert.Equal("Black", phone.Named<Button>("buttonColor").Content);
                Assert.Equal(Colors.Black, ((SolidColorBrush)phone.Named<Button>("buttonColor").Background).Color);
                Assert.Equal("4 levels", phone.Named<Button>("buttonDepth").Content);
                // The chosen colour reaches the main panorama after back, and by then the settings
                // object holds every choice.
                Assert.Contains("Panorama: 'Image Downloader PRO', background color #FF000000", phone.Run("back", "show"));
                SettingsData settings = ApplicationSettings.Instance.Settings;
                Assert.Equal((500, false, 3, 6, 1, 1), (settings.MinimumWidth, settings.Gif, settings.Depth, settings.UserAgent, settings.Background, settings.SaveTo));

                // A non-numeric width falls back to SettingsData.DefaultWidth when the page is
                // left through Back2.
                phone.Run("tap Settings2", "type MinimumWidth abc", "tap Back2");
                Assert.Equal(SettingsData.DefaultWidth, ApplicationSettings.Instance.Settings.MinimumWidth);
            }
        }

        [Fact]
        public void ClosingAndRelaunchRestoreFromIsolatedStorage()
        {
            using (var phone = new TestPhone())
                phone.Run("type URL example.com/c/", "tap Go", "tap Settings", "type MinimumHeight 777", "back", "back");
            using (var phone = new TestPhone(keepFiles: true))
            {
                Assert.Equal(777, ApplicationSettings.Instance.Settings.MinimumHeight);
                Assert.Contains("WebBrowser: http://example.com/c/", phone.Run("show"));
                Assert.True(phone.Named<Button>("Download").IsEnabled);
            }
        }

        [Fact]
        public void DeactivateAndActivateRestoreFromState()
        {
            using (var phone = new TestPhone())
                phone.Run("type URL example.com/d/", "tap Go", "tap Settings", "tap buttonColor", "pick 2", "back", "deactivate");
            // With both files deleted, the values can only come from the state kept at
            // deactivation.
            Storage.IsoStore.DeleteFile("settings.xml");
            Storage.IsoStore.DeleteFile("runtime.xml");
            using (var phone = new TestPhone(activate: true, keepFiles: true))
            {
                Assert.Equal(2, ApplicationSettings.Instance.Settings.Background);
                string screen = phone.Run("show");
                // Colour item 2 shows on the main screen as #FF808080.
                Assert.Contains("background color #FF808080", screen);
                Assert.Contains("URL: [http://example.com/d/]", screen);
            }
        }

        [Fact]
        public void RateOpensTheStorePageInTrialAndTheReviewWhenPaid()
        {
            using (var phone = new TestPhone())
                Assert.Contains("Marketplace: this application's page, to buy it", phone.Run("tap Rate"));
            // Paid is static, so it is reset in finally; otherwise tests that follow would run as
            // paid.
            LicenseInformation.Paid = true;
            try
            {
                using (var phone = new TestPhone())
                {
                    Assert.Contains("Marketplace: review of this application", phone.Run("tap Rate"));
                    // When paid, the texts thank the user and Contact opens an e-mail with the app
                    // title as its subject.
                    Assert.Contains("We thank you for your support", phone.Run("show"));
                    Assert.Contains("E-mail: to zalrevio@ixtabex.example, subject 'Image Downloader PRO 1.0.0.0'", phone.Run("tap Contact"));
                }
            }
            finally
            {
                LicenseInformation.Paid = false;
            }
        }
    }
}
