/*
 * Holds one process-wide SettingsData object and moves it between three places: the SettingsPage
 * controls, the phone application's State dictionary, and a binary file in isolated storage. The
 * page pushes values in with UpdateDataFromPage and pulls them out with UpdatePageFromData.
 * ReadFromMemoryOrDisk loads the data on start or resume, and prefers State over the file. The
 * Initialized flag ties these together: Save and SaveInMemory do nothing until a restore or read
 * has set it, and ReadFromMemoryOrDisk loads only while it is still false. A single static lock
 * guards creation of the instance, Restore, and both bulk copies between page and settings.
 */
using System;
using System.IO.IsolatedStorage;
using System.IO;
using Microsoft.Phone.Shell;

namespace ImageDownloaderSettings
{
    #region isolated storage

    public class ApplicationSettings
    {
        /// <summary>
        /// Set true by Restore and by every path through Read. It gates SaveInMemory and Save, and
        /// stops ReadFromMemoryOrDisk from loading a second time.
        /// </summary>
        public volatile bool Initialized;

        /// <summary>
        /// Shared lock for instance creation, Restore and both page copies, so a restore cannot
        /// swap the settings object partway through a copy.
        /// </summary>
        private static object syncRoot = new Object();
        public static volatile ApplicationSettings instance;

        private static string FileName = "settings.xml";
        /// <summary>
        /// Key under which the SettingsData object is kept in
        /// PhoneApplicationService.Current.State.
        /// </summary>
        private static string Key = "ApplicationSettings";

        private SettingsData settings;
        public SettingsData Settings { get { return settings; } }

        private ApplicationSettings()
        {
            // A fresh SettingsData stays in use until Restore replaces it, so its initial values
            // are what the page shows if nothing is restored.
            settings = new SettingsData();
        }

        public static ApplicationSettings Instance
        {
            get
            {
                // Double-checked creation: the unlocked test skips the lock once the instance
                // exists, and the second test inside the lock stops two threads that both saw null
                // from each building an instance.
                if (instance == null)
                {
                    lock (syncRoot)
                    {
                        if (instance == null)
                            instance = new ApplicationSettings();
                    }
                }
                return instance;
            }
        }

        /// <summary>
        /// Replaces the whole settings object rather than copying its fields, and marks loading as
        /// done so later saves are allowed.
        /// </summary>
        public void Restore(SettingsData applicationSettings)
        {
            lock (syncRoot)
            {
                this.settings = applicationSettings;
                Initialized = true;
            }
        }

        /// <summary>
        /// Copies control values into settings and falls back to SettingsData defaults for invalid
        /// input. Sizes must parse to a positive int: "abc" or "0" gives the default, while "120"
        /// gives 120.
        /// </summary>
        public void UpdateDataFromPage(SettingsPage page)
        {
            lock (syncRoot)
            {
                int temp;
                if (!int.TryParse(page.MinimumWidth.Text, out temp))
                    settings.MinimumWidth = SettingsData.DefaultWidth;
                else if (temp <= 0)
                    settings.MinimumWidth = SettingsData.DefaultWidth;
                else
                    settings.MinimumWidth = temp;

                if (!int.TryParse(page.MinimumHeight.Text, out temp))
                    settings.MinimumHeight = SettingsData.DefaultHeight;
                else if (temp <= 0)
                    settings.MinimumHeight = SettingsData.DefaultHeight;
                else
                    settings.MinimumHeight = temp;
                
                // A selected index of -1 means nothing is chosen, so the default is stored
                // instead.
                if (page.Types.SelectedIndex >= 0)
                    settings.Types = page.Types.SelectedIndex;
                else
                    settings.Types = SettingsData.DefaultTypes;
                
                if (page.DepthSelectedIndex >= 0)
                    settings.Depth = page.DepthSelectedIndex;
                else
                    settings.Depth = SettingsData.DefaultDepth;

                if (page.URLRoot.SelectedIndex >= 0)
                    settings.Root = page.URLRoot.SelectedIndex;
                else
                    settings.Root = SettingsData.DefaultRoot;

                if (page.userAgentSelectedIndex >= 0)
                    settings.UserAgent = page.userAgentSelectedIndex;
                else
                    settings.UserAgent = SettingsData.DefaultUserAgent;

                if (page.backgroundSelectedIndex >= 0)
                    settings.Background = page.backgroundSelectedIndex;
                else
                    settings.Background = SettingsData.DefaultBackground;

                // IsChecked is a nullable bool, and .Value needs each of these checkboxes to hold
                // true or false.
                settings.Gif = page.Gif.IsChecked.Value;
                settings.Png = page.Png.IsChecked.Value;
                settings.Jpg = page.Jpg.IsChecked.Value;
                settings.Bmp = page.Bmp.IsChecked.Value;

                settings.LockScreen = page.LockScreen.IsChecked.Value;
                settings.AllowCellular = page.AllowCellular.IsChecked.Value;
                settings.AllowBattery = page.AllowBattery.IsChecked.Value;
                // The Confirm checkbox is what feeds DelayStart.
                settings.DelayStart = page.Confirm.IsChecked.Value;

                // Only indices 0 to 4 are kept; any other value, including -1, becomes
                // DefaultConcurrency.
                if (page.Concurrency.SelectedIndex >= 0
                    && page.Concurrency.SelectedIndex <= 4)
                    settings.Concurrency = page.Concurrency.SelectedIndex;
                else
                    settings.Concurrency = SettingsData.DefaultConcurrency;

                // The two radio options collapse to one int: SavedPictures checked stores
                // EnumSavedPictures, and anything else stores EnumCameraRoll.
                if (page.SavedPictures.IsChecked.Value)
                    settings.SaveTo = (int)SettingsData.SaveTargets.EnumSavedPictures;
                else
                    settings.SaveTo = (int)SettingsData.SaveTargets.EnumCameraRoll;
            }
        }
        
