using System;
using System.IO;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using VallaVex.Services;
using VallaVex.Windows;
using FlickrNet;
using Microsoft.Phone.Controls;

namespace VallaVex.Social.Views
{
    /// <summary>
    /// Uploads the shared image to Flickr. A saved token skips login; otherwise the user
    /// authenticates in the WebBrowser, which must be assigned before navigation.
    /// </summary>
    public class FlickrShareViewModel : UserViewModel
    {
        const string authTokenSettingsKey = @"FlickrAuthenticationToken";

        Flickr flickr;
        readonly string apiKey;
        readonly string secret;
        string authenticationToken;
        string frob;
        bool loggingOut;
        bool uploading;
        string uploadMessage;
        readonly DelegateCommand cancelCommand;
        readonly DelegateCommand uploadCommand;
        ImageSource imageSource;
        WebBrowser webBrowser;

        public FlickrShareViewModel()
            : base(SocialResources.FlickrShareView_Title)
        {
            // In the designer, flickr and the commands stay null.
            if (EnvironmentValues.DesignTime)
            {
                return;
            }
            apiKey = Dependency.Resolve<string>("FlickrApiKey");
            secret = Dependency.Resolve<string>("FlickrSecret");
            var settingsService = Dependency.Resolve<ISettingsService>();
            // An empty string marks "not logged in" for RequiresAuthentication.
            authenticationToken = settingsService.GetSetting(authTokenSettingsKey, string.Empty);
            flickr = new Flickr(apiKey, secret, authenticationToken);
            uploadCommand = new DelegateCommand(obj => Upload(), obj => !uploading);
            cancelCommand = new DelegateCommand(obj => Cancel());
            // Throws if the temporary image file is missing, so the view model cannot be built
            // without it.
            PopulateImage();
            NavigatedTo += HandleNavigatedTo;
        }

        void HandleNavigatedTo(object sender, System.EventArgs e)
        {
            if (!RequiresAuthentication)
            {
                VisualState = "ShowImage";
                return;
            }
            // webBrowser must already be set here; LoginToFlickr navigates it once the frob
            // arrives.
            VisualState = "HideImage";
            Busy = true;
            LoginToFlickr(webBrowser);
        }

        void HandleBrowserNavigated(object sender, System.Windows.Navigation.NavigationEventArgs e)
        {
            // Runs on every browser navigation; the token got here is kept in memory only.
            GetAuthToken();
            string uriString = e.Uri.ToString();
            // Only reaching this page persists the token to settings.
            if (uriString == @"http://www.flickr.com/services/auth/")
            {
                ExtractAuthorizationToken();
            }
        }

        void GetAuthToken()
        {
            // Calling a oAuth method with the frob variable will 
            // result in getting a token.
            flickr.AuthGetTokenAsync(frob, flickrResult =>
            {
                if (!flickrResult.HasError)
                {
                    authenticationToken = flickrResult.Result.Token;
                    VisualState = "ShowImage";
                }
            });
        }

        void ExtractAuthorizationToken()
        {
            // Calling a oAuth method with the frob variable will 
            // result in getting a token.
            flickr.AuthGetTokenAsync(frob, flickrResult =>
            {
                // Error code 1 gets the authenticate prompt. Any other failure gets a generic
                // retry message and leaves the token unchanged.
                if (flickrResult.HasError)
                {
                    if (flickrResult.ErrorCode == 1)
                    {
                        MessageService.ShowMessage(@"Before uploading you must authenticate.", null, MessageImportance.High);
                    }
                    else
                    {
                        MessageService.ShowMessage(@"Please try again.", null, MessageImportance.High);
                    }
                    return;
                }
                authenticationToken = flickrResult.Result.Token;
                var settingsService = Dependency.Resolve<ISettingsService>();
                // Persisted so the next visit finds a token and skips login.
                settingsService.SetSetting(authTokenSettingsKey, authenticationToken);
                VisualState = "ShowImage";
            });
        }

        bool RequiresAuthentication
        {
            get
            {
                return string.IsNullOrEmpty(authenticationToken);
            }
        }

        void PopulateImage()
        {
            using(var stream = ImageShareService.GetImageStream())
            {
                var bitmapImage = new BitmapImage { CreateOptions = BitmapCreateOptions.DelayCreation };
                bitmapImage.SetSource(stream);
                ImageSource = new WriteableBitmap(bitmapImage);
            }
        }

