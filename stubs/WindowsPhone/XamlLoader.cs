// Stand-in for the phone's XAML reader (Application.LoadComponent): builds a component from the
// XAML embedded in the assembly that the address names.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Data;
using System.Xml.Linq;

namespace StandIn
{
    /// <summary>
    /// Builds an object tree from embedded XAML by reflection: Read finds the resource, Create maps
    /// an element to a type in the default or clr-namespace namespaces, Build sets attributes,
    /// events, bindings and property elements, and x:Name entries go into the scope that FindName
    /// searches.
    /// </summary>
    internal static class XamlLoader
    {
        private static readonly XNamespace X = "http://schemas.microsoft.com/winfx/2006/xaml";
        private static readonly string[] DefaultNamespaces = { "System.Windows.Controls", "System.Windows.Controls.Primitives", "System.Windows" };
        private static readonly string[] ContentProperties = { "Children", "Items", "Setters", "Content", "Child" };
        /// <summary>
        /// Only {Binding Path} with an optional StaticResource converter is recognized; Mode,
        /// ElementName and other markup extensions fall through as literal text, unlike the real
        /// parser.
        /// </summary>
        private static readonly Regex BindingPattern =
            new Regex(@"^\{Binding\s*([\w.]*)\s*(?:,\s*Converter=\{StaticResource\s+(\w+)\})?\s*\}$");

        /// <summary>
        /// "/Assembly;component/Page.xaml" is read from that assembly, "/Page.xaml" from the
        /// application's.
        /// </summary>
        private static XElement Read(Uri uri)
        {
            string path = uri.OriginalString.TrimStart('/');
            Assembly assembly = Application.Current.GetType().Assembly;
            int component = path.IndexOf(";component/", StringComparison.Ordinal);
            if (component >= 0)
            {
                assembly = Assembly.Load(path.Substring(0, component));
                path = path.Substring(component + ";component/".Length);
            }
            using (Stream stream = assembly.GetManifestResourceStream(path))
            {
                if (stream == null)
                    throw new InvalidOperationException("No XAML at " + uri);
                return XElement.Load(stream);
            }
        }

        /// <summary>
        /// The page class that the XAML's x:Class names.
        /// </summary>
        internal static Type ClassOf(Uri uri)
        {
            return TypeNamed(Read(uri).Attribute(X + "Class").Value);
        }

        internal static void Load(object component, Uri uri)
        {
            var scope = new Dictionary<string, object>();
            var element = component as FrameworkElement;
            if (element != null)
                element.NameScope = scope;
            Build(component, Read(uri), component, scope);
        }

        private static Type TypeNamed(params string[] fullNames)
        {
            Type type = fullNames.SelectMany(n => AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(n)))
                .FirstOrDefault(t => t != null);
            if (type == null)
                throw new InvalidOperationException("Unknown type " + fullNames[0]);
            return type;
        }

        private static object Create(XElement element, object component, Dictionary<string, object> scope)
        {
            string ns = element.Name.NamespaceName;
            IEnumerable<string> namespaces = ns.StartsWith("clr-namespace:") ? new[] { ns.Substring(14).Split(';')[0] } : DefaultNamespaces;
            object created = Activator.CreateInstance(TypeNamed(namespaces.Select(n => n + "." + element.Name.LocalName).ToArray()));
            Build(created, element, component, scope);
            return created;
        }

        private static void Build(object target, XElement element, object component, Dictionary<string, object> scope)
        {
            Type type = target.GetType();
            foreach (XAttribute attribute in element.Attributes().Where(a => !a.IsNamespaceDeclaration))
            {
                string name = attribute.Name.LocalName;
                if (attribute.Name == X + "Name")
                {
                    scope[attribute.Value] = target;
                    if (target is FrameworkElement)
                        ((FrameworkElement)target).Name = attribute.Value;
                }
                // Other x: attributes are the compiler's; attached properties are layout.
                if (attribute.Name.Namespace != XNamespace.None || name.Contains('.'))
                    continue;
                EventInfo handler = type.GetEvent(name);
                if (handler != null)
                {
                    handler.AddEventHandler(target, Delegate.CreateDelegate(handler.EventHandlerType, component, attribute.Value));
                    continue;
                }
                PropertyInfo property = type.GetProperty(name);
                // Unknown or read-only attributes are skipped silently, where the real parser
                // raises a XamlParseException.
                if (property == null || !property.CanWrite)
                    continue;
                Match binding = BindingPattern.Match(attribute.Value);
                if (binding.Success)
                {
                    var converter = binding.Groups[2].Success ? (IValueConverter)Resource(binding.Groups[2].Value, component) : null;
                    ((FrameworkElement)target).Bindings.Add(new KeyValuePair<PropertyInfo, Binding>(property,
                        new Binding { Path = binding.Groups[1].Value, Converter = converter }));
                    continue;
                }
                try
                {
                    property.SetValue(target, attribute.Value.StartsWith("{StaticResource ")
                        ? Resource(attribute.Value.Substring(16).TrimEnd('}').Trim(), component)
                        : Convert(attribute.Value, property.PropertyType));
                }
                catch (Exception e) when (e is FormatException || e is InvalidCastException || e is ArgumentException)
                {
                    // A value the stand-in can't convert, such as a brush or layout it doesn't
                    // draw, is left out.
                }
            }
            foreach (XElement child in element.Elements())
            {
                int dot = child.Name.LocalName.IndexOf('.');
                if (dot < 0)
                {
                    AddContent(target, Create(child, component, scope));
                    continue;
                }
                PropertyInfo property = type.GetProperty(child.Name.LocalName.Substring(dot + 1));
                if (property == null)
                    continue;
                object collection = property.GetValue(target);
                foreach (XElement item in child.Elements())
                {
                    object value = Create(item, component, scope);
                    if (collection is ResourceDictionary)
                        ((ResourceDictionary)collection)[item.Attribute(X + "Key").Value] = value;
                    else
                        ((IList)collection).Add(value);
                }
            }
        }

        private static void AddContent(object target, object content)
        {
            // The content property is taken from a fixed list of names rather than from
            // ContentPropertyAttribute, and a type with none of them throws from First.
            PropertyInfo property = ContentProperties.Select(n => target.GetType().GetProperty(n)).First(p => p != null);
            if (typeof(IList).IsAssignableFrom(property.PropertyType))
                ((IList)property.GetValue(target)).Add(content);
            else
                property.SetValue(target, content);
        }

        /// <summary>
        /// Looked up in the component's resources, then in the application's.
        /// </summary>
        private static object Resource(string key, object component)
        {
            var resources = component is Application ? ((Application)component).Resources : ((FrameworkElement)component).Resources;
            object value;
            if (resources.TryGetValue(key, out value) || Application.Current.Resources.TryGetValue(key, out value))
                return value;
            throw new InvalidOperationException("No resource named " + key);
        }

        private static object Convert(string value, Type type)
        {
            type = Nullable.GetUnderlyingType(type) ?? type;
            if (type.IsEnum)
                return Enum.Parse(type, value);
            return type == typeof(object) ? value : System.Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        }
    }
}
