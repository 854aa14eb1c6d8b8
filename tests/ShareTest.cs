using System;
using System.IO;
using System.IO.IsolatedStorage;
using System.Windows;
using System.Windows.Controls;
using VallaVex.Social.Example;
using VallaVex.Social.Views;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VallaVex.Social.Tests
{
    /// <summary>
    /// Each test stands where the example stands after Share: on the start page, with the image in
    /// isolated storage. Two stand-in servers run: Server, and OtherServer, which knows the same
    /// application and account but none of the tokens that Server issued.
    /// </summary>
    public abstract class ShareTest
    {
        protected const string Server = @"http://127.0.0.1:5181";
        protected const string OtherServer = @"http://127.0.0.1:5182";
        protected static readonly string Folder = Path.Combine(Path.GetTempPath(), "VallaVex.Social.Tests." + Guid.NewGuid().ToString("N"));
        protected static readonly string OtherFolder = Folder + ".other";

        static ShareTest()
        {
            new ShareServer.ShareServer(new[] { Server, Folder, Program.FacebookAppId, Program.FlickrApiKey, Program.FlickrSecret, "alice", "secret" });
            new ShareServer.ShareServer(new[] { OtherServer, OtherFolder, Program.FacebookAppId, Program.FlickrApiKey, Program.FlickrSecret, "alice", "secret" });
        }

        protected readonly byte[] Image = new byte[3000];
        protected readonly Frame Frame;

        protected ShareTest()
        {
            for (var i = 0; i < Image.Length; i++)
            {
                Image[i] = (byte)(i * 7);
            }
            var path = Path.Combine(Folder, "photo.jpg");
            File.WriteAllBytes(path, Image);
            Environment.SetEnvironmentVariable("SHARE_SERVER", Server);
            IsolatedStorageSettings.ApplicationSettings.Clear();
            Frame = Program.Start(path, TextWriter.Null);
        }

        protected T Page<T>()
        {
            return (T)((FrameworkElement)Frame.Content).DataContext;
        }

        protected T Open<T>(SocialNetworkType network)
        {
            Program.Tap(Page<SelectShareServiceViewModel>().AcceptCommand, network);
            return Page<T>();
        }

        protected static bool Shown(string text)
        {
            return Program.WaitFor(() => Program.Output.ToString().Contains(text));
        }

        /// <summary>
        /// The bytes and the message of the last upload the server kept in the folder.
        /// </summary>
        protected static byte[] LastUpload(string folder, out string message)
        {
            var number = Directory.GetFiles(folder, "*.txt").Length;
            message = File.ReadAllText(Path.Combine(folder, number + ".txt"));
            return File.ReadAllBytes(Path.Combine(folder, number + ".jpg"));
        }
    }
}
