/*
 * Settings page whose controls mirror the shared ApplicationSettings data. The constructor builds
 * three picker dialogs for depth, user agent and background. Each dialog keeps its selection in a
 * public index field: its Loaded handler pushes that index into the dialog, and its Closed handler
 * reads the choice back and updates the matching button or page DataContext. ApplicationSettings
 * sets these indices through range-checked Set methods. OnNavigatedTo fills the controls from
 * settings only for a newly built page, and OnNavigatedFrom copies the controls back into settings
 * every time the page is left.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Navigation;
using Microsoft.Phone.Controls;
using System.IO.IsolatedStorage;
using Microsoft.Phone.Shell;

namespace ImageDownloaderSettings
{
    public partial class SettingsPage : PhoneApplicationPage
    {
        /// <summary>
        /// Display entries for the user-agent picker. Only the position in this array is stored in
        /// settings, so reordering it changes what saved indices mean.
        /// </summary>
        private string[] userAgentData = new[] {
            "None",
            "IE9: Mozilla/5.0 (compatible; MSIE 9.0; Windows NT 6.1; WOW64; Trident/5.0)",
            "IE8: Mozilla/4.0 (Windows; MSIE 8.0; Windows NT 6.0)" ,
            "IE7: Mozilla/4.0 (Windows; MSIE 7.0; Windows NT 6.0)" ,
            "IE6: Mozilla/4.0 (Windows; MSIE 6.0; Windows NT 6.0)" ,
            "Google Chrome: Mozilla/5.0 (Windows; U; Windows NT 6.1; en-US) AppleWebKit/533.4 (KHTML, like Gecko) Chrome/5.0.375.99 Safari/533.4" ,
            "Mozilla Firefox: Mozilla/5.0 (Windows; U; Windows NT 6.1; rv:1.9.2.6) Gecko/20100625 Firefox/3.6.6",
            "Opera: Opera/9.80 (Windows NT 6.1; U; en) Presto/2.2.15 Version/10.00"};
        /// <summary>
        /// Index 0 is "Page only", index 1 is "Page and links", and from index 2 on, index n shows
        /// n+1 levels. With eleven entries, SetDepth accepts 0 to 10.
        /// </summary>
        private string[] DepthData = new[] { "Page only", "Page and links", "3 levels", "4 levels", "5 levels", "6 levels", "7 levels", "8 levels", "9 levels", "10 levels", "11 levels" };
        private Phone.Controls.PickerBoxDialog backgroundDialog;
        private DialogViewModel backgroundViewModel;
        public int backgroundSelectedIndex = 0;
        private Phone.Controls.PickerBoxDialog userAgentDialog;
        public int userAgentSelectedIndex = 0;
        private Phone.Controls.PickerBoxDialog DepthDialog;
        /// <summary>
        /// Starts at 1 ("Page and links"), which is the value settings receive when a stored depth
        /// is rejected.
        /// </summary>
        public int DepthSelectedIndex = 1;

        /// <summary>
        /// True only between construction and the first OnNavigatedTo, so the controls are filled
        /// from settings once per page instance.
        /// </summary>
        private bool _isNewPageInstance = false;

        public SettingsPage()
        {
            InitializeComponent();
            Microsoft.Unsupported.TiltEffect.SetIsTiltEnabled(this, true);

            InitBackgroundDialog();
            InitUserAgentDialog();
            InitDepthDialog();

            // Picks the dark or light save icon according to the theme's PhoneDarkThemeVisibility
            // resource.
            if ((System.Windows.Visibility)System.Windows.Application.Current.Resources["PhoneDarkThemeVisibility"]
                == System.Windows.Visibility.Visible)
                saveImage.Source = new System.Windows.Media.Imaging.BitmapImage
                                    (new Uri("/Gui/save_dark.png", UriKind.Relative));
            else
                saveImage.Source = new System.Windows.Media.Imaging.BitmapImage
                                    (new Uri("/Gui/save_light.png", UriKind.Relative));

            URLRoot.IsEnabled = true;
            LockScreen.IsEnabled = true;
            SavedPictures.IsEnabled = true;
            CameraRoll.IsEnabled = true;
            Concurrency.IsEnabled = true;
            buttonUserAgent.IsEnabled = true;
            Confirm.IsEnabled = true;
            AllowBattery.IsEnabled = true;
            AllowCellular.IsEnabled = true;
            _isNewPageInstance = true;
        }

        private void buttonDepth_Click(object sender, RoutedEventArgs e)
        {
            DepthDialog.Show();
        }

        private void InitDepthDialog()
        {
            DepthDialog = new Phone.Controls.PickerBoxDialog();
            DepthDialog.ItemSource = DepthData;
            DepthDialog.Title = "Scan depth:";

            //Set up event handlers to handle the user selection
            DepthDialog.Loaded += new RoutedEventHandler(DepthDialog_Loaded);
            DepthDialog.Closed += new EventHandler(DepthDialog_Closed);
        }

        /// <summary>
        /// Moves the dialog's highlight to the stored index each time the dialog appears.
        /// </summary>
        private void DepthDialog_Loaded(object sender, RoutedEventArgs e)
        {
            DepthDialog.SelectedIndex = DepthSelectedIndex;
            this.buttonDepth.DataContext = DepthData[DepthSelectedIndex];
        }

        /// <summary>
        /// Reads the user's choice back, and the button shows the chosen text through its
        /// DataContext.
        /// </summary>
        private void DepthDialog_Closed(object sender, EventArgs e)
        {
            DepthSelectedIndex = DepthDialog.SelectedIndex;
            this.buttonDepth.DataContext = DepthData[DepthSelectedIndex];
        }

        /// <summary>
        /// Accepts 0 to DepthData.Length - 1 and updates the button. Any other value returns false
        /// and leaves the current index unchanged.
        /// </summary>
        public bool SetDepth(int index)
        {
            if (index >= 0 && index < DepthData.Length)
            {
                DepthSelectedIndex = index;
                this.buttonDepth.DataContext = DepthData[DepthSelectedIndex];
                return true;
            }
            else
                return false;
        }

        private void buttonUserAgent_Click(object sender, RoutedEventArgs e)
        {
            userAgentDialog.Show();
        }

        private void InitUserAgentDialog()
        {
            userAgentDialog = new Phone.Controls.PickerBoxDialog();
            userAgentDialog.ItemSource = userAgentData;
            userAgentDialog.Title = "User-agent:";

            //Set up event handlers to handle the user selection
            userAgentDialog.Loaded += new RoutedEventHandler(userAgentDialog_Loaded);
            userAgentDialog.Closed += new EventHandler(userAgentDialog_Closed);
        }

        private void userAgentDialog_Loaded(object sender, RoutedEventArgs e)
        {
            userAgentDialog.SelectedIndex = userAgentSelectedIndex;
            this.buttonUserAgent.DataContext = userAgentData[userAgentSelectedIndex];
        }

        private void userAgentDialog_Closed(object sender, EventArgs e)
        {
            userAgentSelectedIndex = userAgentDialog.SelectedIndex;
            this.buttonUserAgent.DataContext = userAgentData[userAgentSelectedIndex];
        }

        /// <summary>
        /// Same range check against userAgentData, which allows 0 to 7.
        /// </summary>
        public bool SetUserAgent(int index)
        {
            if (index >= 0 && index < userAgentData.Length)
            {
                userAgentSelectedIndex = index;
                this.buttonUserAgent.DataContext = userAgentData[userAgentSelectedIndex];
                return true;
            }
            else
                return false;
        }

        private void buttonColor_Click(object sender, RoutedEventArgs e)
        {
            backgroundDialog.Show();
        }

        private void InitBackgroundDialog()
        {
            backgroundViewModel = new DialogViewModel();

            // Before any selection, the whole page's DataContext is item 0, "Image".
            this.DataContext = backgroundViewModel.Items[backgroundSelectedIndex];

            backgroundDialog = new Phone.Controls.PickerBoxDialog();
            backgroundDialog.Title = "Background";
            // The style comes from the page's "Custom" resource, and the dialog lists ColorItem
            // objects.
            backgroundDialog.Style = Resources["Custom"] as Style;
            backgroundDialog.ItemSource = backgroundViewModel.Items;

            //Set up event handlers to handle the user selection
            backgroundDialog.Loaded += new RoutedEventHandler(backgroundDialog_Loaded);
            backgroundDialog.Closed += new EventHandler(backgroundDialog_Closed);
        }

        /// <summary>
        /// The valid range is 0 to Items.Count - 1, which is 0 to 2 with the three colours.
        /// </summary>
        public bool SetBackground(int index)
        {
            if (index >= 0 && index < backgroundViewModel.Items.Count)
            {
                backgroundSelectedIndex = index;

                this.DataContext = backgroundViewModel.Items[backgroundSelectedIndex];
                return true;
            }
            else
                return false;
        }

        private void backgroundDialog_Loaded(object sender, RoutedEventArgs e)
        {
            backgroundDialog.SelectedIndex = backgroundSelectedIndex;
            // SelectedItem is cast with as, so a non-ColorItem leaves the DataContext null.
            this.DataContext = backgroundDialog.SelectedItem as ColorItem;
        }

        private void backgroundDialog_Closed(object sender, EventArgs e)
        {
            backgroundSelectedIndex = backgroundDialog.SelectedIndex;
            this.DataContext = backgroundDialog.SelectedItem as ColorItem;
        }

        /// <summary>
        /// Brings the selected entry of a ListBox into view; the page's list Loaded handlers call
        /// it.
        /// </summary>
        private void ScrollListBox(object sender)
        {
            (sender as ListBox).ScrollIntoView((sender as ListBox).SelectedItem);
        }

        private void Types_Loaded(object sender, RoutedEventArgs e)
        {
            ScrollListBox(sender);
        }

        private void URLRoot_Loaded(object sender, RoutedEventArgs e)
        {
            ScrollListBox(sender);
        }

        private void UserAgent_Loaded(object sender, RoutedEventArgs e)
        {
            ScrollListBox(sender);
        }

        private void Depth_Loaded(object sender, RoutedEventArgs e)
        {
            ScrollListBox(sender);
        }

        /// <summary>
        /// true sets ApplicationIdleDetectionMode to Disabled, and false sets it to Enabled. An
        /// InvalidOperationException from the setter is ignored, which leaves the mode as it was.
        /// </summary>
        public static void SetLockScreenMode(bool disable)
        {
            IdleDetectionMode mode = IdleDetectionMode.Enabled;
            if (disable == true)
                mode = IdleDetectionMode.Disabled;
            try
            {
                PhoneApplicationService.Current.ApplicationIdleDetectionMode = mode;
            }
            catch (InvalidOperationException) { }
        }

        /// <summary>
        /// The mode is applied as soon as the box changes, not on navigation.
        /// </summary>
        private void LockScreen_Checked(object sender, RoutedEventArgs e)
        {
            SetLockScreenMode(true);
        }

        private void LockScreen_Unchecked(object sender, RoutedEventArgs e)
        {
            SetLockScreenMode(false);
        }

        /// <summary>
        /// Goes back only when back history exists; otherwise the click does nothing.
        /// </summary>
        private void Back_Click(object sender, RoutedEventArgs e)
        {
            if (NavigationService.CanGoBack == true)
                NavigationService.GoBack();
        }

        /// <summary>
        /// Filling only new instances means a page returned to in memory keeps its current control
        /// values instead of having them overwritten by settings.
        /// </summary>
        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            if (_isNewPageInstance == true)
            {
                /* This is a new instance, so the UI hasn't been loaded yet. 
                   Load the Application Settings into the UI. */
                ApplicationSettings.Instance.UpdatePageFromData(this);
            }
            _isNewPageInstance = false;
        }

        protected override void OnNavigatedFrom(NavigationEventArgs e)
        {
            // Every departure copies the controls into settings, but only non-back navigation also
            // caches them in the State dictionary.
            ApplicationSettings.Instance.UpdateDataFromPage(this);
            
            if (e.NavigationMode != NavigationMode.Back)
                ApplicationSettings.Instance.SaveInMemory();
        }

        private void Concurrency_Loaded(object sender, RoutedEventArgs e)
        {
            ScrollListBox(sender);
        }
    }

    /// <summary>
    /// Picker entry for the background, holding display text and a colour.
    /// </summary>
    public class ColorItem
    {
        public string Text { get; set; }
        public Color Color { get; set; }
    }

    public class DialogViewModel
    {
        public DialogViewModel()
        {
            // Three fixed options, whose order defines the stored Background index.
            Items = new List<ColorItem>()
            {
                new ColorItem(){Text = "Image", Color=Colors.LightGray},
                new ColorItem(){Text = "Black", Color=Colors.Black},
                new ColorItem(){Text = "Gray", Color=Colors.Gray}
            };
        }

        public List<ColorItem> Items { get; set; }
    }
}
