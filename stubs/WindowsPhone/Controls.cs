// Stand-in for Silverlight for Windows Phone's controls, media, data binding, input and navigation
// types: the members the app's code and XAML use. Nothing is drawn; Describe() tells the host's
// show command what a control displays.
using System;
using System.Collections;
using System.Linq;
using System.Reflection;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace System.Windows.Controls
{
    public delegate void TextChangedEventHandler(object sender, TextChangedEventArgs e);

    public class TextChangedEventArgs : RoutedEventArgs
    {
    }

    public class Control : FrameworkElement
    {
        public Brush Background { get; set; }
        public bool IsEnabled { get; set; } = true;

        internal string Flags()
        {
            return IsEnabled ? string.Empty : " (disabled)";
        }
    }

    public class ContentControl : Control
    {
        private object content;

        public object Content
        {
            get { return content; }
            set
            {
                Disown(content);
                content = value;
                Adopt(value);
            }
        }

        internal override string Describe()
        {
            return "'" + (Content is FrameworkElement ? string.Empty : Content) + "'" + Flags();
        }
    }

    public class UserControl : ContentControl
    {
    }

    public class ScrollViewer : ContentControl
    {
        internal override string Describe()
        {
            return null;
        }
    }

    public class Page : UserControl
    {
        public Navigation.NavigationService NavigationService { get; internal set; }

        protected virtual void OnNavigatedTo(Navigation.NavigationEventArgs e)
        {
        }

        protected virtual void OnNavigatedFrom(Navigation.NavigationEventArgs e)
        {
        }

        internal void NavigatedTo(Navigation.NavigationEventArgs e)
        {
            OnNavigatedTo(e);
        }

        internal void NavigatedFrom(Navigation.NavigationEventArgs e)
        {
            OnNavigatedFrom(e);
        }
    }

    public class Button : ButtonBase
    {
    }

    public class ListBoxItem : ContentControl
    {
    }

    public class CheckBox : ToggleButton
    {
    }

    /// <summary>
    /// Checking one radio button unchecks the others of its GroupName on the same page.
    /// </summary>
    public class RadioButton : ToggleButton
    {
        public string GroupName { get; set; }

        protected override void OnChecked()
        {
            FrameworkElement root = this;
            // Grouping differs from Silverlight, where buttons with no GroupName form a group with
            // the others of the same parent panel. Here a null GroupName matches every other radio
            // button with a null GroupName anywhere under the topmost ancestor.
            while (root.Parent != null)
                root = root.Parent;
            foreach (var other in root.Descendants().OfType<RadioButton>())
                if (other != this && other.GroupName == GroupName)
                    other.IsChecked = false;
        }
    }

    public class TextBlock : FrameworkElement
    {
        public string Text { get; set; }

        internal override string Describe()
        {
            return "\"" + Text + "\"" + (Visibility == Visibility.Collapsed ? " (hidden)" : string.Empty);
        }
    }

    public class TextBox : Control
    {
        private string text = string.Empty;

        public event TextChangedEventHandler TextChanged;
        public event Input.KeyEventHandler KeyDown;

        public string Text
        {
            get { return text; }
            set
            {
                text = value ?? string.Empty;
                // TextChanged is raised on every set, even when the text is unchanged, whereas
                // Silverlight raises it only when the text actually changes.
                TextChanged?.Invoke(this, new TextChangedEventArgs());
            }
        }

        internal void RaiseKeyDown(Input.Key key)
        {
            KeyDown?.Invoke(this, new Input.KeyEventArgs { Key = key });
        }

        internal override string Describe()
        {
            return "[" + Text + "]" + Flags();
        }
    }

    public class Image : FrameworkElement
    {
        public ImageSource Source { get; set; }

        internal override string Describe()
        {
            return "image " + Source;
        }
    }

    public class Panel : FrameworkElement
    {
        public Panel()
        {
            Children = new ChildCollection<UIElement>(this);
        }

        public ChildCollection<UIElement> Children { get; }
        public Brush Background { get; set; }
    }

    public class Grid : Panel
    {
    }

    public class StackPanel : Panel
    {
    }

    public class ItemsControl : Control
    {
        public ItemsControl()
        {
            Items = new ChildCollection<object>(this);
        }

        public ChildCollection<object> Items { get; }
        public IEnumerable ItemsSource { get; set; }
    }

    /// <summary>
    /// SelectedIndex is checked against Items and throws outside -1 to Count - 1.
    /// </summary>
    public class ListBox : ItemsControl
    {
        private int selectedIndex = -1;

        public int SelectedIndex
        {
            get { return selectedIndex; }
            set
            {
                // In Silverlight a ListBox's Items hold the ItemsSource entries once ItemsSource
                // is set. Here Items is a separate collection, so with ItemsSource in use, this
                // range check and SelectedItem ignore the bound items.
                if (value < -1 || value >= Items.Count)
                    throw new ArgumentOutOfRangeException(nameof(value));
                selectedIndex = value;
            }
        }

        public object SelectedItem
        {
            get { return selectedIndex < 0 ? null : Items[selectedIndex]; }
        }

        /// <summary>
        /// Empty here; a Silverlight ListBox scrolls the item into view.
        /// </summary>
        public void ScrollIntoView(object item)
        {
        }

        internal override string Describe()
        {
            var items = (ItemsSource ?? Items).Cast<object>().ToList();
            string text = items.Count + " items" + Flags();
            for (int i = 0; i < items.Count; i++)
                text += Environment.NewLine + (i == selectedIndex ? "  * " : "    ") + FormatItem(items[i]);
            return text;
        }

        /// <summary>
        /// A list item shows its content; other items, such as a dictionary's pairs, show the
        /// public properties of their value.
        /// </summary>
        internal static string FormatItem(object item)
        {
            if (item is ContentControl)
                return string.Format("{0}", ((ContentControl)item).Content);
            PropertyInfo value = item == null ? null : item.GetType().GetProperty("Value");
            if (value != null && item.GetType().Name.StartsWith("KeyValuePair"))
                item = value.GetValue(item);
            if (item == null || item is string || item.GetType().IsPrimitive)
                return string.Format("{0}", item);
            return string.Join(", ", item.GetType().GetProperties().Select(p => p.Name + ": " + p.GetValue(item)));
        }
    }
}

