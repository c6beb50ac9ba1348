// Stand-in for Microsoft.Phone (frame, pages, Panorama, WebBrowser, PhoneApplicationService, tasks,
// licence), the Advertising SDK's AdControl, the unsupported TiltEffect and Phone.Controls'
// PickerBoxDialog and ListPicker. Plain: what the phone would open or show is printed.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using System.Xml.Linq;
using StandIn;

namespace Microsoft.Phone.Controls
{
    /// <summary>
    /// Imitates the phone shell without a screen: the frame builds each page from its embedded XAML
    /// on the dispatcher thread and stacks the previous page for Back, the browser only tracks
    /// addresses, the host raises the lifetime events while State is kept as serialized XML in
    /// isolated storage, and tasks, pickers and ads print to Screen.
    /// </summary>
    public class PhoneApplicationPage : Page
    {
    }

    /// <summary>
    /// Navigates to the page whose XAML the address names, keeping the pages left behind for Back.
    /// </summary>
    public class PhoneApplicationFrame : ContentControl
    {
        private readonly Stack<PhoneApplicationPage> backStack = new Stack<PhoneApplicationPage>();

        public bool CanGoBack
        {
            get { return backStack.Count > 0; }
        }

        public PhoneApplicationPage CurrentPage
        {
            get { return Content as PhoneApplicationPage; }
        }

        public bool Navigate(Uri source)
        {
            Deployment.Current.Dispatcher.BeginInvoke(() =>
            {
                var page = (PhoneApplicationPage)Activator.CreateInstance(XamlLoader.ClassOf(source));
                page.NavigationService = new NavigationService(this);
                if (CurrentPage != null)
                {
                    CurrentPage.NavigatedFrom(new NavigationEventArgs(source, NavigationMode.New));
                    backStack.Push(CurrentPage);
                }
                Show(page, new NavigationEventArgs(source, NavigationMode.New));
            });
            return true;
        }

        public void GoBack()
        {
            Deployment.Current.Dispatcher.BeginInvoke(() =>
            {
                PhoneApplicationPage page = backStack.Pop();
                CurrentPage.NavigatedFrom(new NavigationEventArgs(null, NavigationMode.Back));
                Show(page, new NavigationEventArgs(null, NavigationMode.Back));
            });
        }

        private void Show(PhoneApplicationPage page, NavigationEventArgs e)
        {
            Content = page;
            Screen.Print("Page: " + page.GetType().Name);
            page.NavigatedTo(e);
            page.RaiseLoaded();
        }
    }

    public class PanoramaItem : ContentControl
    {
        public object Header { get; set; }

        internal override string Describe()
        {
            return null;
        }
    }

    public class Panorama : ItemsControl
    {
        public object Title { get; set; }

        internal override string Describe()
        {
            return "'" + Title + "', background " + Background;
        }
    }

    /// <summary>
    /// A renderer, so it fetches and draws nothing: it keeps the addresses in its history and
    /// raises Navigated afterwards on the UI thread, as the real control does once a page loaded.
    /// </summary>
    public class WebBrowser : Control
    {
        private readonly List<Uri> history = new List<Uri>();
        private int position = -1;

        public bool IsScriptEnabled { get; set; }
        public event EventHandler<NavigationEventArgs> Navigated;

        public Uri Source
        {
            get { return position < 0 ? null : history[position]; }
        }

        public void Navigate(Uri uri)
        {
            history.RemoveRange(position + 1, history.Count - position - 1);
            history.Add(uri);
            GoTo(history.Count - 1);
        }

        /// <summary>
        /// A page from a string has no address: Navigated comes with a null Uri.
        /// </summary>
        public void NavigateToString(string html)
        {
            Navigate(null);
        }

        /// <summary>
        /// Only eval of "history.go(N)" is understood; any other script throws, as on a page
        /// without it.
        /// </summary>
        public object InvokeScript(string scriptName, params string[] args)
        {
            Match go = Regex.Match(args.Length == 1 ? args[0] : string.Empty, @"^\s*history\.go\((-?\d+)\);?\s*$");
            if (scriptName != "eval" || !go.Success)
                throw new InvalidOperationException("An unknown error has occurred. Error: 80020006.");
            int target = position + int.Parse(go.Groups[1].Value);
            if (target >= 0 && target < history.Count)
                GoTo(target);
            return null;
        }

        private void GoTo(int index)
        {
            position = index;
            Uri uri = history[index];
            Deployment.Current.Dispatcher.BeginInvoke(() =>
                Navigated?.Invoke(this, new NavigationEventArgs(uri, NavigationMode.New)));
        }

        internal override string Describe()
        {
            return position < 0 ? "blank" : Source == null ? "page from a string" : Source.AbsoluteUri;
        }
    }
}

namespace Microsoft.Phone.Shell
{
    public enum IdleDetectionMode { Enabled, Disabled }

    public class LaunchingEventArgs : EventArgs
    {
    }

    public class ActivatedEventArgs : EventArgs
    {
    }

    public class DeactivatedEventArgs : EventArgs
    {
    }

    public class ClosingEventArgs : EventArgs
    {
    }

    /// <summary>
    /// The application's lifetime events, which the host raises, and its transient State, which
    /// outlives deactivation in a file written with DataContractSerializer.
    /// </summary>
    public class PhoneApplicationService
    {
        internal const string StateFile = "PhoneApplicationState.xml";
        private IdleDetectionMode idleDetectionMode;

        public PhoneApplicationService()
        {
            Current = this;
            State = new Dictionary<string, object>();
        }

