// Stand-in for the FlickrNet client: the desktop sign-in (frob, authorisation address, token) and
// the photo upload, with Flickr's signed requests and its XML replies. It keeps the real addresses;
// when SHARE_SERVER is set, every request goes there instead, path and query kept.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace FlickrNet
{
    public enum AuthLevel
    {
        Write
    }

    public enum ContentType
    {
        Photo = 1
    }

    public enum SafetyLevel
    {
        None
    }

    public enum HiddenFromSearch
    {
        None
    }

    public class Auth
    {
        public string Token { get; internal set; }
    }

    public class FlickrResult<T>
    {
        public bool HasError
        {
            get { return Error != null; }
        }

        public int ErrorCode { get; internal set; }

        public Exception Error { get; internal set; }

        public T Result { get; internal set; }
    }

    public class Flickr
    {
        static readonly HttpClient client = new HttpClient();
        readonly string apiKey;
        readonly string sharedSecret;

        public Flickr(string apiKey, string sharedSecret, string token)
        {
            this.apiKey = apiKey;
            this.sharedSecret = sharedSecret;
            AuthToken = token;
        }

        public string AuthToken { get; set; }

        public void AuthGetFrobAsync(Action<FlickrResult<string>> callback)
        {
            var parameters = Signed(new Dictionary<string, string> { { "method", "flickr.auth.getFrob" } });
            Call(() => client.GetAsync(Address("https://api.flickr.com/services/rest/?" + parameters)), rsp => rsp.Element("frob").Value, callback);
        }

        public string AuthCalcUrlAsync(string frob, AuthLevel authLevel)
        {
            return "https://www.flickr.com/services/auth/?" + Signed(new Dictionary<string, string> { { "perms", authLevel.ToString().ToLowerInvariant() }, { "frob", frob } });
        }

        /// <summary>
        /// Exchanges the authorised frob for a token, which also becomes AuthToken.
        /// </summary>
        public void AuthGetTokenAsync(string frob, Action<FlickrResult<Auth>> callback)
        {
            var parameters = Signed(new Dictionary<string, string> { { "method", "flickr.auth.getToken" }, { "frob", frob } });
            Call(() => client.GetAsync(Address("https://api.flickr.com/services/rest/?" + parameters)), rsp =>
            {
                AuthToken = rsp.Element("auth").Element("token").Value;
                return new Auth { Token = AuthToken };
            }, callback);
        }

        public void UploadPictureAsync(Stream stream, string fileName, string title, string description, string tags, bool isPublic, bool isFamily, bool isFriend, ContentType contentType, SafetyLevel safetyLevel, HiddenFromSearch hiddenFromSearch, Action<FlickrResult<string>> callback)
        {
            // The contentType, safetyLevel and hiddenFromSearch arguments are not sent here,
            // whereas FlickrNet sends each one set to a value other than None.
            var fields = new Dictionary<string, string>
            {
                { "title", title }, { "description", description ?? string.Empty }, { "tags", tags }, { "auth_token", AuthToken },
                { "is_public", isPublic ? "1" : "0" }, { "is_family", isFamily ? "1" : "0" }, { "is_friend", isFriend ? "1" : "0" }
            };
            Signed(fields);
            var content = new MultipartFormDataContent();
            foreach (var field in fields)
            {
                content.Add(new StringContent(field.Value), field.Key);
            }
            content.Add(new StreamContent(stream), "photo", fileName);
            Call(() => client.PostAsync(Address("https://up.flickr.com/services/upload/"), content), rsp => rsp.Element("photoid").Value, callback);
        }

        /// <summary>
        /// Adds api_key and api_sig, the MD5 of the secret and the sorted names and values, and
        /// returns the parameters as a query.
        /// </summary>
        string Signed(Dictionary<string, string> parameters)
        {
            parameters["api_key"] = apiKey;
            var text = sharedSecret + string.Concat(parameters.OrderBy(parameter => parameter.Key, StringComparer.Ordinal).Select(parameter => parameter.Key + parameter.Value));
            parameters["api_sig"] = string.Concat(MD5.HashData(Encoding.UTF8.GetBytes(text)).Select(b => b.ToString("x2")));
            return string.Join("&", parameters.Select(parameter => parameter.Key + "=" + Uri.EscapeDataString(parameter.Value)));
        }

        static Uri Address(string address)
        {
            var server = Environment.GetEnvironmentVariable("SHARE_SERVER");
            var uri = new Uri(address);
            return string.IsNullOrEmpty(server) ? uri : new Uri(new Uri(server), uri.PathAndQuery);
        }

        /// <summary>
        /// Sends the request on another thread and hands the callback Flickr's reply: the result, or
        /// the error code and message of a fail reply.
        /// </summary>
        static void Call<T>(Func<Task<HttpResponseMessage>> send, Func<XElement, T> read, Action<FlickrResult<T>> callback)
        {
            Task.Run(() =>
            {
                var result = new FlickrResult<T>();
                try
                {
                    var rsp = XDocument.Parse(send().Result.Content.ReadAsStringAsync().Result).Root;
                    var error = rsp.Element("err");
                    if (error == null)
                    {
                        result.Result = read(rsp);
                    }
                    else
                    {
                        result.ErrorCode = (int)error.Attribute("code");
                        // A fail reply becomes a plain Exception carrying Flickr's message, where
                        // FlickrNet uses its own Flickr exception types.
                        result.Error = new Exception((string)error.Attribute("msg"));
                    }
                }
                catch (Exception exception)
                {
                    result.Error = exception;
                }
                callback(result);
            });
        }
    }
}
