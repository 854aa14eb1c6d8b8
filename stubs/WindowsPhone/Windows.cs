// Stand-in for the parts of Silverlight for Windows Phone that the library calls. Nothing is drawn
// and nothing is bound: pages are created from their XAML, and named objects are found by name.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Windows.Navigation;
using System.Windows.Threading;
using System.Xml.Linq;

namespace System.Windows
{
    public class Application
    {
        internal static readonly XNamespace Xaml = "http://schemas.microsoft.com/winfx/2006/xaml";

        public Application()
        {
            Current = this;
        }

        public static Application Current { get; private set; }

        public UIElement RootVisual { get; set; }

        /// <summary>
        /// Creates each named object of the component's XAML whose element is a clr-namespace type,
        /// so that FindName finds it.
        /// </summary>
        public static void LoadComponent(object component, Uri resourceLocator)
        {
            Assembly assembly;
            foreach (var element in ReadXaml(resourceLocator, out assembly).Descendants())
            {
                var name = (string)element.Attribute(Xaml + "Name");
                var clrNamespace = element.Name.NamespaceName;
                if (name != null && clrNamespace.StartsWith("clr-namespace:"))
                {
                    var parts = clrNamespace.Substring(14).Split(new[] { ";assembly=" }, StringSplitOptions.None);
                    var type = Type.GetType(parts[0] + "." + element.Name.LocalName + ", " + parts[1], true);
                    ((FrameworkElement)component).names[name] = Activator.CreateInstance(type);
                }
            }
        }

        /// <summary>
        /// Reads the XAML that a "/Assembly;component/Path.xaml" address names, or null when the
        /// address names no XAML embedded in an assembly.
        /// </summary>
        internal static XDocument ReadXaml(Uri source, out Assembly assembly)
        {
            var address = source.OriginalString;
            var marker = address.IndexOf(";component/");
            assembly = marker < 0 ? null : Assembly.Load(address.Substring(1, marker - 1));
            var stream = assembly == null ? null : assembly.GetManifestResourceStream(address.Substring(marker + 11));
            return stream == null ? null : XDocument.Load(stream);
        }
    }

    public class Deployment
    {
        static readonly Deployment current = new Deployment();

        public static Deployment Current
        {
            get { return current; }
        }

        public Dispatcher Dispatcher
        {
            get { return Dispatcher.Instance; }
        }
    }

    public class UIElement
    {
    }

    public class FrameworkElement : UIElement
    {
        internal readonly Dictionary<string, object> names = new Dictionary<string, object>();

        public object DataContext { get; set; }

        public object FindName(string name)
        {
            object found;
            return names.TryGetValue(name, out found) ? found : null;
        }
    }

    public enum Visibility
    {
        Visible,
        Collapsed
    }

    public enum MessageBoxButton
    {
        OK
    }

    public static class MessageBox
    {
        /// <summary>
        /// Writes the caption and the text to the console, as if the user read them and tapped OK.
        /// </summary>
        public static void Show(string messageBoxText, string caption, MessageBoxButton button)
        {
            Console.WriteLine("MessageBox (" + caption + "): " + messageBoxText);
        }
    }

    public static class VisualStateManager
    {
        /// <summary>
        /// Records the state on the control; nothing is animated.
        /// </summary>
        public static bool GoToState(Controls.Control control, string stateName, bool useTransitions)
        {
            control.CurrentState = stateName;
            return true;
        }
    }
}

namespace System.Windows.Threading
{
    public class Dispatcher
    {
        internal static readonly Dispatcher Instance = new Dispatcher();

        /// <summary>
        /// Runs the action at once on the calling thread: there is no UI thread here.
        /// </summary>
        public void BeginInvoke(Action action)
        {
            action();
        }
    }
}

namespace System.Windows.Controls
{
    public class Control : FrameworkElement
    {
        /// <summary>
        /// The state that VisualStateManager.GoToState last took this control to.
        /// </summary>
        public string CurrentState { get; internal set; }
    }

    public class ContentControl : Control
    {
        public object Content { get; set; }
    }

    public class UserControl : Control
    {
    }

    public class Frame : ContentControl
    {
        public Uri CurrentSource { get; private set; }

        public event EventHandler<NavigationEventArgs> Navigated;

        /// <summary>
        /// Creates the page whose XAML the address names (its x:Class), or no page for an address
        /// that names no XAML of an assembly, then raises Navigated.
        /// </summary>
        public bool Navigate(Uri source)
        {
            Assembly assembly;
            var xaml = Application.ReadXaml(source, out assembly);
            var page = xaml == null ? null : Activator.CreateInstance(assembly.GetType((string)xaml.Root.Attribute(Application.Xaml + "Class"), true));
            Content = page;
            CurrentSource = source;
            var handler = Navigated;
            if (handler != null)
            {
                handler(this, new NavigationEventArgs(page, source));
            }
            return true;
        }
    }
}

namespace System.Windows.Navigation
{
    public class NavigationEventArgs : EventArgs
    {
        public NavigationEventArgs(object content, Uri uri)
        {
            Content = content;
            Uri = uri;
        }

        public object Content { get; private set; }

        public Uri Uri { get; private set; }
    }
}

namespace System.Windows.Data
{
    public interface IValueConverter
    {
        object Convert(object value, Type targetType, object parameter, CultureInfo culture);

        object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture);
    }
}

namespace System.Windows.Media
{
    public abstract class ImageSource
    {
    }
}

namespace System.Windows.Media.Imaging
{
    public enum BitmapCreateOptions
    {
        None,
        DelayCreation,
        IgnoreImageCache
    }

    public class BitmapSource : Media.ImageSource
    {
        /// <summary>
        /// Reads the image's bytes; nothing is decoded or drawn.
        /// </summary>
        public void SetSource(Stream streamSource)
        {
            streamSource.CopyTo(Stream.Null);
        }
    }

    public class BitmapImage : BitmapSource
    {
        public BitmapCreateOptions CreateOptions { get; set; }
    }

    public class WriteableBitmap : BitmapSource
    {
        public WriteableBitmap(BitmapSource source)
        {
        }
    }
}
