/*
 * Drives the Facebook share page: it loads the image to share as a preview, signs in through an
 * embedded browser and posts the photo with a message. Each NavigatedTo starts login in the
 * browser, and HandleBrowserNavigated watches that browser for the OAuth redirect. On success it
 * creates the FacebookClient that PostPhoto later uses. Upload sets Uploading and Busy, which keep
 * the upload command disabled until UploadComplete clears them. Cancel drops the client and ends
 * the share. The view must assign WebBrowser before the page is navigated to, because login
 * navigates that browser.
 */
using System;
using System.Collections.Generic;
using System.Windows.Input;
using System.Windows.Media;
using Facebook;
using Microsoft.Phone.Controls;
using VallaVex.Phone.Services;
using VallaVex.Services;
using VallaVex.Windows;
using System.Windows.Media.Imaging;
using DelegateCommand = VallaVex.Windows.DelegateCommand;
using IMessageService = VallaVex.Services.IMessageService;

namespace VallaVex.Social.Views
{
    public class FacebookShareViewModel : UserViewModel
    {
        private static bool firstRun = true;
        private readonly string apiKey;

        private Facebook.FacebookClient facebookClient;

        private bool loggingOut;
        private bool uploading;
        private string uploadMessage;

        private readonly DelegateCommand cancelCommand;
        private readonly DelegateCommand uploadCommand;
        private ImageSource imageSource;
        private WebBrowser webBrowser;
        private bool loggedIn;
        /// <summary>
        /// Scopes passed to GetLoginUrl as the permissions requested at login.
        /// </summary>
        private readonly string[] extendedPermissions = new[] { "user_about_me", "publish_stream", "offline_access" };

        public FacebookShareViewModel()
            : base(SocialResources.FacebookShareView_Title)
        {
            // In the designer the constructor stops here, so apiKey and both commands stay unset
            // and no image is loaded.
            if (EnvironmentValues.DesignTime)
            {
                return;
            }

            apiKey = Dependency.Resolve<string>("FacebookApiKey");

            // Upload is enabled only while no upload is running; Cancel has no condition and stays
            // enabled throughout.
            uploadCommand = new DelegateCommand(obj => Upload(), x => !uploading);
            cancelCommand = new DelegateCommand(obj => Cancel());

            PopulateImage();
            // Login starts from the NavigatedTo handler rather than here, because the view assigns
            // WebBrowser only after this constructor returns.
            NavigatedTo += HandleNavigatedTo;
        }

        void HandleNavigatedTo(object sender, EventArgs e)
        {
            // The preview stays hidden and Busy stays set while the browser shows the login page;
            // HandleBrowserNavigated switches to ShowImage once a token arrives.
            VisualState = "HideImage";
            Busy = true;

            LoginToFacebook(webBrowser);
        }

        private void PopulateImage()
        {
            // The image is decoded and copied into a WriteableBitmap inside the using block, so
            // the preview outlives the stream disposed here; IgnoreImageCache makes the decode
            // read this stream.
            using (var stream = ImageShareService.GetImageStream())
            {
                var preview = new BitmapImage() { CreateOptions = BitmapCreateOptions.IgnoreImageCache };
                preview.SetSource(stream);
                ImageSource = new WriteableBitmap(preview);
            }
        }

        private void RefreshCommands()
        {
            // Raising these lets bound controls re-read CanExecute, so the upload button follows
            // the uploading flag after each change.
            uploadCommand.RaiseCanExecuteChanged();
            cancelCommand.RaiseCanExecuteChanged();
        }

        public bool Uploading
        {
            get { return uploading; }
            private set { Assign(() => Uploading, ref uploading, value); }
        }

        private void Cancel()
        {
            // Clears Uploading, detaches from any pending post so its result is ignored, then
            // completes the share without invoking ImageSharedAction.
            Uploading = false;
            RefreshCommands();

            CancelWebRequest();
            ImageShareService.Complete();
        }

        private void Upload()
        {
            // Uploading disables the upload command until UploadComplete or Cancel clears it.
            Uploading = true;
            Busy = true;
            RefreshCommands();

            PostPhoto(uploadMessage);
        }

        private void CancelWebRequest()
        {
            // Unsubscribing before the client is dropped means a post that finishes later no
            // longer reaches UploadComplete; PostPhoto needs a client, which only a successful
            // login creates.
            if (facebookClient != null)
            {
                facebookClient.PostCompleted -= UploadComplete;
                facebookClient = null;
            }
        }

        public void HandleBrowserNavigated(object sender, System.Windows.Navigation.NavigationEventArgs e)
        {
            // Busy is cleared after every page load in the browser; pages whose URI does not parse
            // as an OAuth result, such as the login form, are otherwise ignored.
            Busy = false;

            FacebookOAuthResult oauthResult;
            if (FacebookOAuthResult.TryParse(e.Uri, out oauthResult))
            {
                // Success yields the access token used for the later photo post; failure shows the
                // error text and restarts login, so the browser returns to the login page.
                if (oauthResult.IsSuccess)
                {
                    facebookClient = new FacebookClient(oauthResult.AccessToken);
                    VisualState = "ShowImage";
                    LoggedIn = true;
                }
                else
                {
                    MessageService.ShowError(oauthResult.ErrorDescription);
                    LoginToFacebook(webBrowser);
                }
            }
        }