namespace System.Windows.Controls.Primitives
{
    public class ButtonBase : ContentControl
    {
        public event RoutedEventHandler Click;

        internal void RaiseClick()
        {
            // Click handlers run before OnClick, so a ToggleButton's handler sees IsChecked before
            // it flips. In Silverlight the toggle happens first, and Click handlers see the new
            // state.
            Click?.Invoke(this, new RoutedEventArgs());
            OnClick();
        }

        internal virtual void OnClick()
        {
        }
    }

    /// <summary>
    /// IsChecked raises Checked or Unchecked when it changes.
    /// </summary>
    public class ToggleButton : ButtonBase
    {
        private bool? isChecked = false;

        public event RoutedEventHandler Checked;
        public event RoutedEventHandler Unchecked;

        public bool? IsChecked
        {
            get { return isChecked; }
            set
            {
                if (isChecked == value)
                    return;
                isChecked = value;
                if (value == true)
                {
                    OnChecked();
                    Checked?.Invoke(this, new RoutedEventArgs());
                }
                else
                    Unchecked?.Invoke(this, new RoutedEventArgs());
            }
        }

        protected virtual void OnChecked()
        {
        }

        internal override void OnClick()
        {
            IsChecked = this is RadioButton || IsChecked != true;
        }

        internal override string Describe()
        {
            return (IsChecked == true ? "[x] " : "[ ] ") + base.Describe();
        }
    }

    public class Popup : FrameworkElement
    {
        private UIElement child;

        public bool IsOpen { get; set; }

        public UIElement Child
        {
            get { return child; }
            set
            {
                Disown(child);
                child = value;
                Adopt(value);
            }
        }

        internal override string Describe()
        {
            return IsOpen ? "open" : "closed";
        }
    }
}

