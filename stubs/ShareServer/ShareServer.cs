// Stand-in for the Facebook, Flickr and Twitpic web services, at their real paths, on the address it
// is started with. It signs its one user in at once, issues its own frobs, tokens and ids, keeps each
// upload (the image's bytes and the message) in a folder and prints one line per upload.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace ShareServer
{
    public class ShareServer
    {
        const string Usage = "arguments: URL FOLDER FACEBOOK_APP_ID FLICKR_API_KEY FLICKR_SECRET TWITTER_USERNAME TWITTER_PASSWORD";
        readonly HttpListener listener = new HttpListener();
        readonly string folder;
        readonly string facebookAppId;
        readonly string flickrApiKey;
        readonly string flickrSecret;
        readonly string twitterUsername;
        readonly string twitterPassword;
        readonly HashSet<string> facebookTokens = new HashSet<string>();
        readonly HashSet<string> flickrTokens = new HashSet<string>();
        readonly Dictionary<string, string> frobTokens = new Dictionary<string, string>();
        int uploads;

        public ShareServer(string[] args)
        {
            folder = args[1];
            facebookAppId = args[2];
            flickrApiKey = args[3];
            flickrSecret = args[4];
            twitterUsername = args[5];
            twitterPassword = args[6];
            Directory.CreateDirectory(folder);
            listener.Prefixes.Add(args[0].TrimEnd('/') + "/");
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public static void Main(string[] args)
        {
            if (args.Length != 7)
            {
                Console.WriteLine(Usage);
                return;
            }
            new ShareServer(args);
            Console.WriteLine("Listening on " + args[0] + ", keeping uploads in " + args[1]);
            Thread.Sleep(Timeout.Infinite);
        }

        void Serve()
        {
            while (true)
            {
                var context = listener.GetContext();
                try
                {
                    Handle(context.Request, context.Response);
                }
                catch (Exception exception)
                {
                    Console.WriteLine(context.Request.Url + ": " + exception.Message);
                    context.Response.StatusCode = 500;
                }
                context.Response.Close();
            }
        }

        void Handle(HttpListenerRequest request, HttpListenerResponse response)
        {
            var query = request.QueryString;
            switch (request.Url.AbsolutePath)
            {
                case "/dialog/oauth":
                    if (query["client_id"] != facebookAppId)
                    {
                        Reply(response, 400, "text/html", "<html><body>Unknown application.</body></html>");
                        return;
                    }
                    var accessToken = Guid.NewGuid().ToString("N");
                    facebookTokens.Add(accessToken);
                    // Facebook shows a sign-in and consent page before it redirects; here any
                    // request that carries the known app id is redirected at once, with a fresh
                    // token and an expires_in of 0, and every other parameter is ignored.
                    response.Redirect(query["redirect_uri"] + "#access_token=" + accessToken + "&expires_in=0");
                    return;
                case "/connect/login_success.html":
                    Reply(response, 200, "text/html", "<html><body></body></html>");
                    return;
                case "/me/photos":
                    var photo = ReadForm(request);
                    if (!facebookTokens.Contains(photo["access_token"]))
                    {
                        Reply(response, 400, "application/json", "{\"error\":{\"message\":\"Invalid OAuth access token.\",\"type\":\"OAuthException\",\"code\":190}}");
                        return;
                    }
                    Reply(response, 200, "application/json", "{\"id\":\"" + Keep("Facebook", photo["source"], Utf8(photo["message"])) + "\"}");
                    return;
                case "/services/rest/":
                    Reply(response, 200, "text/xml", FlickrRest(query));
                    return;
                case "/services/auth/":
                    if (query["frob"] == null)
                    {
                        Reply(response, 200, "text/html", "<html><body>The application is authorised.</body></html>");
                    }
                    else if (Signed(query) && frobTokens.ContainsKey(query["frob"]))
                    {
                        var flickrToken = Guid.NewGuid().ToString("N");
                        frobTokens[query["frob"]] = flickrToken;
                        flickrTokens.Add(flickrToken);
                        // Flickr shows its user a page on which to grant the permission; here a
                        // signed request with a known frob is granted at once, with no page, and
                        // answered by a redirect.
                        response.Redirect("http://www.flickr.com/services/auth/");
                    }
                    else
                    {
                        Reply(response, 400, "text/html", "<html><body>Invalid request.</body></html>");
                    }
                    return;
                case "/services/upload/":
                    var upload = ReadForm(request);
                    if (!Signed(upload) || !flickrTokens.Contains(upload["auth_token"]))
                    {
                        Reply(response, 200, "text/xml", Fail(98, "Invalid auth token"));
                        return;
                    }
                    Reply(response, 200, "text/xml", "<rsp stat=\"ok\"><photoid>" + Keep("Flickr", upload["photo"], Utf8(upload["description"])) + "</photoid></rsp>");
                    return;
                case "/api/uploadAndPost":
                    var media = ReadForm(request);
                    if (media["username"] != twitterUsername || media["password"] != twitterPassword)
                    {
                        Reply(response, 200, "text/xml", Fail(401, "Invalid twitter username or password"));
                        return;
                    }
                    // Twitpic's uploadAndPost also posts the message to Twitter; here the upload
                    // is only kept, and the message is stored without the UTF-8 decoding the other
                    // two services apply.
                    Reply(response, 200, "text/xml", "<rsp status=\"ok\"><mediaid>" + Keep("Twitpic", media["media"], media["message"]) + "</mediaid></rsp>");
                    return;
                default:
                    Reply(response, 404, "text/plain", "Not found.");
                    return;
            }
        }

        string FlickrRest(NameValueCollection query)
        {
            if (query["api_key"] != flickrApiKey)
            {
                return Fail(100, "Invalid API Key");
            }
            if (!Signed(query))
            {
                return Fail(96, "Invalid signature");
            }
            string token = null;
            switch (query["method"])
            {
                case "flickr.auth.getFrob":
                    var frob = Guid.NewGuid().ToString("N");
                    frobTokens[frob] = null;
                    return "<rsp stat=\"ok\"><frob>" + frob + "</frob></rsp>";
                case "flickr.auth.getToken":
                    if (query["frob"] == null || !frobTokens.TryGetValue(query["frob"], out token) || token == null)
                    {
                        return Fail(108, "Invalid frob");
                    }
                    // Flickr answers with the signed-in account's nsid and name and the permission
                    // actually granted; here the user is fixed and perms is always write.
                    return "<rsp stat=\"ok\"><auth><token>" + token + "</token><perms>write</perms><user nsid=\"1\" username=\"user\" /></auth></rsp>";
                default:
                    return Fail(112, "Method not found");
            }
        }

        /// <summary>
        /// Checks api_key and api_sig: the MD5 of the secret and the other names and values, sorted.
        /// Values are ISO-8859-1 text of the bytes sent, so their bytes are those that were signed.
        /// </summary>
        bool Signed(NameValueCollection values)
        {
            var text = flickrSecret + string.Concat(values.AllKeys.Where(key => key != "api_sig" && key != "photo").OrderBy(key => key, StringComparer.Ordinal).Select(key => key + values[key]));
            var signature = string.Concat(MD5.HashData(Encoding.Latin1.GetBytes(text)).Select(b => b.ToString("x2")));
            return values["api_key"] == flickrApiKey && values["api_sig"] == signature;
        }

        static string Fail(int code, string message)
        {
            return "<rsp stat=\"fail\"><err code=\"" + code + "\" msg=\"" + message + "\" /></rsp>";
        }

        static string Utf8(string latin1)
        {
            return Encoding.UTF8.GetString(Encoding.Latin1.GetBytes(latin1));
        }

        /// <summary>
        /// Reads a multipart body as ISO-8859-1 text, so that each byte stays one character. Lines
        /// may end in CRLF or LF; the body's first line tells which.
        /// </summary>
        static NameValueCollection ReadForm(HttpListenerRequest request)
        {
            var body = new StreamReader(request.InputStream, Encoding.Latin1).ReadToEnd();
            var boundary = "--" + Regex.Match(request.ContentType, "boundary=\"?([^\";]+)").Groups[1].Value;
            var newline = body.Substring(boundary.Length, 2) == "\r\n" ? "\r\n" : "\n";
            var form = new NameValueCollection();
            foreach (var part in (newline + body).Split(new[] { newline + boundary }, StringSplitOptions.None))
            {
                var end = part.IndexOf(newline + newline);
                var name = end < 0 ? Match.Empty : Regex.Match(part.Substring(0, end), "; name=\"?([^\";\r\n]+)");
                if (name.Success)
                {
                    form[name.Groups[1].Value] = part.Substring(end + 2 * newline.Length);
                }
            }
            return form;
        }

        string Keep(string service, string image, string message)
        {
            var bytes = Encoding.Latin1.GetBytes(image);
            var number = ++uploads;
            File.WriteAllBytes(Path.Combine(folder, number + ".jpg"), bytes);
            File.WriteAllText(Path.Combine(folder, number + ".txt"), message);
            Console.WriteLine("{0} upload {1}: {2} bytes, message \"{3}\"", service, number, bytes.Length, message);
            return number.ToString();
        }

        static void Reply(HttpListenerResponse response, int status, string contentType, string text)
        {
            var bytes = Encoding.UTF8.GetBytes(text);
            response.StatusCode = status;
            response.ContentType = contentType;
            response.OutputStream.Write(bytes, 0, bytes.Length);
        }
    }
}