        /// <summary>
        /// Copies settings into the page controls. Where the page cannot show a stored value, the
        /// page's current value is written back into settings so both sides agree afterwards.
        /// </summary>
        public void UpdatePageFromData(SettingsPage page)
        {
            lock (syncRoot)
            {
                page.MinimumWidth.Text = String.Format("{0}", settings.MinimumWidth);
                page.MinimumHeight.Text = String.Format("{0}", settings.MinimumHeight);

                // If assigning the stored index throws, the control keeps its index and that index
                // replaces the stored one.
                try
                {
                    page.Types.SelectedIndex = settings.Types;
                }
                catch (Exception) { settings.Types = page.Types.SelectedIndex; }

                page.Gif.IsChecked = settings.Gif;
                page.Png.IsChecked = settings.Png;
                page.Jpg.IsChecked = settings.Jpg;
                page.Bmp.IsChecked = settings.Bmp;

                page.LockScreen.IsChecked = settings.LockScreen;
                page.AllowCellular.IsChecked = settings.AllowCellular;
                page.AllowBattery.IsChecked = settings.AllowBattery;

                // SetDepth rejects indices outside DepthData, such as 11 or -1. The page's current
                // index (initially 1) is then copied back into settings.
                if (!page.SetDepth(Settings.Depth))
                    settings.Depth = page.DepthSelectedIndex;

                try
                {
                    page.URLRoot.SelectedIndex = settings.Root;
                }
                catch (Exception)
                {
                    settings.Root = page.URLRoot.SelectedIndex;
                }

                try
                {
                    page.Concurrency.SelectedIndex = settings.Concurrency;
                }
                catch (Exception)
                {
                    settings.Concurrency = page.Concurrency.SelectedIndex;
                }

                // Any stored value other than EnumSavedPictures, including unknown ones, is shown
                // and re-stored as EnumCameraRoll.
                if (settings.SaveTo == (int)SettingsData.SaveTargets.EnumSavedPictures)
                {
                    page.SavedPictures.IsChecked = true;
                    page.CameraRoll.IsChecked = false;
                }
                else
                {
                    page.SavedPictures.IsChecked = false;
                    page.CameraRoll.IsChecked = true;
                    settings.SaveTo = (int)SettingsData.SaveTargets.EnumCameraRoll;
                }

                page.Confirm.IsChecked = settings.DelayStart;

                // SetUserAgent and SetBackground return false for out-of-range indices, and in
                // that case the page's current index is saved back.
                if (!page.SetUserAgent(settings.UserAgent))
                    settings.UserAgent = page.userAgentSelectedIndex;

                if (!page.SetBackground(settings.Background))
                    settings.Background = page.backgroundSelectedIndex;
            }
        }

        /// <summary>
        /// Caches the live settings object in the phone's State dictionary. Nothing is cached until
        /// Initialized is set.
        /// </summary>
        public void SaveInMemory()
        {
            if (Initialized == true)
                PhoneApplicationService.Current.State[Key] = this.Settings;
        }

        /// <summary>
        /// Loads settings only once. A State entry left from an earlier deactivation wins;
        /// otherwise the isolated-storage file is read. Either way, the lock-screen mode is then
        /// applied from the loaded LockScreen value.
        /// </summary>
        public void ReadFromMemoryOrDisk()
        {
            if (Initialized == false)
            {
                if (PhoneApplicationService.Current.State.ContainsKey(Key))
                {
                    Restore(PhoneApplicationService.Current.State[Key] as SettingsData);
                }
                else
                {
                    Read();
                }
                SettingsPage.SetLockScreenMode(Settings.LockScreen);
            }
        }

        public void Save()
        {
            if (Initialized == true)
            {
                // OpenOrCreate with write access creates the file on the first save. The
                // serializer writes Instance.Settings, the singleton's settings.
                using (IsolatedStorageFileStream isoStream = Storage.IsoStore.OpenFile(FileName, FileMode.OpenOrCreate, FileAccess.Write))
                {
                    CustomBinarySerializer serializer = new CustomBinarySerializer(typeof(SettingsData));
                    serializer.WriteObject(isoStream, Instance.Settings);
                }
            }
        }

        /// <summary>
        /// Deserializes the settings file through Restore. Initialized ends true whether the file
        /// is missing, reads successfully or fails to deserialize. On failure the exception is
        /// swallowed and the current settings stay in use.
        /// </summary>
        public void Read()
        {
            if (Storage.IsoStore.FileExists(FileName))
            {
                using (IsolatedStorageFileStream isoStream = Storage.IsoStore.OpenFile(FileName, FileMode.Open, FileAccess.Read))
                {
                    try
                    {
                        CustomBinarySerializer serializer = new CustomBinarySerializer(typeof(SettingsData));
                        Instance.Restore((SettingsData)serializer.ReadObject(isoStream));
                    }
                    catch (Exception) { }
                    finally
                    {
                        Initialized = true;
                    }
                }
            }
            else
            {
                Initialized = true;
            }
        }
    }

    #endregion
}
