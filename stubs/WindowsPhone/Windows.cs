// Stand-in for Silverlight for Windows Phone's System.Windows core: elements, resources, the
// application, the UI thread's dispatcher and modal message boxes. It draws nothing.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;
using System.Threading;
using StandIn;

namespace System.Windows
{
    /// <summary>
    /// Imitates the Silverlight element tree as plain objects: children added through
    /// ChildCollection get their parent, inherit DataContext and refresh their one-way bindings,
    /// the dispatcher is a background thread draining a queue, and message boxes wait for the
    /// Screen answer that the host supplies.
    /// </summary>
    public enum Visibility { Visible, Collapsed }
    public enum HorizontalAlignment { Left, Center, Right, Stretch }
    public enum VerticalAlignment { Top, Center, Bottom, Stretch }
    public enum MessageBoxButton { OK, OKCancel }
    public enum MessageBoxResult { None = 0, OK = 1, Cancel = 2 }

    public class RoutedEventArgs : EventArgs
    {
    }

    public delegate void RoutedEventHandler(object sender, RoutedEventArgs e);

    public class DependencyObject
    {
    }

    public class UIElement : DependencyObject
    {
        public Visibility Visibility { get; set; }
    }

    public class ResourceDictionary : Dictionary<object, object>
    {
    }

    public class Setter
    {
        public string Property { get; set; }
        public object Value { get; set; }
    }

    public class Style
    {
        public List<Setter> Setters { get; } = new List<Setter>();
    }

    /// <summary>
    /// Holds what the stand-in needs of an element: its logical parent and children, names,
    /// resources, inherited DataContext and the one-way bindings that follow it.
    /// </summary>
    public class FrameworkElement : UIElement
    {
        internal FrameworkElement Parent;
        internal readonly List<FrameworkElement> LogicalChildren = new List<FrameworkElement>();
        internal Dictionary<string, object> NameScope;
        internal readonly List<KeyValuePair<PropertyInfo, System.Windows.Data.Binding>> Bindings =
            new List<KeyValuePair<PropertyInfo, System.Windows.Data.Binding>>();
        private object dataContext;
        private bool hasDataContext;

        public string Name { get; set; }
        /// <summary>
        /// Width and Height default to 0 here, where Silverlight's default is NaN, meaning
        /// automatic size.
        /// </summary>
        public double Width { get; set; }
        public double Height { get; set; }
        public HorizontalAlignment HorizontalAlignment { get; set; }
        public VerticalAlignment VerticalAlignment { get; set; }
        public Style Style { get; set; }
        public ResourceDictionary Resources { get; } = new ResourceDictionary();
        public event RoutedEventHandler Loaded;

        public object DataContext
        {
            get { return hasDataContext ? dataContext : Parent?.DataContext; }
            set
            {
                dataContext = value;
                hasDataContext = true;
                UpdateBindings();
            }
        }

        public object FindName(string name)
        {
            for (FrameworkElement e = this; e != null; e = e.Parent)
            {
                object found;
                if (e.NameScope != null && e.NameScope.TryGetValue(name, out found))
                    return found;
            }
            return null;
        }

        /// <summary>
        /// Measures and arranges nothing, unlike the real UpdateLayout.
        /// </summary>
        public void UpdateLayout()
        {
        }

        internal void Adopt(object child)
        {
            var element = child as FrameworkElement;
            if (element == null)
                return;
            element.Parent = this;
            LogicalChildren.Add(element);
            element.UpdateBindings();
        }

        internal void Disown(object child)
        {
            var element = child as FrameworkElement;
            if (element != null && LogicalChildren.Remove(element))
                element.Parent = null;
        }

        internal void UpdateBindings()
        {
            foreach (var binding in Bindings)
                binding.Key.SetValue(this, binding.Value.Evaluate(DataContext, binding.Key.PropertyType));
            foreach (var child in LogicalChildren.Where(c => !c.hasDataContext))
                child.UpdateBindings();
        }

        internal IEnumerable<FrameworkElement> Descendants()
        {
            return LogicalChildren.SelectMany(c => new[] { c }.Concat(c.Descendants()));
        }

        internal virtual void RaiseLoaded()
        {
            Loaded?.Invoke(this, new RoutedEventArgs());
            foreach (var child in LogicalChildren.ToList())
                child.RaiseLoaded();
        }

        /// <summary>
        /// What the element shows, for the host's show command; null for layout elements.
        /// </summary>
        internal virtual string Describe()
        {
            return null;
        }
    }

    /// <summary>
    /// A collection whose items become the owner's logical children.
    /// </summary>
    public class ChildCollection<T> : Collection<T>
    {
        private readonly FrameworkElement owner;

        internal ChildCollection(FrameworkElement owner)
        {
            this.owner = owner;
        }