        public static PhoneApplicationService Current { get; private set; }
        public IDictionary<string, object> State { get; private set; }
        public event EventHandler<LaunchingEventArgs> Launching;
        public event EventHandler<ActivatedEventArgs> Activated;
        public event EventHandler<DeactivatedEventArgs> Deactivated;
        public event EventHandler<ClosingEventArgs> Closing;

        /// <summary>
        /// Once disabled, idle detection can't be enabled again while the application runs.
        /// </summary>
        public IdleDetectionMode ApplicationIdleDetectionMode
        {
            get { return idleDetectionMode; }
            set
            {
                if (idleDetectionMode == IdleDetectionMode.Disabled && value == IdleDetectionMode.Enabled)
                    throw new InvalidOperationException("Idle detection can't be enabled once disabled.");
                idleDetectionMode = value;
            }
        }

        internal void Launch()
        {
            Storage.DeleteFile(StateFile);
            Launching?.Invoke(this, new LaunchingEventArgs());
        }

        internal void Activate()
        {
            if (Storage.FileExists(StateFile))
            {
                using (Stream stream = Storage.OpenFile(StateFile, FileMode.Open))
                {
                    foreach (XElement entry in XElement.Load(stream).Elements())
                    {
                        var serializer = new DataContractSerializer(Type.GetType(entry.Attribute("Type").Value));
                        State[entry.Attribute("Key").Value] = serializer.ReadObject(
                            new MemoryStream(Encoding.UTF8.GetBytes(entry.Value)));
                    }
                }
            }
            Activated?.Invoke(this, new ActivatedEventArgs());
        }

        internal void Deactivate()
        {
            Deactivated?.Invoke(this, new DeactivatedEventArgs());
            var root = new XElement("State");
            foreach (var pair in State.Where(p => p.Value != null))
            {
                var data = new MemoryStream();
                new DataContractSerializer(pair.Value.GetType()).WriteObject(data, pair.Value);
                root.Add(new XElement("Entry", new XAttribute("Key", pair.Key),
                    new XAttribute("Type", pair.Value.GetType().AssemblyQualifiedName),
                    Encoding.UTF8.GetString(data.ToArray())));
            }
            using (Stream stream = Storage.CreateFile(StateFile))
                root.Save(stream);
        }

        internal void Close()
        {
            Closing?.Invoke(this, new ClosingEventArgs());
        }

        private static IsolatedStorageFile Storage
        {
            get { return IsolatedStorageFile.GetUserStoreForApplication(); }
        }
    }
}

namespace Microsoft.Phone.Tasks
{
    public class EmailComposeTask
    {
        public string To { get; set; }
        public string Subject { get; set; }

        /// <summary>
        /// Prints the address and subject, where the real task opens the mail composer.
        /// </summary>
        public void Show()
        {
            Screen.Print("E-mail: to " + To + ", subject '" + Subject + "'");
        }
    }

    public class MarketplaceDetailTask
    {
        /// <summary>
        /// Prints a line, where the real task opens the store's page for the application.
        /// </summary>
        public void Show()
        {
            Screen.Print("Marketplace: this application's page, to buy it");
        }
    }

    public class MarketplaceReviewTask
    {
        /// <summary>
        /// Prints a line, where the real task opens the store's review page.
        /// </summary>
        public void Show()
        {
            Screen.Print("Marketplace: review of this application");
        }
    }
}

namespace Microsoft.Phone.Marketplace
{
    /// <summary>
    /// The store's licence: trial, unpaid. Only a test's own call may set Paid.
    /// </summary>
    public class LicenseInformation
    {
        internal static bool Paid;

        public bool IsTrial()
        {
            return !Paid;
        }
    }
}

namespace Microsoft.Advertising.Mobile.UI
{
    /// <summary>
    /// Requests and shows no advert; the identifiers are kept only for the show command's
    /// description.
    /// </summary>
    public class AdControl : Control
    {
        public string AdUnitId { get; set; }
        public string ApplicationId { get; set; }

        internal override string Describe()
        {
            return "ad " + ApplicationId + "/" + AdUnitId;
        }
    }
}

namespace Microsoft.Unsupported
{
    /// <summary>
    /// The tilt animation is drawing, which the stand-in doesn't do.
    /// </summary>
    public static class TiltEffect
    {
        public static void SetIsTiltEnabled(DependencyObject element, bool value)
        {
        }
    }
}

namespace Phone.Controls
{
    public class ListPicker : ListBox
    {
    }

    /// <summary>
    /// Show() raises Loaded and prints the choices; the host's pick command chooses one and raises
    /// Closed.
    /// </summary>
    public class PickerBoxDialog : Control
    {
        public string Title { get; set; }
        public IEnumerable ItemSource { get; set; }
        public int SelectedIndex { get; set; }
        public event EventHandler Closed;

        public object SelectedItem
        {
            get { return ItemSource.Cast<object>().ElementAtOrDefault(SelectedIndex); }
        }

        public void Show()
        {
            RaiseLoaded();
            var text = new StringBuilder("Picker: " + Title);
            int index = 0;
            foreach (object item in ItemSource)
                text.Append(Environment.NewLine + (index == SelectedIndex ? "  * " : "    ") + index++ + " " + ListBox.FormatItem(item));
            Screen.Print(text.ToString());
            Screen.Picker = this;
        }

        internal void Pick(int index)
        {
            if (index < 0 || index >= ItemSource.Cast<object>().Count())
                throw new ArgumentOutOfRangeException(nameof(index));
            SelectedIndex = index;
            Screen.Picker = null;
            Closed?.Invoke(this, EventArgs.Empty);
        }
    }
}
