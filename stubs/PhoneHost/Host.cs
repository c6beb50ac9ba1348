// The phone's part for the app: starts it on a UI thread, raises its lifetime events and turns the
// user's commands into touches on the current page.
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Microsoft.Advertising.Mobile.UI;
using Microsoft.Phone.BackgroundTransfer;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;

namespace StandIn
{
    public class Host
    {
        public PhoneApplicationFrame Frame { get; private set; }

        /// <summary>
        /// Launches the application, or activates it from the State that deactivation kept, and
        /// navigates to its first page. Transfers outlive the application as on the phone.
        /// </summary>
        public void Start(bool activate)
        {
            BackgroundTransferService.Restart();
            Screen.Message = null;
            Screen.Picker = null;
            Deployment.Current = new Deployment();
            OnUi(() =>
            {
                var app = new ImageDownloader.App();
                Frame = (PhoneApplicationFrame)app.RootVisual;
                if (activate)
                    PhoneApplicationService.Current.Activate();
                else
                    PhoneApplicationService.Current.Launch();
                Frame.Navigate(new Uri("/MainPage.xaml", UriKind.Relative));
            });
        }

        /// <summary>
        /// Runs one command; false once the application has ended.
        /// </summary>
        public bool Execute(string line)
        {
            string[] words = line.Trim().Split(new[] { ' ' }, 3, StringSplitOptions.RemoveEmptyEntries);
            string command = words.Length > 0 ? words[0] : string.Empty;
            string name = words.Length > 1 ? words[1] : string.Empty;
            string argument = words.Length > 2 ? words[2] : string.Empty;
            try
            {
                switch (command)
                {
                    case "":
                        return true;
                    case "quit":
                        End();
                        return false;
                    case "ok":
                    case "cancel":
                        Screen.Answer answer = Screen.Message;
                        if (answer == null)
                            throw new InvalidOperationException("No message box is open.");
                        answer.Result = command == "ok" ? MessageBoxResult.OK : MessageBoxResult.Cancel;
                        Screen.Message = null;
                        answer.Given.Set();
                        Settle();
                        return true;
                    case "wait":
                        DateTime until = DateTime.Now.AddSeconds(double.Parse(name));
                        while (DateTime.Now < until && Screen.Message == null && Screen.Picker == null)
                            Thread.Sleep(50);
                        return true;
                    case "show":
                        if (Screen.Message != null)
                            Show();
                        else
                            OnUi(Show);
                        return true;
                }
                if (Screen.Message != null)
                    throw new InvalidOperationException("A message box waits: answer ok or cancel.");
                switch (command)
                {
                    case "tap":
                        OnUi(() => Tap(Named<FrameworkElement>(name)));
                        break;
                    case "type":
                        // Text is set in one step, so the page sees a single change rather than
                        // one per keystroke as typing on the phone's keyboard would give.
                        OnUi(() => Named<TextBox>(name).Text = argument);
                        break;
                    case "key":
                        OnUi(() => Named<TextBox>(name).RaiseKeyDown((System.Windows.Input.Key)Enum.Parse(typeof(System.Windows.Input.Key), argument, true)));
                        break;
                    case "check":
                    case "uncheck":
                        OnUi(() => Named<ToggleButton>(name).IsChecked = command == "check");
                        break;
                    case "select":
                        OnUi(() => Named<ListBox>(name).SelectedIndex = int.Parse(argument));
                        break;
                    case "pick":
                        OnUi(() =>
                        {
                            if (Screen.Picker == null)
                                throw new InvalidOperationException("No picker is open.");
                            Screen.Picker.Pick(int.Parse(name));
                        });
                        break;
                    case "back":
                        bool closing = false;
                        OnUi(() =>
                        {
                            if (Frame.CanGoBack)
                                Frame.GoBack();
                            else
                            {
                                closing = true;
                                PhoneApplicationService.Current.Close();
                            }
                        });
                        if (closing)
                            End();
                        return !closing;
                    case "deactivate":
                        // Deactivation ends this process, so the application can never resume from
                        // memory as a dormant phone application can; a later run with --activate
                        // builds it anew.
                        OnUi(() => PhoneApplicationService.Current.Deactivate());
                        End();
                        return false;
                    default:
                        throw new InvalidOperationException("Unknown command: " + command);
                }
            }
            catch (Exception e)
            {
                Screen.Print("Error: " + e.Message);
            }
            return true;
        }

        /// <summary>
        /// Runs the action on the UI thread and waits until it and the work it queued are done,
        /// or a message box waits for the user. An exception from the action is rethrown here.
        /// </summary>
        public void OnUi(Action action)
        {
            Exception error = null;
            Deployment.Current.Dispatcher.BeginInvoke(() =>
            {
                try
                {
                    action();
                }
                catch (Exception e)
                {
                    error = e;
                }
            });
            Settle();
            if (error != null)
                throw error;
        }

        private void Settle()
        {
            DateTime until = DateTime.Now.AddSeconds(30);
            while (!Deployment.Current.Dispatcher.Idle && Screen.Message == null && DateTime.Now < until)
                Thread.Sleep(10);
        }

        private void End()
        {
            Deployment.Current.Dispatcher.Shutdown();
        }

        private T Named<T>(string name) where T : class
        {
            T element = Frame.CurrentPage.FindName(name) as T;
            if (element == null)
                throw new ArgumentException("No " + typeof(T).Name + " named '" + name + "' on this page.");
            return element;
        }

        private static void Tap(FrameworkElement element)
        {
            var button = element as ButtonBase;
            if (button == null)
                throw new ArgumentException(element.Name + " can't be tapped.");
            // A disabled button throws an error here, while on the phone a tap on a disabled
            // button is simply ignored.
            if (!button.IsEnabled)
                throw new InvalidOperationException(element.Name + " is disabled.");
            button.RaiseClick();
        }

        /// <summary>
        /// Prints the current page's named elements with what they show, then any open message box
        /// or picker.
        /// </summary>
        private void Show()
        {
            PhoneApplicationPage page = Frame.CurrentPage;
            var lines = new List<string> { "Page: " + page.GetType().Name };
            foreach (FrameworkElement element in page.Descendants())
            {
                string text = element.Describe();
                if (text != null && (element.Name != null || element is AdControl))
                    lines.Add((element.Name ?? element.GetType().Name) + ": " + text);
            }
            if (Screen.Message != null)
                lines.Add("Message box open: " + Screen.Message.Text);
            if (Screen.Picker != null)
                lines.Add("Picker open: " + Screen.Picker.Title);
            Screen.Print(string.Join(Environment.NewLine, lines));
        }
    }
}
