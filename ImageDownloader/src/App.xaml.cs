using System;
using System.Windows;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Marketplace;
using Microsoft.Phone.Shell;
using ImageDownloaderSettings;
using ImageTools.IO;

namespace ImageDownloader
{
    public partial class App : Application
    {
        private static MainViewModel viewModel = null;

        /// <summary>
        /// The one view model that the main page binds to, created on first use.
        /// </summary>
        public static MainViewModel ViewModel
        {
            get
            {
                if (viewModel == null)
                    viewModel = new MainViewModel();
                return viewModel;
            }
        }

        /// <summary>
        /// The application's name and version, e.g. "Image Downloader PRO 1.0.0.0".
        /// </summary>
        public static string VersionString = "Image Downloader PRO " + typeof(App).Assembly.GetName().Version;

        /// <summary>
        /// True once the JPEG, PNG, GIF and BMP decoders are registered.
        /// </summary>
        public static bool EncodersRegistered { get; private set; }

        /// <summary>
        /// Read from the licence at Launching and Activated.
        /// </summary>
        public bool IsTrial { get; private set; }

        public PhoneApplicationFrame RootFrame { get; private set; }

        public App()
        {
            InitializeComponent();

            RootFrame = new PhoneApplicationFrame();
            RootVisual = RootFrame;

            Decoders.AddDecoder<ImageTools.IO.Jpeg.JpegDecoder>();
            Decoders.AddDecoder<ImageTools.IO.Png.PngDecoder>();
            Decoders.AddDecoder<ImageTools.IO.Gif.GifDecoder>();
            Decoders.AddDecoder<ImageTools.IO.Bmp.BmpDecoder>();
            EncodersRegistered = true;
        }

        private void Application_Launching(object sender, LaunchingEventArgs e)
        {
            IsTrial = new LicenseInformation().IsTrial();
        }

        private void Application_Activated(object sender, ActivatedEventArgs e)
        {
            IsTrial = new LicenseInformation().IsTrial();
        }

        /// <summary>
        /// Keeps the state both in the phone's transient State and on disk, since a deactivated
        /// application may never be activated again.
        /// </summary>
        private void Application_Deactivated(object sender, DeactivatedEventArgs e)
        {
            ApplicationSettings.Instance.SaveInMemory();
            ApplicationSettings.Instance.Save();
            ApplicationRuntime.Instance.SaveInMemory();
            ApplicationRuntime.Instance.Save();
        }

        private void Application_Closing(object sender, ClosingEventArgs e)
        {
            ApplicationSettings.Instance.Save();
            ApplicationRuntime.Instance.Save();
        }
    }
}