        void RefreshCommands()
        {
            // Bound buttons re-query CanExecute only after this; without it the upload button
            // would not reflect the uploading flag.
            uploadCommand.RaiseCanExecuteChanged();
            cancelCommand.RaiseCanExecuteChanged();
        }

        public bool Uploading
        {
            get
            {
                return uploading;
            }
            private set
            {
                Assign(() => Uploading, ref uploading, value);
            }
        }

        /// <summary>
        /// Resets the upload state and returns to the page the share started from.
        /// </summary>
        void Cancel()
        {
            Uploading = false;
            RefreshCommands();
            CancelWebRequest();
            ImageShareService.Complete();
        }

        void Upload()
        {
            // Set before RefreshCommands so the upload command reports it cannot run, blocking a
            // second upload until the callback clears it.
            Uploading = true;
            Busy = true;
            RefreshCommands();
            PostPhoto(uploadMessage);
        }

        void LoginToFlickr(WebBrowser webBrowser)
        {
            Busy = false;
            // We first need a Frob to log the user in. The frob
            // is like a reference number between this application and
            // Flickr. Calling the AuthGetFrobAsync method without
            // any parameters allows us to get a from asynchronously. The
            // lambda is the anonymous delegate that will be called
            // as soon as the async method has a response (i.e. success or
            // failure)
            flickr.AuthGetFrobAsync(r =>
            {
                if (!r.HasError)
                {
                    frob = r.Result;
                    // We then use the frob to get the authorization url
                    // (i.e. the web page on flickr.com that asks the user
                    // if they want to let us access their account). We also
                    // need to tell Flickr what level of access we want. In this
                    // case we want Read/Write access (so that we can upload photos
                    string webUrl = flickr.AuthCalcUrlAsync(frob, AuthLevel.Write);
                    // We are going to open the Flickr authorisation page in
                    // the browser control.
                    webBrowser.Navigate(new Uri(webUrl));
                }
                else
                {
                    MessageService.ShowError("An error occured. " + r.Error.Message);
                }
            });
        }

        /// <summary>
        /// Clears the in-memory, stored and client tokens, so RequiresAuthentication is true on the
        /// next navigation.
        /// </summary>
        void Logout()
        {
            authenticationToken = string.Empty;
            var settingsService = Dependency.Resolve<ISettingsService>();
            settingsService.SetSetting(authTokenSettingsKey, authenticationToken);
            flickr.AuthToken = "";
        }

        public void PostPhoto(string message)
        {
            // Opened here and closed only in the upload callback.
            Stream stream = ImageShareService.GetImageStream();
            // The stream is closed as soon as the upload has completed.
            // If the result has an error, its Result must not be used.
            flickr.UploadPictureAsync(stream, "image.jpg", "", message, "", true, true, false, ContentType.Photo, SafetyLevel.None, HiddenFromSearch.None, r =>
            {
                if (stream != null)
                {
                    try
                    {
                        stream.Close();
                    }
                    catch(Exception){}
                }
                // The flags are reset on both success and failure before the result is shown.
                Uploading = false;
                Busy = false;
                RefreshCommands();
                if (r.HasError)
                {
                    MessageService.ShowError(r.Error.Message, "Upload Failed");
                }
                else
                {
                    MessageService.ShowMessage("The image was successfully uploaded.", "Upload Successful", MessageImportance.High);
                }
            });
        }

        public string UploadMessage
        {
            get
            {
                return uploadMessage;
            }
            set
            {
                Assign(() => UploadMessage, ref uploadMessage, value);
            }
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
            get
            {
                return imageSource;
            }
            private set
            {
                Assign(() => ImageSource, ref imageSource, value);
            }
        }

        internal WebBrowser WebBrowser
        {
            get
            {
                return webBrowser;
            }
            set
            {
                // Detaches from the previous browser so one navigation is not handled twice. value
                // must not be null.
                if (webBrowser != null)
                {
                    webBrowser.Navigated -= HandleBrowserNavigated;
                }
                webBrowser = value;
                webBrowser.Navigated += HandleBrowserNavigated;
            }
        }

        bool loggedIn;

        public bool LoggedIn
        {
            get
            {
                return loggedIn;
            }
            private set
            {
                Assign(() => LoggedIn, ref loggedIn, value);
            }
        }


        public void CancelWebRequest()
        {
        }

        static bool firstRun = true;
    }
}
