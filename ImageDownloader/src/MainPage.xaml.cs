/*
 * Main panorama page of the image downloader: it hosts the browser, starts a background scan of
 * the current page for images, and shows download progress and counts. The constructor registers
 * callbacks with the HTML parser and the transfer queue singletons. Those callbacks may arrive off
 * the UI thread, so each one goes through Invoke, which uses the dispatcher captured in the
 * constructor. On first navigation, stored settings and runtime data are loaded and pushed into
 * the browser and the queue. The Download button shows a summary of the settings, then hands a
 * parameter struct to a new thread that runs the scan.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using ImageDownloaderSettings;

using System.Windows.Threading;
using System.Windows.Media;
using Microsoft.Phone.Tasks;
using System.Threading;
using ImageTools;
using Microsoft.Advertising.Mobile.UI;

namespace ImageDownloader
{
   public partial class MainPage : PhoneApplicationPage
   {
        /// <summary>
        /// True from construction until the end of the first OnNavigatedTo, so settings and runtime
        /// data are loaded only once per page instance.
        /// </summary>
        bool _isNewPageInstance;
        MarketplaceReviewTask review;
        EmailComposeTask emailComposeTask;
        MarketplaceDetailTask marketPlaceDetailTask;
        /// <summary>
        /// Created lazily in AddAdControl and only for trial installs. It is added to and removed
        /// from LayoutRoot as the page is navigated to and from.
        /// </summary>
        AdControl adControl; // DYNAMIC ADD / REMOVE
        // Constructor
        public MainPage()
        {
            InitializeComponent();
            emailComposeTask = new EmailComposeTask();
            emailComposeTask.To = "zalrevio@ixtabex.example";
            // The mail subject carries the version string, which is also shown in ApplicationTitle
            // below.
            emailComposeTask.Subject = App.VersionString;

            review = new MarketplaceReviewTask();
            marketPlaceDetailTask = new MarketplaceDetailTask();
            
            Panorama.Title = "Image Downloader PRO";
            if ((Application.Current as App).IsTrial)
            {
                WelcomeText.Text = "Welcome to Image Downloader PRO, your download manager for Windows Phone 7. If you use this application, please consider reviewing it, or just give it a star rating. We value your feedback and will use it to further improve the application. You are using trial version. Please consider buying this application to support further development."; 
            }
            else
            {
                WelcomeText.Text = "Welcome to Image Downloader PRO, your download manager for Windows Phone 7. If you use this application, please consider reviewing it, or just give it a star rating. We value your feedback and will use it to further improve the application. We thank you for your support."; 
            }

            DataContext = App.ViewModel;

            // Sets the static Dispatcher that Invoke depends on. Invoke must not be called before
            // a MainPage has been constructed.
            Dispatcher = System.Windows.Deployment.Current.Dispatcher;
            // The parser reports back through these four callbacks: log, found URL, status text
            // and a yes/no question. All except the log reach the UI through Invoke.
            HTMLParser.Instance.SetDelegates(new HTMLParser.Log(LogDelegate),
                                             new HTMLParser.EnqueueUrl(EnqueueUrlDelegate),
                                             new HTMLParser.UpdateStatus(UpdateStatus),
                                             new HTMLParser.Confirm(ConfirmDelegate));

            // The queue reports its active and pending counts through these two callbacks, in that
            // order.
            FileTransferQueue.Instance.SetDelegates(new FileTransferQueue.UpdateCount(UpdateActives),
                                                    new FileTransferQueue.UpdateCount(UpdatePending));

            ApplicationTitle.Text = App.VersionString;
            _isNewPageInstance = true;
        }

        /// <summary>
        /// Discards every message, so parser logging has no visible effect.
        /// </summary>
        public static void LogDelegate(string message)
        {
            // only for debugging
            return;
        }

        /// <summary>
        /// The enqueue is marshalled to the UI thread, so the parser thread does not touch the
        /// queue directly.
        /// </summary>
        public void EnqueueUrlDelegate(string url)
        {
            Invoke(() => { FileTransferQueue.Instance.EnqueueUrl(url); });
        }

        public void UpdateStatus(string message)
        {
            Invoke(() => { Status.Text = message; });
        }

        /// <summary>
        /// Blocks the caller until the user answers. From a background thread, BeginInvoke queues
        /// the message box and WaitOne waits for autoEvent.Set. On the UI thread, Invoke runs the
        /// lambda at once, so the event is already set and WaitOne returns immediately. The answer
        /// comes back through the captured result variable.
        /// </summary>
        public bool ConfirmDelegate(string message)
        {
            bool result = false;
            using (AutoResetEvent autoEvent = new AutoResetEvent(false))
            {
                Invoke(() => {
                    if (MessageBox.Show(message, string.Empty, MessageBoxButton.OKCancel) == MessageBoxResult.OK)
                    {
                        result = true;
                    }
                    else
                    {
                        result = false;
                    }
                    autoEvent.Set(); 
                });
                autoEvent.WaitOne();
            }
            return result;
        }

        /// <summary>
        /// Shows the active download count. Called by the queue through its first UpdateCount
        /// delegate.
        /// </summary>
        public void UpdateActives(int count)
        {
            Invoke(() => { ActiveDownloadsCount.Text = string.Format("{0}", count); });
        }

        /// <summary>
        /// Shows the pending download count. Called by the queue through its second UpdateCount
        /// delegate.
        /// </summary>
        public void UpdatePending(int count)
        {
            Invoke(() => { PendingDownloadsCount.Text = string.Format("{0}", count); });
        }

        private static Dispatcher Dispatcher;
        /// <summary>
        /// Runs the action at once when already on the dispatcher thread. Otherwise it queues the
        /// action with BeginInvoke and returns without waiting for it to run.
        /// </summary>
        public static void Invoke(Action action)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(action);
            }
            else
            {
                action();
            }
        }

        /// <summary>
        /// The order matters: both stores are read before SetRuntimeData copies their values into
        /// the controls and the queue.
        /// </summary>
        void Start(object unused)
        {
            ApplicationSettings.Instance.ReadFromMemoryOrDisk();
            ApplicationRuntime.Instance.ReadFromMemoryOrDisk();
            SetRuntimeData();
        }

        /// <summary>
        /// Maps the setting index to a User-Agent header. Index 0 and any value outside 1 to 7 give
        /// an empty string, which the Download summary shows as "N/A".
        /// </summary>
        static string GetUserAgent(int userAgent)
        {
            switch (userAgent)
            {
                default:
                case 0:
                    return string.Empty;
                case 1:
                    return "Mozilla/5.0 (compatible; MSIE 9.0; Windows NT 6.1; WOW64; Trident/5.0)";
                case 2:
                    return "Mozilla/4.0 (Windows; MSIE 8.0; Windows NT 6.0)";
                case 3:
                    return "Mozilla/4.0 (Windows; MSIE 7.0; Windows NT 6.0)";
                case 4:
                    return "Mozilla/4.0 (Windows; MSIE 6.0; Windows NT 6.0)";
                case 5:
                    return "Mozilla/5.0 (Windows; U; Windows NT 6.1; en-US) AppleWebKit/533.4 (KHTML, like Gecko) Chrome/5.0.375.99 Safari/533.4";
                case 6:
                    return "Mozilla/5.0 (Windows; U; Windows NT 6.1; rv:1.9.2.6) Gecko/20100625 Firefox/3.6.6";
                case 7:
                    return "Opera/9.80 (Windows NT 6.1; U; en) Presto/2.2.15 Version/10.00";
            }
        }

        /// <summary>
        /// Restores state saved in ApplicationRuntime. The URL text is restored first, then the
        /// browser: an empty URL shows the built-in help page, and a malformed one is ignored by
        /// the empty catch. After that, pending transfer requests are reloaded, the current
        /// settings are pushed into the queue, and the saved enabled state of both Download buttons
        /// is restored.
        /// </summary>
        void SetRuntimeData()
        {
            // Setting URL.Text fires URL_TextChanged, which writes the same value back into the
            // runtime data.
            URL.Text = ApplicationRuntime.Instance.Data.URL;
            if (string.IsNullOrEmpty(URL.Text))
            {
                ClearBrowser();
            }
            else
            {
                try
                {
                    WebBrowser.Navigate(new Uri(URL.Text));
                }
                catch (Exception) { }
            }
            FileTransferQueue.Instance.InitializePending(ApplicationRuntime.Instance.Data.PendingTransferRequests);
            int minwidth, minheight, maximumRequests;
            bool addJpeg;
            bool addGif;
            bool addPng;
            bool addBmp;
            bool allowCellular;
            bool allowBattery;
            bool saveToCameraRoll;
            GetTransferParameters(out minwidth, out minheight, out addJpeg, out addGif, out addPng, out addBmp, out allowCellular, out allowBattery, out saveToCameraRoll, out maximumRequests);
            FileTransferQueue.Instance.UpdateParameters(minwidth, minheight, addJpeg, addGif, addPng, addBmp, allowCellular, allowBattery, saveToCameraRoll, maximumRequests);
            Download.IsEnabled = ApplicationRuntime.Instance.Data.DownloadEnabled;
            Download2.IsEnabled = ApplicationRuntime.Instance.Data.DownloadEnabled;
        }

        /// <summary>
        /// Start runs only for a new page instance. Background, transfer status check, ad control,
        /// list binding and the Rate label are refreshed on every arrival, so changes made on the
        /// settings page take effect when the user returns.
        /// </summary>
        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            if (_isNewPageInstance)
            {
                Start(null);
            }

            // Value 0 and any unknown value give the image background, 1 gives black and 2 gives
            // gray.
            switch (ApplicationSettings.Instance.Settings.Background)
            {
                default:
                case 0: Panorama.Background = new ImageBrush() { ImageSource = new System.Windows.Media.Imaging.BitmapImage(new Uri("/Gui/PanoramaBackground.jpg", UriKind.Relative)) }; break;
                case 1: Panorama.Background = new SolidColorBrush() { Color = Colors.Black }; break;
                case 2: Panorama.Background = new SolidColorBrush() { Color = Colors.Gray }; break;
            }

            FileTransferQueue.Instance.InitialTransferStatusCheck();            
            AddAdControl();
            // Binds the Downloads list to the queue's own view model collection.
            Downloads.ItemsSource = FileTransferQueue.Instance.viewModel;
            Downloads.UpdateLayout();
            if ((Application.Current as App).IsTrial)
            {
                Rate.Content = "Buy this App";
            }
            else
            {
                Rate.Content = "Rate and Review";
            }
            _isNewPageInstance = false;
        }

        /// <summary>
        /// Does nothing for full versions. For trial versions the control is built once and is
        /// added only if LayoutRoot does not already contain it, so repeated navigations do not
        /// stack ads.
        /// </summary>
        void AddAdControl() // DYNAMIC ADD / REMOVE
        {
            if ((Application.Current as App).IsTrial)
            {
                if (adControl == null)
                {
                    adControl = new AdControl();
                    adControl.AdUnitId = "YOUR_AD_UNIT_ID";
                    adControl.ApplicationId = "YOUR_APPLICATION_ID";
                    adControl.Height = 80;
                    adControl.HorizontalAlignment = HorizontalAlignment.Left;
                    adControl.VerticalAlignment = VerticalAlignment.Top;
                    adControl.Width = 480;
                }

                if (!LayoutRoot.Children.Contains(adControl))
                {
                    LayoutRoot.Children.Add(adControl);
                }
            }
        }

        /// <summary>
        /// Only a control that was actually created is removed. Full versions never create one.
        /// </summary>
        void RemoveAdControl() // DYNAMIC ADD / REMOVE
        {
            if ((Application.Current as App).IsTrial && (adControl != null))
            {
                LayoutRoot.Children.Remove(adControl);
            }
        }

        /// <summary>
        /// On navigations other than Back, settings and runtime data are saved in memory and the ad
        /// is taken off the layout. A Back navigation skips all three steps.
        /// </summary>
        protected override void OnNavigatedFrom(NavigationEventArgs e)
        {
            if (e.NavigationMode != NavigationMode.Back)
            {
                ApplicationSettings.Instance.SaveInMemory();
                ApplicationRuntime.Instance.SaveInMemory();
                RemoveAdControl();
            }
        }

        /// <summary>
        /// The Download buttons and Back stay disabled until WebBrowser_Navigated reports a
        /// finished navigation, so a scan cannot start on a half-loaded page. UriBuilder lets the
        /// user type an address without a scheme. Parse errors are shown in a message box.
        /// </summary>
        private void Go_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Download.IsEnabled = false;
                Download2.IsEnabled = false;
                // The disabled state is mirrored into runtime data, so SetRuntimeData restores it
                // after reactivation.
                ApplicationRuntime.Instance.Data.DownloadEnabled = Download.IsEnabled;
                Back.IsEnabled = false;
                UriBuilder builder = new UriBuilder(URL.Text);
                WebBrowser.Navigate(builder.Uri);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        /// <summary>
        /// Takes the browser's final address, for example after a redirect, into the URL box, and
        /// re-enables Download and Back. If e.Uri is null or reading it throws, the catch disables
        /// the buttons and clears the stored URL instead.
        /// </summary>
        private void WebBrowser_Navigated(object sender, NavigationEventArgs e)
        {
            try
            {
                URL.Text = e.Uri.AbsoluteUri;
                Download.IsEnabled = true;
                Download2.IsEnabled = true;
                Back.IsEnabled = true;
                ApplicationRuntime.Instance.Data.DownloadEnabled = Download.IsEnabled;
            }
            catch (Exception)
            {
                Download.IsEnabled = false;
                Download2.IsEnabled = false;
                ApplicationRuntime.Instance.Data.DownloadEnabled = Download.IsEnabled;
                ApplicationRuntime.Instance.Data.URL = string.Empty;
                Back.IsEnabled = false;
            }
        }

        /// <summary>
        /// Collects the transfer-related settings in one place, for SetRuntimeData and
        /// Download_Click. maximumRequests is Concurrency + 1, so a Concurrency setting of 0 allows
        /// 1 request and a setting of 2 allows 3.
        /// </summary>
        void GetTransferParameters(out int minwidth, out int minheight, out bool addJpeg, out bool addGif, out bool addPng, out bool addBmp, out bool allowCellular, out bool allowBattery, out bool saveToCameraRoll, out int maximumRequests)
        {
            minwidth = ApplicationSettings.Instance.Settings.MinimumWidth;
            minheight = ApplicationSettings.Instance.Settings.MinimumHeight;
            addJpeg = ApplicationSettings.Instance.Settings.Jpg;
            addGif = ApplicationSettings.Instance.Settings.Gif;
            addPng = ApplicationSettings.Instance.Settings.Png;
            addBmp = ApplicationSettings.Instance.Settings.Bmp;
            allowCellular = ApplicationSettings.Instance.Settings.AllowCellular;
            allowBattery = ApplicationSettings.Instance.Settings.AllowBattery;
            // Every SaveTo value other than camera roll saves to saved pictures.
            saveToCameraRoll = ApplicationSettings.Instance.Settings.SaveTo == (int)SettingsData.SaveTargets.EnumCameraRoll;
            maximumRequests = ApplicationSettings.Instance.Settings.Concurrency + 1;
        }

        /// <summary>
        /// Does nothing for an empty or whitespace URL. It stops early if the decoders are not
        /// registered or no image format is selected. Otherwise it shows a summary of every
        /// effective setting, and only OK starts the scan thread.
        /// </summary>
        private void Download_Click(object sender, RoutedEventArgs e)
        {
            if (!string.IsNullOrWhiteSpace(URL.Text))
            { 
                if (!App.EncodersRegistered)
                {
                    MessageBox.Show("Error: Decoder library not registered.");
                    return; // do not start
                }
                int minwidth, minheight, maximumRequests;
                bool addJpeg;
                bool addGif;
                bool addPng;
                bool addBmp;
                bool allowCellular;
                bool allowBattery;
                bool saveToCameraRoll;
                GetTransferParameters(out minwidth, out minheight, out addJpeg, out addGif, out addPng, out addBmp, out allowCellular, out allowBattery, out saveToCameraRoll, out maximumRequests);
                bool addLater = ApplicationSettings.Instance.Settings.DelayStart;
                // The setting counts extra levels, so Depth 0 scans one level ("PAGE ONLY") and
                // Depth 3 gives maxDepth 4, shown as "4 LEVELS DEEP".
                int maxDepth = ApplicationSettings.Instance.Settings.Depth + 1;
                string scanDepth = string.Empty;
                if (ApplicationSettings.Instance.Settings.Depth == 0)
                {
                    scanDepth = "PAGE ONLY";
                }
                else if (ApplicationSettings.Instance.Settings.Depth == 1)
                {
                    scanDepth = "PAGE AND LINKS";
                }
                else
                {
                    scanDepth = string.Format("{0} LEVELS DEEP", ApplicationSettings.Instance.Settings.Depth + 1);
                }
                string url = URL.Text;
                bool addUnknown = true;
                bool addEmbeded = false;
                bool addHREFed = false;
                // Types 0 means embedded and linked, 1 means linked only, 2 means embedded only.
                // Any other value leaves both false, and the summary then lists no types.
                switch (ApplicationSettings.Instance.Settings.Types)
                {
                    case 0:
                        addEmbeded = true;
                        addHREFed = true;
                        break;
                    case 1:
                        addEmbeded = false;
                        addHREFed = true;
                        break;
                    case 2:
                        addEmbeded = true;
                        addHREFed = false;
                        break;
                }
                bool checkStartForImages = true;
                bool checkStartForURLs = true;
                string baseUrlCheck = string.Empty;
                // Root picks which items are checked against the starting base URL. A value
                // outside 0 to 3 keeps both checks on and leaves the summary text empty.
                switch (ApplicationSettings.Instance.Settings.Root) 
                {
                    case 0:
                        checkStartForImages = false;
                        checkStartForURLs = true;
                        baseUrlCheck = "FOR PAGES ONLY";
                        break;
                    case 1:
                        checkStartForImages = true;
                        checkStartForURLs = false;
                        baseUrlCheck = "FOR IMAGES ONLY";
                        break;
                    case 2:
                        checkStartForImages = true;
                        checkStartForURLs = true;
                        baseUrlCheck = "FOR IMAGES AND PAGES";
                        break;
                    case 3:
                        checkStartForImages = false;
                        checkStartForURLs = false;
                        baseUrlCheck = "DO NOT CHECK";
                        break;
                }
                List<string> Formats = new List<string>(); 
                    if (addJpeg) { Formats.Add("JPG"); } 
                    if (addGif) { Formats.Add("GIF"); }  
                    if (addPng) { Formats.Add("PNG"); }  
                    if (addBmp) { Formats.Add("BMP"); }  
                if (Formats.Count == 0)
                {
                    MessageBox.Show("Please select at least one image format!");
                    return;
                }
                List<string> Types = new List<string>();
                if (addEmbeded) { Types.Add("EMBEDED"); }
                if (addHREFed) { Types.Add("LINKED"); }
                string UserAgent = GetUserAgent(ApplicationSettings.Instance.Settings.UserAgent);

                string message = string.Format("URL: '{0}'\r\nScan: {1}.\r\nFormats: {2}.\r\nTypes: {3}.\r\nMinimum image size: {4}*{5}.\r\nBase URL check: {6}.\r\nAllow cellular: {7}.\r\nAllow battery: {8}.\r\nSave to: {9}.\r\nConcurrent downloads: {10}.\r\nConfirm before start: {11}.\r\nUser-Agent: {12}.\r\n\r\nTouch OK to start background scan process. If you need to change these settings select CANCEL and use the 'Settings' button at the right bottom corner of the 'Downloads' page.", url, scanDepth, string.Join(", ", Formats.ToArray()), string.Join(", ", Types.ToArray()), minwidth, minheight, baseUrlCheck, allowCellular ? "YES" : "NO", allowBattery ? "YES" : "NO", saveToCameraRoll ? "CAMERA ROLL" : "SAVED PICTURES", maximumRequests, addLater ? "YES" : "NO", UserAgent.Length > 0 ? UserAgent : "N/A");
                if (MessageBox.Show(message, "Scan and download images", MessageBoxButton.OKCancel) == MessageBoxResult.OK)
                {
                    // The buttons are disabled before the thread starts. UrlGenerationThread
                    // enables them again after ScanURL returns.
                    Download.IsEnabled = false;
                    Download2.IsEnabled = false;
                    ApplicationRuntime.Instance.Data.DownloadEnabled = Download.IsEnabled;
                    // The queue gets the same parameters the summary showed, before any URL can be
                    // enqueued by the scan.
                    FileTransferQueue.Instance.UpdateParameters(minwidth, minheight, addJpeg, addGif, addPng, addBmp, allowCellular, allowBattery, saveToCameraRoll, maximumRequests);
                    ScanForImagesThreadParameters parameters = new ScanForImagesThreadParameters();
                    parameters.URL = url;
                    parameters.MaxDepth = maxDepth;
                    parameters.AddJpeg = addJpeg;
                    parameters.AddGif = addGif;
                    parameters.AddPng = addPng;
                    parameters.AddBmp = addBmp;
                    parameters.AddUnknown = addUnknown;
                    parameters.MinHeight = minheight;
                    parameters.MinWidth = minwidth;
                    parameters.CheckStartBaseForImages = checkStartForImages;
                    parameters.CheckStartBaseForURLs = checkStartForURLs;
                    parameters.AddEmbededImages = addEmbeded;
                    parameters.AddHREFedImages = addHREFed;
                    parameters.AddLater = addLater;
                    parameters.UserAgent = UserAgent;
                    // The scan runs on a dedicated thread, so the parser's callbacks take the
                    // Invoke path. ConfirmDelegate can therefore block this thread while the UI
                    // shows the question.
                    Thread t = new Thread(UrlGenerationThread);
                    t.Start(parameters);
                }
            }
        }

        /// <summary>
        /// Carries the scan options through Thread.Start's single object argument. As a struct it
        /// is boxed there, so the thread works on its own copy.
        /// </summary>
        private struct ScanForImagesThreadParameters
        {
            public string URL;
            public int MaxDepth;
            public bool AddJpeg;
            public bool AddGif;
            public bool AddPng;
            public bool AddBmp;
            public bool AddUnknown;
            public int MinWidth;
            public int MinHeight;
            public bool CheckStartBaseForImages;
            public bool CheckStartBaseForURLs;
            public bool AddEmbededImages;
            public bool AddHREFedImages;
            public bool AddLater;
            public string UserAgent;
        }

        /// <summary>
        /// Unboxes the parameters and runs the scan. Afterwards it marks downloads enabled in
        /// runtime data directly, since this is not the UI thread, and sets the buttons through
        /// Invoke.
        /// </summary>
        void UrlGenerationThread(object data)
        {
            ScanForImagesThreadParameters parameters = (ScanForImagesThreadParameters)data;
            HTMLParser.Instance.ScanURL(parameters.URL, parameters.MaxDepth, parameters.AddJpeg, parameters.AddGif, parameters.AddPng, parameters.AddBmp, parameters.AddUnknown, parameters.MinWidth, parameters.MinHeight, parameters.CheckStartBaseForImages, parameters.CheckStartBaseForURLs, parameters.AddEmbededImages, parameters.AddHREFedImages, parameters.AddLater, parameters.UserAgent);
            ApplicationRuntime.Instance.Data.DownloadEnabled = true;
            Invoke(() => { Download.IsEnabled = true; Download2.IsEnabled = true; } );
        }

        private void Back_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Goes back through the page's own script history. Any script failure is
                // swallowed.
                WebBrowser.InvokeScript("eval", "history.go(-1);");
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Asks only when downloads are active or a scan is running. The queue is cleared here, and
        /// the parser abort is queued on the thread pool so it runs off the UI thread.
        /// </summary>
        private void Stop_Click(object sender, RoutedEventArgs e)
        {
            if ((FileTransferQueue.Instance.ActiveRequests > 0) || (HTMLParser.Instance.IsScanning))
            {
                if (MessageBox.Show("Abort?", "Downloads", MessageBoxButton.OKCancel) == MessageBoxResult.OK)
                {
                    FileTransferQueue.Instance.Clear();
                    ThreadPool.QueueUserWorkItem(new WaitCallback(Abort), null);
                }
            }
        }
 
        void Abort(object unused)
        {
            HTMLParser.Instance.Abort();
        }

        /// <summary>
        /// Enter in the address box acts like Go. A null event argument is passed, which Go_Click
        /// does not read.
        /// </summary>
        private void URL_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Enter)
            {
                Go_Click(sender, null);
            }
        }

        /// <summary>
        /// Opens the context menu popup; the menu handlers below close it again before acting.
        /// </summary>
        private void Popup_Click(object sender, RoutedEventArgs e)
        {
            ContextMenuPopup.IsOpen = true;
        }

        private void Popdown_Click(object sender, RoutedEventArgs e)
        {
            ContextMenuPopup.IsOpen = false;
        }

        private void Clear_Click(object sender, RoutedEventArgs e)
        {
            ContextMenuPopup.IsOpen = false;
            ClearBrowser();
        }

        /// <summary>
        /// Shows the built-in help page and empties the URL box, which through URL_TextChanged also
        /// clears the stored URL.
        /// </summary>
        void ClearBrowser()
        {
            WebBrowser.NavigateToString("<html>\r\n<body>\r\n<h1>Basic Operation</h1>\r\n<p>1. Locate 'Browse' tab.</p>\r\n<p>2. Enter or paste desired web site URL into text entry field near the bottom of the page.<br />\r\n<img src='http://lj2.ixtabex.example/wp7/ex01.png' width='480' height='101'/></p>\r\n<p>3. Click left arrow button '&gt;' to go.</p>\r\n<p>4. Red clip button will appear.<br />\r\n<img src='http://lj2.ixtabex.example/wp7/ex02.png' width='480' height='143'/></p>\r\n<p>5. Click red clip button to start downloads.</p>\r\n<p>6. Watch 'Downloads' tab for progress.</p>\r\n<p>7. Be sure to review 'Settings' page, visit <a href='http://lj2.ixtabex.example/wp7/ex.html'>example sites</a> and read <a href='http://lj2.ixtabex.example/wp7/ifaq.html'>FAQ</a>.</p>\r\n</body></html>");
            URL.Text = string.Empty;
        }

        /// <summary>
        /// Each popup menu handler closes the popup first and then reuses the matching main
        /// handler.
        /// </summary>
        private void Go2_Click(object sender, RoutedEventArgs e)
        {
            ContextMenuPopup.IsOpen = false;
            Go_Click(sender, e);
        }

        private void Back2_Click(object sender, RoutedEventArgs e)
        {
            ContextMenuPopup.IsOpen = false;
            Back_Click(sender, e);
        }

        private void Download2_Click(object sender, RoutedEventArgs e)
        {
            ContextMenuPopup.IsOpen = false;
            Download_Click(sender, e);
        }

        /// <summary>
        /// Opens the settings page in the settings assembly; OnNavigatedTo reapplies the background
        /// when the user returns.
        /// </summary>
        private void Settings_Click(object sender, RoutedEventArgs e)
        {
            NavigationService.Navigate(new Uri("/ImageDownloaderSettings;component/SettingsPage.xaml", UriKind.Relative));
        }

        /// <summary>
        /// Trial users are sent to the store detail page to buy the app, and full users to the
        /// review page. Task failures are ignored.
        /// </summary>
        private void Rate_Click(object sender, RoutedEventArgs e)
        {
            if ((Application.Current as App).IsTrial)
            {
                try
                {
                    marketPlaceDetailTask.Show();
                }
                catch (System.Exception) { }
            }
            else
            {
                try
                {
                    review.Show();
                }
                catch (System.Exception) { }
            }
        }

        /// <summary>
        /// Opens the prepared mail to the support address; any failure to show it is ignored.
        /// </summary>
        private void Contact_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                emailComposeTask.Show();
            }
            catch (System.Exception) { }
        }

        /// <summary>
        /// Every edit, typed or set by code, is written at once to runtime data, which is saved in
        /// memory on navigation away.
        /// </summary>
        private void URL_TextChanged(object sender, TextChangedEventArgs e)
        {
            ApplicationRuntime.Instance.Data.URL = URL.Text;
        }
   }
}
