/*
 * Drives the sharing library from a console as a phone app would: Main passes the image path to
 * Start, which registers services and keys in Dependency, copies the image into isolated storage
 * and calls Share, and Run then acts on the page that Share opened. Run reads each page's view
 * model from the frame's DataContext and fires its commands through Tap, which respects
 * CanExecute, while WaitFor polls for results that arrive asynchronously, such as a finished
 * sign-in. Console output goes through the Transcript kept in Output, so Run can detect a message
 * box by searching what was written after the upload.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.IsolatedStorage;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Phone.Controls;
using VallaVex.Messaging;
using VallaVex.Phone.Services;
using VallaVex.Services;
using VallaVex.Social.Views;
using VallaVex.Windows.Navigation;

namespace VallaVex.Social.Example
{
    /// <summary>
    /// The part a phone app plays: it registers the services and its keys, keeps an image in
    /// isolated storage, stands on its own page and shares the image, tapping as a user would.
    /// </summary>
    public static class Program
    {
        public const string FacebookAppId = @"example-app-id";
        public const string FlickrApiKey = @"example-flickr-key";
        public const string FlickrSecret = @"example-flickr-secret";

        public static Transcript Output { get; private set; }

        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.WriteLine("arguments: IMAGE NETWORK [MESSAGE [USERNAME PASSWORD]] (NETWORK: twitter, facebook, flickr, review or register)");
                return 1;
            }
            var frame = Start(args[0], Console.Out);
            // Credentials are taken only when both are given: with four arguments the message is
            // passed but username and password stay null, while "img.jpg flickr hi user pw" fills
            // all five.
            return Run(frame, args[1], args.Length > 2 ? args[2] : null, args.Length > 4 ? args[3] : null, args.Length > 4 ? args[4] : null) ? 0 : 1;
        }

        /// <summary>
        /// Registers what the library resolves, stores the image, stands on /MainPage.xaml and shares
        /// the image, which opens the share start page. The console is kept in Output as well.
        /// </summary>
        public static Frame Start(string imagePath, TextWriter console)
        {
            Output = new Transcript(console);
            // Redirected before anything else writes, so all later output, the library's included,
            // lands in the transcript.
            Console.SetOut(Output);
            var frame = new PhoneApplicationFrame();
            // Constructing the Application makes it Application.Current, and its RootVisual is the
            // frame that NavigationService and every ViewModelBase cast to Frame, so this must
            // come before any navigation or view model.
            new Application { RootVisual = frame };
            // Registered under the interface types, because Dependency finds an instance only by
            // the exact type given here.
            Dependency.Register<IMessageBus>(new MessageBus());
            Dependency.Register<INavigationService>(new NavigationService());
            Dependency.Register<IMessageService>(new MessageService());
            Dependency.Register<ISettingsService>(new SettingsService());
            Dependency.Register<IMarketplaceService>(new MarketplaceService());
            Dependency.Register<IImageShareService>(new ImageShareService());
            Dependency.Register("FacebookApiKey", FacebookAppId);
            Dependency.Register("FlickrApiKey", FlickrApiKey);
            Dependency.Register("FlickrSecret", FlickrSecret);
            var server = Environment.GetEnvironmentVariable("SHARE_SERVER");
            if (!string.IsNullOrEmpty(server))
            {
                Dependency.Register("TwitpicUploadUrl", server.TrimEnd('/') + "/api/uploadAndPost");
            }
            // Only the file name is kept, so the image sits at the store's root under that name,
            // and CreateFile overwrites any file already there.
            var fileName = Path.GetFileName(imagePath);
            using (var storage = IsolatedStorageFile.GetUserStoreForApplication())
            {
                using (var stream = storage.CreateFile(fileName))
                {
                    var bytes = File.ReadAllBytes(imagePath);
                    stream.Write(bytes, 0, bytes.Length);
                }
            }
            // Subscribed before the first navigation, so every page, MainPage included, is logged.
            frame.Navigated += (sender, e) => Console.WriteLine("Page: " + e.Uri);
            frame.Navigate(new Uri("/MainPage.xaml", UriKind.Relative));
            // The completion callback only writes a line; Run does not wait for it.
            Dependency.Resolve<IImageShareService>().Share(new Uri(fileName, UriKind.Relative), () => Console.WriteLine("The image was shared."));
            return frame;
        }

        /// <summary>
        /// On the start page, taps review, register or the network; there, waits for the sign-in,
        /// types the fields, taps Upload and waits for the message box, or taps Cancel when there is
        /// no message.
        /// </summary>
        public static bool Run(Frame frame, string network, string message, string username, string password)
        {
            // The frame must already show the start page, whose DataContext is a
            // SelectShareServiceViewModel; otherwise the cast throws.
            var startPage = (SelectShareServiceViewModel)((FrameworkElement)frame.Content).DataContext;
            if (network == "review" || network == "register")
            {
                Tap(network == "review" ? startPage.ReviewCommand : startPage.RegisterCommand);
                return true;
            }
            // Enum.Parse ignores case, so "Twitter" works, and a name that is no SocialNetworkType
            // throws ArgumentException; the boxed value is the command's parameter.
            Tap(startPage.AcceptCommand, Enum.Parse(typeof(SocialNetworkType), network, true));
            // Dynamic because each network's page has its own view model type; members resolve at
            // run time, and one that is missing throws.
            dynamic viewModel = ((FrameworkElement)frame.Content).DataContext;
            if (message == null)
            {
                Tap(viewModel.CancelCommand);
                return true;
            }
            // Twitter does not wait for the ShowImage state; the other networks get up to 20
            // seconds to reach it.
            if (network != "twitter" && !WaitFor(() => viewModel.VisualState == "ShowImage"))
            {
                Console.WriteLine("The sign-in did not finish.");
                return false;
            }
            if (username != null)
            {
                viewModel.Username = username;
                viewModel.Password = password;
            }
            viewModel.UploadMessage = message;
            // Recording the transcript length first means only a message box written after this
            // tap counts.
            var written = Output.ToString().Length;
            Tap(viewModel.UploadCommand);
            var answered = WaitFor(() => Output.ToString().IndexOf("MessageBox", written) >= 0);
            // Waits up to 2 seconds for the frame to hold no content; the outcome is ignored, and
            // only answered decides the result.
            WaitFor(() => frame.Content == null, 2);
            return answered;
        }

        public static void Tap(ICommand command, object parameter = null)
        {
            if (command.CanExecute(parameter))
            {
                command.Execute(parameter);
            }
            else
            {
                Console.WriteLine("The button is disabled.");
            }
        }

        public static bool WaitFor(Func<bool> condition, int seconds = 20)
        {
            var stopwatch = Stopwatch.StartNew();
            // Checks every 50 ms, returning true as soon as the condition holds and false once
            // more than the given seconds have passed; a condition that throws ends the wait with
            // that exception.
            while (!condition())
            {
                if (stopwatch.Elapsed.TotalSeconds > seconds)
                {
                    return false;
                }
                Thread.Sleep(50);
            }
            return true;
        }
    }

    /// <summary>
    /// Writes to the console it is given and keeps what was written, to be waited for and read.
    /// </summary>
    public class Transcript : TextWriter
    {
        readonly TextWriter console;
        /// <summary>
        /// Locked because library callbacks write from other threads while Run reads it in WaitFor.
        /// </summary>
        readonly StringBuilder text = new StringBuilder();

        public Transcript(TextWriter console)
        {
            this.console = console;
        }

        public override Encoding Encoding
        {
            get { return console.Encoding; }
        }

        /// <summary>
        /// Only the single-character overload is overridden, so TextWriter's other Write overloads
        /// reach the text through it character by character; the console write is outside the lock,
        /// so output from two threads may interleave.
        /// </summary>
        public override void Write(char value)
        {
            lock (text)
            {
                text.Append(value);
            }
            console.Write(value);
        }

        public override string ToString()
        {
            lock (text)
            {
                return text.ToString();
            }
        }
    }
}
