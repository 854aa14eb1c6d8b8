using System;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Input;
using Microsoft.Phone.Controls;
using VallaVex.Services;
using VallaVex.Social.Example;
using VallaVex.Social.Views;
using Xunit;

namespace VallaVex.Social.Tests
{
    public class NetworkTests : ShareTest
    {
        string message;

        WebBrowser Browser
        {
            // The cast fails when Frame.Content is null, so this is only usable while a share page
            // is shown.
            get { return (WebBrowser)((FrameworkElement)Frame.Content).FindName("webBrowser"); }
        }

        /// <summary>
        /// Whether the command, when it last told its button to look again, could be tapped.
        /// </summary>
        static Func<bool> WatchEnabled(ICommand command)
        {
            var enabled = command.CanExecute(null);
            // The lambda updates the captured local, so the returned function gives the value from
            // the last CanExecuteChanged, not a fresh CanExecute call.
            command.CanExecuteChanged += (sender, e) => enabled = command.CanExecute(null);
            return () => enabled;
        }

        static ISettingsService Settings
        {
            get { return Dependency.Resolve<ISettingsService>(); }
        }

        [Fact]
        public void FacebookSignsInUploadsRunsTheSharedActionAndReturns()
        {
            Assert.True(Program.Run(Frame, "facebook", "hello", null, null));
            Assert.Equal(Image, LastUpload(Folder, out message));
            Assert.Equal("hello", message);
            Assert.Contains("Upload successful.", Program.Output.ToString());
            Assert.Contains("The image was shared.", Program.Output.ToString());
            // A null Content means the frame went back to an address that names no XAML, here the
            // app's own page.
            Assert.Null(Frame.Content);
        }

        [Fact]
        public void FacebookShowsARefusedSignInAndARefusedUploadThenUploadsOnce()
        {
            var viewModel = Open<FacebookShareViewModel>(SocialNetworkType.Facebook);
            var page = (FacebookShareView)Frame.Content;
            Assert.True(Program.WaitFor(() => viewModel.LoggedIn));
            Assert.Equal("ShowImage", page.CurrentState);

            // From here the browser reaches OtherServer, so a sign-in the page starts now is
            // issued a token that only OtherServer accepts.
            Environment.SetEnvironmentVariable("SHARE_SERVER", OtherServer);
            var navigations = 0;
            Browser.Navigated += (sender, e) => navigations++;
            Browser.Navigate(new Uri("https://www.facebook.com/connect/login_success.html?error=access_denied&error_description=The+user+denied+your+request."));
            // The test calls Navigate once, so a count of 2 needs a second navigation that the
            // page starts itself after showing the refusal.
            Assert.True(Program.WaitFor(() => navigations == 2));
            Assert.Contains("MessageBox (Error): The user denied your request.", Program.Output.ToString());

            // Back on Server, the token from OtherServer is unknown, so the upload must be
            // refused.
            Environment.SetEnvironmentVariable("SHARE_SERVER", Server);
            var enabled = WatchEnabled(viewModel.UploadCommand);
            viewModel.UploadMessage = "refused";
            Program.Tap(viewModel.UploadCommand);
            Assert.True(Shown("MessageBox (Upload Failed): Unable to upload image."));
            Assert.Same(page, Frame.Content);
            // After the refusal the page stays and the upload command can be tapped again.
            Assert.True(enabled());

            Environment.SetEnvironmentVariable("SHARE_SERVER", OtherServer);
            viewModel.UploadMessage = "signed in again";
            Program.Tap(viewModel.UploadCommand);
            Assert.True(Shown("Upload successful."));
            Assert.True(Shown("The image was shared."));
            // The folder of OtherServer gets this upload, because the token in use came from
            // there.
            LastUpload(OtherFolder, out message);
            Assert.Equal("signed in again", message);
            // The shared action must not run a second time after this second, successful upload.
            Assert.False(Program.WaitFor(() => Regex.Matches(Program.Output.ToString(), "The image was shared.").Count > 1, 1));
        }

