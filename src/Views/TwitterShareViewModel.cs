/*
 * Lets the user post the shared image with a message to Twitpic, using a username and password,
 * through a hand-built multipart POST. Construction loads the image and the saved credentials.
 * Upload checks the form, saves the settings and starts an asynchronous chain: UploadImage, then
 * GetRequestStreamCallback, then GetResponseCallback, which parses the XML reply. The uploading
 * and canSubmit flags decide whether the upload command is enabled. A successful upload or Cancel
 * calls ImageShareService.Complete, which returns to the page that began sharing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Xml.Linq;
using VallaVex.ComponentModel;
using VallaVex.Services;
using VallaVex.Windows;

namespace VallaVex.Social.Views
{
    public class TwitterShareViewModel : UserViewModel
    {
        /// <summary>
        /// These are the keys under which the settings service keeps the user name, the password
        /// and whether the password is saved.
        /// </summary>
        const string usernameSettingKey = @"TwitpicUsername";
        const string passwordSettingKey = @"TwitpicPassword";
        const string savePasswordSettingKey = @"SaveTwitpicPassword";
        bool uploading;
        string uploadMessage;
        readonly DelegateCommand cancelCommand;
        readonly DelegateCommand uploadCommand;
        ImageSource imageSource;
        /// <summary>
        /// The file name sent in the header of the media part.
        /// </summary>
        string uploadFileName = @"SplashLabUpload.jpg";
        /// <summary>
        /// Set to false when the form is found incomplete. While it is false the upload command
        /// stays disabled, until validation reports no errors.
        /// </summary>
        bool canSubmit = true;

        public TwitterShareViewModel()
            : base(SocialResources.TwitterShareView_Title)
        {
            // At design time nothing is loaded, so neither the container nor isolated storage is
            // touched.
            if (EnvironmentValues.DesignTime)
            {
                return;
            }
            // Upload is enabled only while no upload is running and the form has not been marked
            // incomplete.
            uploadCommand = new DelegateCommand(obj => Upload(), obj => !uploading && canSubmit);
            cancelCommand = new DelegateCommand(obj => Cancel());
            // Throws InvalidOperationException if the temporary image file is missing from
            // isolated storage.
            PopulateImage();
            RetrieveSettings();
            NavigatedTo += HandleNavigatedTo;
            ValidationComplete += TwitterShareViewModel_ValidationComplete;
        }

        /// <summary>
        /// Re-enables submission once validation ends clean. That is the case when there is no
        /// error collection while canSubmit is false, or when the collection is empty. A non-empty
        /// collection leaves canSubmit as it is.
        /// </summary>
        void TwitterShareViewModel_ValidationComplete(object sender, ValidationCompleteEventArgs e)
        {
            if ((!canSubmit && e.Errors == null) || (e.Errors != null && !e.Errors.Any()))
            {
                canSubmit = true;
                RefreshCommands();
            }
        }

        /// <summary>
        /// Fills the form from stored settings. The user name and password default to null, and the
        /// save flag defaults to false, when they are absent.
        /// </summary>
        void RetrieveSettings()
        {
            var settingsService = Dependency.Resolve<ISettingsService>();
            Username = settingsService.GetSetting<string>(usernameSettingKey, null);
            Password = settingsService.GetSetting<string>(passwordSettingKey, null);
            SavePassword = settingsService.GetSetting(savePasswordSettingKey, false);
        }


        /// <summary>
        /// The user name is always stored. The password is stored only when SavePassword is on;
        /// otherwise null is written, replacing any password saved earlier.
        /// </summary>
        void SaveSettings()
        {
            var settingsService = Dependency.Resolve<ISettingsService>();
            settingsService.SetSetting(usernameSettingKey, username);
            settingsService.SetSetting(passwordSettingKey, savePassword ? password : null);
            settingsService.SetSetting(savePasswordSettingKey, savePassword);
        }

        void HandleNavigatedTo(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Decodes the temporary image while its stream is open, and exposes it as a
        /// WriteableBitmap for binding.
        /// </summary>
        void PopulateImage()
        {
            using (var stream = ImageShareService.GetImageStream())
            {
                var bitmapImage = new BitmapImage {CreateOptions = BitmapCreateOptions.DelayCreation};
                bitmapImage.SetSource(stream);
                ImageSource = new WriteableBitmap(bitmapImage);
            }
        }

        /// <summary>
        /// Both commands are refreshed together so that bound buttons query CanExecute again after
        /// uploading or canSubmit changes.
        /// </summary>
        void RefreshCommands()
        {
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
        /// Clears the uploading flag, aborts any request in flight, then navigates back to the page
        /// that started sharing.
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
            // IsComplete receives three callbacks. The first is UploadCore. The second marks the
            // form incomplete, which disables upload, and tells the user. The third formats an
            // exception's message into an error.
            IsComplete(
                UploadCore,
                () =>
                {
                    canSubmit = false;
                    RefreshCommands();
                    MessageService.ShowMessage(SocialResources.Common_PleaseCompleteTheForm,
                                               "Form Incomplete",
                                               MessageImportance.High);
                }, exception => MessageService.ShowError(String.Format(SocialResources.Common_AnErrorOccured_Format1, exception.Message)));
        }

        /// <summary>
        /// Flags are set and the commands refreshed before the request starts, so the upload button
        /// is disabled while the asynchronous chain runs. Settings are saved only on this path,
        /// after the form check.
        /// </summary>
        void UploadCore()
        {
            Uploading = true;
            Busy = true;
            SaveSettings();
            RefreshCommands();
            UploadImage();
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

        string username;

        [Validate]
        public string Username
        {
            get
            {
                return username;
            }
            set
            {
                Assign(() => Username, ref username, value);
            }
        }

        string password;

        [Validate]
        public string Password
        {
            get
            {
                return password;
            }
            set
            {
                Assign(() => Password, ref password, value);
            }
        }

        /// <summary>
        /// Yields one required-field error when the value is null, empty or whitespace: code 1 for
        /// Username and code 2 for Password. Other property names and non-blank values yield
        /// nothing. For example, setting Password to three spaces yields error 2.
        /// </summary>
        protected override IEnumerable<DataValidationError> GetPropertyErrors(string propertyName, object value)
        {
            if (String.IsNullOrWhiteSpace((string)value))
                switch (propertyName)
                {
                    case "Username":
                        yield return new DataValidationError(1,
                                                             string.Format(SocialResources.Common_RequiredFieldMissing_Format1,
                                                                          SocialResources.
                                                                               Common_Username_TextBoxTitle));
                        break;
                    case "Password":
                        yield return new DataValidationError(2,
                                                             string.Format(SocialResources.Common_RequiredFieldMissing_Format1,
                                                                          SocialResources.
                                                                              Common_Password_TextBoxTitle));
                        break;
                }
        }

        bool savePassword;

        public bool SavePassword
        {
            get
            {
                return savePassword;
            }
            set
            {
                Assign(() => SavePassword, ref savePassword, value);
            }
        }

        /// <summary>
        /// Kept so that Cancel can abort it. It is set when an upload starts and is not cleared
        /// afterwards.
        /// </summary>
        HttpWebRequest webRequest;

        /// <summary>
        /// Does nothing before the first upload. After that it aborts the most recently created
        /// request.
        /// </summary>
        public void CancelWebRequest()
        {
            if (webRequest != null)
            {
                webRequest.Abort();
            }
        }

        /// <summary>
        /// Starts the chain. The upload URL comes from the container under TwitpicUploadUrl, with a
        /// built-in fallback. The request stream is then requested, with the request itself passed
        /// as state. Exceptions thrown synchronously here reset Busy and Uploading and are shown to
        /// the user.
        /// </summary>
        void UploadImage()
        {
            try
            {
                string uploadUrl;
                if (!Dependency.TryResolve(out uploadUrl, "TwitpicUploadUrl"))
                {
                    uploadUrl = @"https://twitpic.com/api/uploadAndPost";
                }
                webRequest = (HttpWebRequest)WebRequest.Create(uploadUrl);
                webRequest.ContentType = @"application/x-www-form-urlencoded";
                webRequest.Method = @"POST";
                webRequest.BeginGetRequestStream(GetRequestStreamCallback, webRequest);
            }
            catch (Exception exception)
            {
                Busy = false;
                Uploading = false;
                RefreshCommands();
                MessageService.ShowError(String.Format(SocialResources.Common_UnableToUploadImage_Format1, exception.Message));
            }
        }

        /// <summary>
        /// Runs once the request stream is ready. It reads the image bytes and writes a
        /// multipart/form-data body with the parts media, username, password and message. It then
        /// starts waiting for the response. Any exception resets the flags and reports the failure.
        /// </summary>
        void GetRequestStreamCallback(IAsyncResult asynchronousResult)
        {
            try
            {
                var request = (HttpWebRequest)asynchronousResult.AsyncState;
                // ISO-8859-1 maps each byte to exactly one character and back, so the binary image
                // can travel inside the text body unchanged.
                string encoding = "iso-8859-1";
                var bytes = ImageShareService.GetImageBytes();
                if (bytes == null)
                {
                    throw new InvalidOperationException(@"ImageShareService return null bytes.");
                }
                using (var postStream = request.EndGetRequestStream(asynchronousResult))
                {
                    // A fresh GUID serves as the boundary. The content type is replaced here so
                    // that it names this boundary, overriding the form-urlencoded type set in
                    // UploadImage.
                    var boundary = Guid.NewGuid().ToString();
                    request.ContentType = String.Format("multipart/form-data; boundary={0}", boundary);

                    // Each part opens with the separator, and the body ends with the footer, which
                    // adds a trailing double dash as multipart format requires.
                    string separator = String.Format("--{0}", boundary);
                    string footer = String.Format("--{0}--", boundary);
                    var builder = new StringBuilder();
                    builder.AppendLine(separator);
                    string fileHeader = String.Format("Content-Disposition: file; name=\"{0}\"; filename=\"{1}\"; ", "media", uploadFileName);
                    var encoder = Encoding.GetEncoding(encoding);
                    string data = encoder.GetString(bytes, 0, bytes.Length);
                    builder.AppendLine(fileHeader);
                    builder.AppendLine(String.Format("Content-Type: {0};", "image/jpeg"));
                    builder.AppendLine();
                    builder.AppendLine(data);

                    builder.AppendLine(separator);
                    builder.AppendLine(String.Format("Content-Disposition: form-data; name=\"{0}\"", "username"));
                    builder.AppendLine();
                    // A null user name or password is sent as an empty field.
                    builder.AppendLine(username ?? string.Empty);

                    builder.AppendLine(separator);
                    builder.AppendLine(String.Format("Content-Disposition: form-data; name=\"{0}\"", "password"));
                    builder.AppendLine();
                    builder.AppendLine(password ?? string.Empty);

                    builder.AppendLine(separator);
                    builder.AppendLine(String.Format("Content-Disposition: form-data; name=\"{0}\"", "message"));
                    builder.AppendLine();
                    builder.AppendLine(uploadMessage);

                    builder.AppendLine(footer);
                    // With this single-byte encoding the byte count equals the string length,
                    // which is the count passed to Write.
                    byte[] bodyBytes = encoder.GetBytes(builder.ToString());
                    postStream.Write(bodyBytes, 0, builder.ToString().Length);
                }
                // The body stream is closed by the using block before the response is requested.
                request.BeginGetResponse(GetResponseCallback, request);
            }
            catch (Exception exception)
            {
                Busy = false;
                Uploading = false;
                RefreshCommands();
                MessageService.ShowError(String.Format(SocialResources.Common_UnableToUploadImage_Format1, exception.Message));
            }
        }

        /// <summary>
        /// Turns any exception from the response step into an error message, such as a failed
        /// request or a malformed reply.
        /// </summary>
        void GetResponseCallback(IAsyncResult asynchronousResult)
        {
            try
            {
                GetResponseCallbackAux(asynchronousResult);
            }
            catch (Exception exception)
            {
                MessageService.ShowError(String.Format(SocialResources.Common_UnableToUploadImage_Format1, exception.Message));
            }
        }

        /// <summary>
        /// Clears the flags before reading the response, so the UI is released even if parsing
        /// throws. A root rsp element is required, and its status or stat attribute gives the
        /// result. For example, stat fail with one err child whose msg is X shows X as the failure
        /// reason, while stat ok confirms success and calls Complete.
        /// </summary>
        void GetResponseCallbackAux(IAsyncResult asynchronousResult)
        {
            Uploading = false;
            Busy = false;
            RefreshCommands();
            var request = (HttpWebRequest)asynchronousResult.AsyncState;
            using (var response = (HttpWebResponse)request.EndGetResponse(asynchronousResult))
            {
                using (var stream = response.GetResponseStream())
                {
                    using (var reader = new StreamReader(stream))
                    {
                        var document = XDocument.Parse(reader.ReadToEnd());
                        var rspElement = document.Element(XName.Get("rsp"));
                        if (rspElement == null)
                        {
                            throw new Exception("Twitpic response format invalid.");
                        }
                        string result;
                        // The status attribute is preferred. When it is absent, stat is read
                        // instead, and a missing stat throws, which GetResponseCallback reports.
                        if (rspElement.Attribute(XName.Get("status")) != null)
                        {
                            result = rspElement.Attribute(XName.Get("status")).Value;
                        }
                        else
                        {
                            result = rspElement.Attribute(XName.Get("stat")).Value;
                        }
                        if (result.CompareTo("fail") == 0)
                        {
                            // When several err elements exist, the message of the last one wins.
                            foreach (var errElement in document.Descendants("err"))
                            {
                                result = errElement.Attribute(XName.Get("msg")).Value;
                            }
                        }
                        // Only the exact text ok counts as success. Anything else, including an
                        // err message, is shown as the reason the upload failed.
                        if (result.Equals("ok"))
                        {
                            MessageService.ShowMessage("The image was uploaded to twitter.", "Upload Successful", MessageImportance.High);
                            ImageShareService.Complete();
                        }
                        else
                        {
                            MessageService.ShowError(String.Format(SocialResources.Common_UnableToUploadImage_Format1, result));
                        }
                    }
                }
            }
        }
    }
}
