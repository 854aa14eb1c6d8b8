/*
 * Hands an image to a sharing flow. Share records the image location, the completion callback and
 * the page on screen, then navigates to the share start page. Share pages later read the image
 * from isolated storage through the static helpers, and call Complete to return to the recorded
 * page. Because this state is static, a later Share overwrites the state of an earlier one.
 * MockImageShareService checks its arguments and invokes the callback at once, without navigating.
 */
using System;
using System.IO;
using System.IO.IsolatedStorage;
using System.Windows;
using System.Windows.Controls;
using VallaVex.Data;
using VallaVex.Services;
using VallaVex.Windows.Navigation;

namespace VallaVex.Social
{
    public class ImageShareService : IImageShareService
    {
        static Uri beginSource;

        public void Share(Uri imageLocation, Action imageSharedAction)
        {
            ImageLocation = ArgumentValidator.AssertNotNull(imageLocation, "imageLocation");
            ImageSharedAction = ArgumentValidator.AssertNotNull(imageSharedAction, "imageSharedAction");
            var frame = (Frame)Application.Current.RootVisual;
            // This is remembered so that Complete can navigate back to the page that started
            // sharing.
            beginSource = frame.CurrentSource;
            var navigationService = Dependency.Resolve<INavigationService>();
            navigationService.Navigate(ResourcePaths.ShareStartPage);
        }

        internal static void Complete()
        {
            // Navigation is queued on the UI dispatcher, so Complete can be called from a
            // background callback such as a web response handler.
            Deployment.Current.Dispatcher.BeginInvoke(
                () =>
                {
                    var navigationService = Dependency.Resolve<INavigationService>();
                    navigationService.Navigate(beginSource);
                });
        }

        internal static Uri ImageLocation
        {
            get;
            set;
        }

        internal static Action ImageSharedAction
        {
            get;
            set;
        }

        /// <summary>
        /// Drops everything up to and including the first slash. For example, URI text a/b/c.jpg
        /// gives b/c.jpg. When there is no slash, IndexOf returns -1, so the whole string is
        /// returned.
        /// </summary>
        internal static string GetIsolatedStoragePath()
        {
            string uriString = ImageLocation.ToString();
            return uriString.Substring(uriString.IndexOf(@"/") + 1);
        }

        /// <summary>
        /// The caller owns the returned stream and must dispose it. A missing file raises
        /// InvalidOperationException.
        /// </summary>
        internal static Stream GetImageStream()
        {
            string storagePath = GetIsolatedStoragePath();
            using (var storage = IsolatedStorageFile.GetUserStoreForApplication())
            {
                if (!storage.FileExists(storagePath))
                {
                    throw new InvalidOperationException(@"Temporary image file does not exist. " + storagePath);
                }
                else
                {
                    return storage.OpenFile(storagePath, FileMode.Open);
                }
            }
        }

        /// <summary>
        /// Reads the whole file into memory. A missing file here raises a plain Exception instead
        /// of InvalidOperationException.
        /// </summary>
        internal static byte[] GetImageBytes()
        {
            string storagePath = GetIsolatedStoragePath();
            byte[] bytes;
            using (var storage = IsolatedStorageFile.GetUserStoreForApplication())
            {
                if (!storage.FileExists(storagePath))
                {
                    throw new Exception("File does not exist. " + storagePath);
                }
                using (var stream = storage.OpenFile(storagePath, FileMode.Open))
                {
                    bytes = stream.ToBytes();
                }
            }
            return bytes;
        }
    }

    public class MockImageShareService : IImageShareService
    {
        public void Share(Uri imageLocation, Action imageSharedAction)
        {
            ArgumentValidator.AssertNotNull(imageLocation, "imageLocation");
            ArgumentValidator.AssertNotNull(imageSharedAction, "imageSharedAction");
            imageSharedAction();
        }
    }
}