        protected override void InsertItem(int index, T item)
        {
            base.InsertItem(index, item);
            owner.Adopt(item);
        }

        protected override void SetItem(int index, T item)
        {
            owner.Disown(this[index]);
            base.SetItem(index, item);
            owner.Adopt(item);
        }

        protected override void RemoveItem(int index)
        {
            owner.Disown(this[index]);
            base.RemoveItem(index);
        }

        protected override void ClearItems()
        {
            foreach (T item in this)
                owner.Disown(item);
            base.ClearItems();
        }
    }

    public class Application
    {
        public static Application Current { get; private set; }
        public ResourceDictionary Resources { get; } = new ResourceDictionary();
        public List<object> ApplicationLifetimeObjects { get; } = new List<object>();
        public UIElement RootVisual { get; set; }

        public Application()
        {
            Current = this;
            // The phone's theme resources that the pages name.
            Resources["PhoneDarkThemeVisibility"] = Visibility.Visible;
            Resources["PhoneChromeBrush"] = new Media.SolidColorBrush(Media.Color.FromArgb(255, 31, 31, 31));
            Resources["PhoneForegroundBrush"] = new Media.SolidColorBrush(Media.Colors.White);
            Resources["PhoneFontFamilyNormal"] = "Segoe WP";
            Resources["PhoneFontSizeNormal"] = 20.0;
            Resources["PhoneTextNormalStyle"] = new Style();
        }

        public static void LoadComponent(object component, Uri resourceLocator)
        {
            XamlLoader.Load(component, resourceLocator);
        }
    }

    public class Deployment
    {
        public static Deployment Current { get; internal set; }
        public Threading.Dispatcher Dispatcher { get; } = new Threading.Dispatcher();
    }

    /// <summary>
    /// Modal like the phone's: blocks its thread until the user answers ok or cancel.
    /// </summary>
    public static class MessageBox
    {
        public static MessageBoxResult Show(string messageBoxText)
        {
            return Show(messageBoxText, string.Empty, MessageBoxButton.OK);
        }

        public static MessageBoxResult Show(string messageBoxText, string caption, MessageBoxButton button)
        {
            var answer = new Screen.Answer { Text = messageBoxText };
            Screen.Print("MessageBox: " + caption + Environment.NewLine + messageBoxText + Environment.NewLine
                + (button == MessageBoxButton.OK ? "[ok]" : "[ok] [cancel]"));
            Screen.Message = answer;
            answer.Given.Wait();
            return answer.Result;
        }
    }
}

namespace System.Windows.Threading
{
    /// <summary>
    /// The UI thread: runs queued work in order; CheckAccess is true only on it.
    /// </summary>
    public class Dispatcher
    {
        private readonly System.Collections.Concurrent.BlockingCollection<Action> queue =
            new System.Collections.Concurrent.BlockingCollection<Action>();
        private readonly Thread thread;
        private int pending;

        internal Dispatcher()
        {
            thread = new Thread(Run) { IsBackground = true, Name = "UI" };
            thread.Start();
        }

        private void Run()
        {
            foreach (Action action in queue.GetConsumingEnumerable())
            {
                try
                {
                    action();
                }
                catch (Exception e)
                {
                    Screen.Print("Unhandled exception: " + e);
                }
                Interlocked.Decrement(ref pending);
            }
        }

        public bool CheckAccess()
        {
            return Thread.CurrentThread == thread;
        }

        /// <summary>
        /// Returns nothing, where the real BeginInvoke returns a DispatcherOperation, and an
        /// exception thrown by the action is printed rather than raised as
        /// Application.UnhandledException.
        /// </summary>
        public void BeginInvoke(Action action)
        {
            try
            {
                Interlocked.Increment(ref pending);
                queue.Add(action);
            }
            catch (InvalidOperationException)
            {
                // The application has ended; work queued afterwards is dropped as on the phone.
            }
        }

        /// <summary>
        /// True when no queued work is waiting or running.
        /// </summary>
        internal bool Idle
        {
            get { return pending == 0; }
        }

        internal void Shutdown()
        {
            queue.CompleteAdding();
        }
    }
}

namespace StandIn
{
    /// <summary>
    /// The stand-in phone's screen and user: where everything prints, and the message box or
    /// picker that waits for the user's answer.
    /// </summary>
    public static class Screen
    {
        public static System.IO.TextWriter Out = Console.Out;
        internal static volatile Answer Message;
        internal static volatile global::Phone.Controls.PickerBoxDialog Picker;

        public static void Print(string text)
        {
            lock (typeof(Screen))
            {
                Out.WriteLine(text);
                Out.Flush();
            }
        }

        internal class Answer
        {
            public string Text;
            public System.Windows.MessageBoxResult Result;
            public readonly ManualResetEventSlim Given = new ManualResetEventSlim();
        }
    }
}
