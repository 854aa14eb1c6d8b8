// Stand-in for the Facebook C# SDK client: the sign-in address and its result, and a Graph client
// that posts multipart requests. It keeps the real addresses; when SHARE_SERVER is set, every
// request goes there instead, path and query kept.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace Facebook
{
    public static class FacebookOAuthClient
    {
        public static Uri GetLoginUrl(string appId, Uri redirectUri, string[] extendedPermissions, IDictionary<string, object> parameters)
        {
            var address = "https://www.facebook.com/dialog/oauth?client_id=" + Uri.EscapeDataString(appId)
                + "&redirect_uri=" + Uri.EscapeDataString((redirectUri ?? new Uri("https://www.facebook.com/connect/login_success.html")).ToString())
                + "&scope=" + string.Join(",", extendedPermissions);
            foreach (var parameter in parameters)
            {
                address += "&" + parameter.Key + "=" + Uri.EscapeDataString(Convert.ToString(parameter.Value));
            }
            return new Uri(address);
        }
    }

    public class FacebookOAuthResult
    {
        public bool IsSuccess { get; private set; }

        public string AccessToken { get; private set; }

        public string ErrorDescription { get; private set; }

        /// <summary>
        /// Reads access_token, or error and error_description, from the address's query or fragment.
        /// </summary>
        public static bool TryParse(Uri uri, out FacebookOAuthResult result)
        {
            var values = System.Web.HttpUtility.ParseQueryString(uri.Query.TrimStart('?') + "&" + uri.Fragment.TrimStart('#'));
            result = null;
            if (values["access_token"] != null)
            {
                result = new FacebookOAuthResult { IsSuccess = true, AccessToken = values["access_token"] };
            }
            else if (values["error"] != null)
            {
                result = new FacebookOAuthResult { ErrorDescription = values["error_description"] ?? values["error"] };
            }
            return result != null;
        }
    }

    public class FacebookMediaObject
    {
        byte[] value;

        public string FileName { get; set; }

        public string ContentType { get; set; }

        public void SetValue(byte[] value)
        {
            this.value = value;
        }

        public byte[] GetValue()
        {
            return value;
        }
    }

    public class FacebookApiEventArgs : EventArgs
    {
        readonly object result;

        public FacebookApiEventArgs(object result)
        {
            this.result = result;
        }

        /// <summary>
        /// The reply, parsed; its ToString() is the reply's JSON.
        /// </summary>
        public object GetResultData()
        {
            return result;
        }
    }

    public class FacebookClient
    {
        static readonly HttpClient client = new HttpClient();

        public FacebookClient(string accessToken)
        {
            AccessToken = accessToken;
        }

        public string AccessToken { get; private set; }

        public event EventHandler<FacebookApiEventArgs> PostCompleted;

        /// <summary>
        /// Posts the parameters to the Graph path as multipart form data, a media object as a file,
        /// and raises PostCompleted with the reply on another thread.
        /// </summary>
        public void PostAsync(string path, IDictionary<string, object> parameters, object userState)
        {
            // Only the given parameters are sent: the token passed to the constructor is kept in
            // AccessToken but not added to the request, unlike the Facebook C# SDK, which sends it
            // with each Graph call.
            var content = new MultipartFormDataContent();
            foreach (var parameter in parameters)
            {
                var media = parameter.Value as FacebookMediaObject;
                if (media == null)
                {
                    content.Add(new StringContent(Convert.ToString(parameter.Value)), parameter.Key);
                    continue;
                }
                var file = new ByteArrayContent(media.GetValue());
                file.Headers.ContentType = MediaTypeHeaderValue.Parse(media.ContentType);
                content.Add(file, parameter.Key, media.FileName);
            }
            var server = Environment.GetEnvironmentVariable("SHARE_SERVER");
            var address = new Uri((string.IsNullOrEmpty(server) ? "https://graph.facebook.com" : server.TrimEnd('/')) + path);
            // A failed request or a reply that is not JSON throws inside the task and
            // PostCompleted is never raised, unlike the SDK, which raises it with the event's
            // Error set; userState is not used here.
            Task.Run(() =>
            {
                var reply = client.PostAsync(address, content).Result.Content.ReadAsStringAsync().Result;
                var handler = PostCompleted;
                if (handler != null)
                {
                    handler(this, new FacebookApiEventArgs(JsonNode.Parse(reply)));
                }
            });
        }
    }

    public static class HttpUtility
    {
        public static string UrlDecode(string value)
        {
            return WebUtility.UrlDecode(value);
        }

        public static string UrlEncode(string value)
        {
            return WebUtility.UrlEncode(value);
        }
    }
}