        [Fact]
        public void FlickrSignsInSavesTheTokenAndUploads()
        {
            Assert.True(Program.Run(Frame, "flickr", "hello", null, null));
            Assert.Contains("The image was successfully uploaded.", Program.Output.ToString());
            Assert.Equal(Image, LastUpload(Folder, out message));
            Assert.Equal("hello", message);
            // The token is saved after the upload has been reported, so the test waits for it
            // rather than reading it at once.
            Assert.True(Program.WaitFor(() => Settings.GetSetting("FlickrAuthenticationToken", string.Empty) != string.Empty));

            Program.Tap(Page<FlickrShareViewModel>().CancelCommand);
            // Sharing again opens the start page anew; the saved token lets the Flickr page show
            // the image at once, with no sign-in.
            Dependency.Resolve<IImageShareService>().Share(new Uri("photo.jpg", UriKind.Relative), () => { });
            var viewModel = Open<FlickrShareViewModel>(SocialNetworkType.Flickr);
            Assert.Equal("ShowImage", viewModel.VisualState);
            viewModel.UploadMessage = "again";
            Program.Tap(viewModel.UploadCommand);
            // The count reaches 2 because the output still holds the first upload's line.
            Assert.True(Program.WaitFor(() => Regex.Matches(Program.Output.ToString(), "successfully uploaded").Count == 2));
            LastUpload(Folder, out message);
            Assert.Equal("again", message);
        }

        [Fact]
        public void FlickrShowsARefusedTokenAndARefusedUpload()
        {
            var viewModel = Open<FlickrShareViewModel>(SocialNetworkType.Flickr);
            var page = (FlickrShareView)Frame.Content;
            Assert.True(Program.WaitFor(() => page.CurrentState == "ShowImage"));
            // OtherServer knows none of Server's frobs or tokens, so both the sign-in and the
            // later upload are refused.
            Environment.SetEnvironmentVariable("SHARE_SERVER", OtherServer);
            Browser.Navigate(new Uri("http://www.flickr.com/services/auth/"));
            Assert.True(Shown("Please try again."));
            var enabled = WatchEnabled(viewModel.UploadCommand);
            viewModel.UploadMessage = "refused";
            Program.Tap(viewModel.UploadCommand);
            Assert.True(Shown("MessageBox (Upload Failed): Invalid auth token"));
            Assert.True(enabled());
            // The refused upload must also clear the busy flag.
            Assert.False(viewModel.Busy);
        }

        [Fact]
        public void TwitterUploadsTheExactBytesSavesTheAccountAndReturns()
        {
            // With this setting on, the account typed into the form is saved once the upload
            // succeeds.
            Settings.SetSetting("SaveTwitpicPassword", true);
            Assert.True(Program.Run(Frame, "twitter", "hello", "alice", "secret"));
            Assert.Contains("The image was uploaded to twitter.", Program.Output.ToString());
            Assert.Equal(Image, LastUpload(Folder, out message));
            Assert.Equal("hello", message);
            Assert.True(Program.WaitFor(() => Frame.Content == null));
            Assert.Equal("alice", Settings.GetSetting<string>("TwitpicUsername", null));
            Assert.Equal("secret", Settings.GetSetting<string>("TwitpicPassword", null));
        }

        [Fact]
        public void TwitterRefusesAnIncompleteFormAndShowsTwitpicsError()
        {
            var viewModel = Open<TwitterShareViewModel>(SocialNetworkType.Twitter);
            viewModel.SavePassword = false;
            viewModel.Username = string.Empty;
            viewModel.Password = "wrong";
            viewModel.UploadMessage = "hello";
            Program.Tap(viewModel.UploadCommand);
            Assert.Contains("MessageBox (Form Incomplete)", Program.Output.ToString());
            // An empty username keeps the command disabled.
            Assert.False(viewModel.UploadCommand.CanExecute(null));

            viewModel.Username = "alice";
            var enabled = WatchEnabled(viewModel.UploadCommand);
            Program.Tap(viewModel.UploadCommand);
            Assert.True(Shown("Unable to upload image to Invalid twitter username or password."));
            Assert.True(enabled());
            // Keep prints a line starting with "Twitpic upload" for each upload it stores, so its
            // absence means the server stored nothing.
            Assert.DoesNotContain("Twitpic upload", Program.Output.ToString());
            Assert.Null(Settings.GetSetting<string>("TwitpicPassword", "kept"));
        }
    }
}
