// Stand-in for the parts of Microsoft.Phone that the library calls: the frame and pages, a web
// browser that loads pages over HTTP, the licence and the marketplace tasks, and the settings store.
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Navigation;

namespace Microsoft.Phone.Controls
{
    public class PhoneApplicationFrame : Frame
    {
    }

    public class PhoneApplicationPage : UserControl
    {
    }

    public class WebBrowser : Control
    {
        static readonly HttpClient client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });

        public event EventHandler<NavigationEventArgs> Navigated;

        /// <summary>
        /// Loads the page on its own thread, follows redirects and raises Navigated with the final
        /// address, fragment included. When SHARE_SERVER is set, every request goes there instead,
        /// path and query kept, while the addresses stay those of the real services.
        /// </summary>
        public void Navigate(Uri uri)
        {
            Task.Run(() =>
            {
                var address = uri;
                var server = Environment.GetEnvironmentVariable("SHARE_SERVER");
                while (true)
                {
                    using (var response = client.GetAsync(string.IsNullOrEmpty(server) ? address : new Uri(new Uri(server), address.PathAndQuery)).Result)
                    {
                        if (response.Headers.Location == null)
                        {
                            break;
                        }
                        address = new Uri(address, response.Headers.Location);
                    }
                }
                var handler = Navigated;
                if (handler != null)
                {
                    handler(this, new NavigationEventArgs(null, address));
                }
            });
        }
    }
}

namespace Microsoft.Phone.Marketplace
{
    public class LicenseInformation
    {
        /// <summary>
        /// The app is not bought here; only the tests' own code may change this.
        /// </summary>
        internal static bool trial = true;

        public bool IsTrial()
        {
            return trial;
        }
    }
}

namespace Microsoft.Phone.Tasks
{
    public class MarketplaceReviewTask
    {
        public void Show()
        {
            Console.WriteLine("Marketplace: review this app");
        }
    }

    public class MarketplaceDetailTask
    {
        public void Show()
        {
            Console.WriteLine("Marketplace: buy this app");
        }
    }
}

namespace System.IO.IsolatedStorage
{
    /// <summary>
    /// The application's settings, kept in memory for the life of the process.
    /// </summary>
    public class IsolatedStorageSettings : Dictionary<string, object>
    {
        static readonly IsolatedStorageSettings applicationSettings = new IsolatedStorageSettings();

        public static IsolatedStorageSettings ApplicationSettings
        {
            get { return applicationSettings; }
        }
    }
}
