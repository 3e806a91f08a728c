/*
 * Stand-in for Silverlight's markup reader behind Application.LoadComponent: reads a page's
 * embedded .xaml, creates each element, sets attributes as properties, hooks attributes that name
 * events to the component's methods, fills property elements and children, and registers names.
 */
using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;

namespace System.Windows
{
    internal static class XamlLoader
    {
        private static readonly XNamespace X = "http://schemas.microsoft.com/winfx/2006/xaml";
        private const string Presentation = "http://schemas.microsoft.com/winfx/2006/xaml/presentation";

        internal static void Load(object component, Uri resourceLocator)
        {
            using (Stream stream = component.GetType().Assembly.GetManifestResourceStream(resourceLocator.OriginalString.TrimStart('/')))
            {
                Fill(component, XElement.Load(stream), component);
            }
        }

        private static void Fill(object target, XElement element, object component)
        {
            foreach (XAttribute attribute in element.Attributes().Where(a => !a.IsNamespaceDeclaration))
            {
                if (attribute.Name == X + "Name")
                {
                    ((FrameworkElement)target).Name = attribute.Value;
                    ((FrameworkElement)component).Names[attribute.Value] = target;
                }
                else if (attribute.Name.Namespace == XNamespace.None)
                {
                    Set(target, attribute.Name.LocalName, attribute.Value, component);
                }
            }
            if (target is DataTemplate)
            {
                ((DataTemplate)target).Content = element.Elements().First();
                return;
            }
            foreach (XElement child in element.Elements())
            {
                string name = child.Name.LocalName;
                if (name.Contains("."))
                {
                    // A property element: its children fill a list, or its one child is the value.
                    PropertyInfo property = target.GetType().GetProperty(name.Substring(name.IndexOf('.') + 1));
                    foreach (XElement item in child.Elements())
                    {
                        if (typeof(IList).IsAssignableFrom(property.PropertyType))
                        {
                            ((IList)property.GetValue(target)).Add(Create(item, component));
                        }
                        else
                        {
                            property.SetValue(target, Create(item, component));
                        }
                    }
                }
                else
                {
                    // A child of a ContentControl joins Elements here and leaves Content unset,
                    // whereas Silverlight makes such a child the content.
                    FrameworkElement created = (FrameworkElement)Create(child, component);
                    created.Parent = (FrameworkElement)target;
                    ((FrameworkElement)target).Elements.Add(created);
                }
            }
        }

        /// <summary>
        /// The default xmlns is System.Windows.Controls (else System.Windows);
        /// "clr-namespace:N;assembly=A" is N in any loaded assembly.
        /// </summary>
        private static object Create(XElement element, object component)
        {
            string xmlns = element.Name.NamespaceName;
            string[] namespaces = xmlns == Presentation
                ? new string[] { "System.Windows.Controls", "System.Windows" }
                : new string[] { xmlns.Substring("clr-namespace:".Length).Split(';')[0] };
            Type type = namespaces
                .SelectMany(n => AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(n + "." + element.Name.LocalName)))
                .First(t => t != null);
            object created = Activator.CreateInstance(type);
            Fill(created, element, component);
            return created;
        }

        private static void Set(object target, string name, string value, object component)
        {
            EventInfo e = target.GetType().GetEvent(name);
            if (e != null)
            {
                MethodInfo handler = component.GetType().GetMethod(value, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                e.AddEventHandler(target, Delegate.CreateDelegate(e.EventHandlerType, component, handler));
                return;
            }
            PropertyInfo property = target.GetType().GetProperty(name);
            if (property == null)
            {
                throw new InvalidOperationException(target.GetType().Name + " has no property " + name + ".");
            }
            Type type = property.PropertyType;
            // Values go through Convert.ChangeType as plain text, so markup extensions such as
            // {Binding} or {StaticResource} stay literal strings, where Silverlight evaluates
            // them.
            property.SetValue(target, type.IsEnum ? Enum.Parse(type, value) : Convert.ChangeType(value, type == typeof(object) ? typeof(string) : type, CultureInfo.InvariantCulture));
        }
    }
}