namespace System.Windows.Media
{
    public struct Color
    {
        public byte A { get; set; }
        public byte R { get; set; }
        public byte G { get; set; }
        public byte B { get; set; }

        public static Color FromArgb(byte a, byte r, byte g, byte b)
        {
            return new Color { A = a, R = r, G = g, B = b };
        }

        public override string ToString()
        {
            return string.Format("#{0:X2}{1:X2}{2:X2}{3:X2}", A, R, G, B);
        }
    }

    public static class Colors
    {
        public static Color Black { get { return Color.FromArgb(255, 0, 0, 0); } }
        public static Color Gray { get { return Color.FromArgb(255, 128, 128, 128); } }
        public static Color LightGray { get { return Color.FromArgb(255, 211, 211, 211); } }
        public static Color White { get { return Color.FromArgb(255, 255, 255, 255); } }
    }

    public class Brush
    {
    }

    public class SolidColorBrush : Brush
    {
        public SolidColorBrush()
        {
        }

        public SolidColorBrush(Color color)
        {
            Color = color;
        }

        public Color Color { get; set; }

        public override string ToString()
        {
            return "color " + Color;
        }
    }

    public class ImageSource
    {
    }

    public class ImageBrush : Brush
    {
        public ImageSource ImageSource { get; set; }

        public override string ToString()
        {
            return "image " + ImageSource;
        }
    }
}

namespace System.Windows.Media.Imaging
{
    public class BitmapImage : ImageSource
    {
        public BitmapImage(Uri uriSource)
        {
            UriSource = uriSource;
        }

        public Uri UriSource { get; set; }

        public override string ToString()
        {
            return UriSource.OriginalString;
        }
    }
}

namespace System.Windows.Data
{
    public interface IValueConverter
    {
        object Convert(object value, Type targetType, object parameter, Globalization.CultureInfo culture);
        object ConvertBack(object value, Type targetType, object parameter, Globalization.CultureInfo culture);
    }

    /// <summary>
    /// One way from the element's DataContext: the context itself, or its property Path, through
    /// the Converter when there is one.
    /// </summary>
    public class Binding
    {
        public string Path { get; set; }
        public IValueConverter Converter { get; set; }

        internal object Evaluate(object source, Type targetType)
        {
            object value = source;
            // Path is read as a single property name, with no dotted or indexed paths as in
            // Silverlight. A name the source lacks makes GetProperty return null and this line
            // throw, where a Silverlight binding fails silently.
            if (!string.IsNullOrEmpty(Path) && source != null)
                value = source.GetType().GetProperty(Path).GetValue(source);
            else if (!string.IsNullOrEmpty(Path))
                value = null;
            if (Converter != null)
                value = Converter.Convert(value, targetType, null, Globalization.CultureInfo.CurrentCulture);
            return value;
        }
    }
}

namespace System.Windows.Input
{
    public enum Key { None, Enter, Escape, Space, Back }

    public delegate void KeyEventHandler(object sender, KeyEventArgs e);

    public class KeyEventArgs : RoutedEventArgs
    {
        public Key Key { get; internal set; }
    }
}

namespace System.Windows.Navigation
{
    public enum NavigationMode { New, Back, Forward, Refresh }

    public class NavigationEventArgs : EventArgs
    {
        public NavigationEventArgs(Uri uri, NavigationMode mode)
        {
            Uri = uri;
            NavigationMode = mode;
        }

        public Uri Uri { get; }
        public NavigationMode NavigationMode { get; }
    }

    public class NavigationService
    {
        private readonly Microsoft.Phone.Controls.PhoneApplicationFrame frame;

        internal NavigationService(Microsoft.Phone.Controls.PhoneApplicationFrame frame)
        {
            this.frame = frame;
        }

        public bool CanGoBack
        {
            get { return frame.CanGoBack; }
        }

        public bool Navigate(Uri source)
        {
            return frame.Navigate(source);
        }

        public void GoBack()
        {
            frame.GoBack();
        }
    }
}