        private void LoginToFacebook(WebBrowser webBrowser)
        {
            Busy = true;
            var parameters = new Dictionary<string, object>();
            // A token response type asks for the access token in the redirect URI itself, which
            // FacebookOAuthResult.TryParse reads in HandleBrowserNavigated.
            parameters["response_type"] = "token";
            var loginUrl = FacebookOAuthClient.GetLoginUrl(apiKey, null, extendedPermissions, parameters);
            webBrowser.Navigate(loginUrl);
        }

        private void Logout(WebBrowser webBrowser)
        {
            const string url = "http://www.facebook.com/logout.php?api_key={0}&session_key={1}&next={2}";

            string sessionKey = HttpUtility.UrlDecode(facebookClient.AccessToken);

            string sessionKeyOnly = sessionKey.Contains("|") ? sessionKey.Split('|')[1] : sessionKey;

            webBrowser.Navigate(new Uri(string.Format(url, apiKey, HttpUtility.UrlEncode(sessionKeyOnly), HttpUtility.UrlEncode("http://www.photo-sharing.example"))));
        }

        private void PostPhoto(string message)
        {
            // The post sends the bytes from ImageShareService, not the decoded preview; null bytes
            // throw instead of posting an empty photo.
            var bytes = ImageShareService.GetImageBytes();

            if (bytes == null)
            {
                throw new InvalidOperationException("ImageShareService return null bytes.");
            }

            // access_token, message and source form the post data; source carries the bytes as
            // SplashImage.jpg labelled image/jpeg.
            IDictionary<string, object> data = new Dictionary<string, object>();
            data["access_token"] = facebookClient.AccessToken;
            data["message"] = message;
            var mediaObject = new FacebookMediaObject
            {
                FileName = "SplashImage.jpg",
                ContentType = "image/jpeg"
            };
            mediaObject.SetValue(bytes);
            data["source"] = mediaObject;


            // The handler an earlier post added is removed first, so each post completes once.
            facebookClient.PostCompleted -= UploadComplete;
            facebookClient.PostCompleted += UploadComplete;
            facebookClient.PostAsync("/me/photos", data, null);
        }

        private void UploadComplete(object sender, FacebookApiEventArgs e)
        {
            // These run on whichever thread raises PostCompleted; only the command refresh and the
            // messages are marshalled to the UI dispatcher.
            Busy = false;
            Uploading = false;
            object results = e.GetResultData();

            System.Windows.Deployment.Current.Dispatcher.BeginInvoke(() =>
                                      {
                                          RefreshCommands();
                                          // Success is judged only by an "id" key appearing in the
                                          // result text. On failure the method returns before
                                          // Complete, so the page stays open for another try.
                                          if (results.ToString().Contains("\"id\""))
                                          {
                                              MessageService.ShowMessage("Upload successful.");
                                          }
                                          else
                                          {
                                              MessageService.ShowError("Unable to upload image.", "Upload Failed");
                                              return;
                                          }

                                          // ImageSharedAction runs only after a successful upload,
                                          // and before Complete.
                                          ImageShareService.ImageSharedAction.Invoke();
                                          ImageShareService.Complete();
                                      });
        }

        #region Properties

        /// <summary>
        /// Upload passes the current value to PostPhoto as the post message; it is null if never
        /// set.
        /// </summary>
        public string UploadMessage
        {
            get { return uploadMessage; }
            set { Assign(() => UploadMessage, ref uploadMessage, value); }
        }


        public ICommand CancelCommand
        {
            get { return cancelCommand; }
        }

        public ICommand UploadCommand
        {
            get { return uploadCommand; }
        }


        public ImageSource ImageSource
        {
            get { return imageSource; }
            private set { Assign(() => ImageSource, ref imageSource, value); }
        }

        /// <summary>
        /// A new browser takes over the Navigated subscription, so only one browser at a time feeds
        /// HandleBrowserNavigated.
        /// </summary>
        internal WebBrowser WebBrowser
        {
            get { return webBrowser; }
            set
            {
                if (webBrowser != null)
                {
                    webBrowser.Navigated -= HandleBrowserNavigated;
                }
                webBrowser = value;
                webBrowser.Navigated += HandleBrowserNavigated;
            }
        }

        /// <summary>
        /// Set true by the first successful OAuth result; nothing here sets it back to false.
        /// </summary>
        public bool LoggedIn
        {
            get { return loggedIn; }
            private set { Assign(() => LoggedIn, ref loggedIn, value); }
        }

        #endregion
    }
}
