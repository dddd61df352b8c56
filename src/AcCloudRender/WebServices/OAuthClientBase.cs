using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web;

using Autodesk.AutoCAD.Internal;

namespace Autodesk.AutoCAD.WebServices
{
    // Base of the web service clients: creates requests signed with OAuth 1.0 (RFC 5849, HMAC-SHA1)
    public class OAuthClientBase
    {
        // Credentials set by the caller; getting a token is not this library's job
        public static string ConsumerKey { get; set; }
        /// <summary>
        /// These are static, so every client and thread signs with whatever was set last.
        /// </summary>
        public static string ConsumerSecret { get; set; }
        public static string AccessToken { get; set; }
        public static string AccessTokenSecret { get; set; }

        // Creates a request for url with its method set and an OAuth Authorization header
        protected static HttpWebRequest CreateSignedRequest(HttpMethod method, string url, Dictionary<string, string> parameters)
        {
            // Parameters go into the URL's query
            if (parameters != null && parameters.Count > 0)
                url += (url.Contains("?") ? "&" : "?") + String.Join("&", parameters.Select(p => Encode(p.Key) + "=" + Encode(p.Value)));
            // The query is parsed back from this URI, so parameters already in url and those added
            // above are signed alike.
            var uri = new Uri(url);
            string methodName = method.ToString().ToUpperInvariant();

            // oauth_nonce is 32 hex digits, new for every request; the timestamp is whole seconds
            // since 1970 UTC.
            var oauth = new Dictionary<string, string>
            {
                { "oauth_consumer_key", ConsumerKey },
                { "oauth_token", AccessToken },
                { "oauth_nonce", Guid.NewGuid().ToString("N") },
                { "oauth_timestamp", DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString() },
                { "oauth_signature_method", "HMAC-SHA1" },
                { "oauth_version", "1.0" }
            };

            // Signed parameters: the oauth ones and those of the query, encoded and sorted
            var signed = new List<KeyValuePair<string, string>>(oauth);
            // ParseQueryString decodes the values; they are encoded again before sorting.
            var query = HttpUtility.ParseQueryString(uri.Query);
            foreach (string name in query.AllKeys)
            {
                // A repeated name gives one pair per value, which is why sorting also goes by
                // value.
                foreach (string value in query.GetValues(name))
                    signed.Add(new KeyValuePair<string, string>(name, value));
            }
            string normalized = String.Join("&", signed
                .Select(p => new KeyValuePair<string, string>(Encode(p.Key), Encode(p.Value)))
                .OrderBy(p => p.Key, StringComparer.Ordinal)
                .ThenBy(p => p.Value, StringComparer.Ordinal)
                .Select(p => p.Key + "=" + p.Value));

            // Signature base string: method, base URL and parameters
            string baseUrl = uri.Scheme + "://" + uri.Authority + uri.AbsolutePath;
            string baseString = methodName + "&" + Encode(baseUrl) + "&" + Encode(normalized);
            // The "&" stays even when the token secret is null, giving "secret&".
            byte[] key = Encoding.UTF8.GetBytes(Encode(ConsumerSecret) + "&" + Encode(AccessTokenSecret));
            // The signature is added only after hashing, so it is never part of the base string.
            oauth["oauth_signature"] = Convert.ToBase64String(HMACSHA1.HashData(key, Encoding.UTF8.GetBytes(baseString)));

            var request = (HttpWebRequest)WebRequest.Create(uri);
            request.Method = methodName;
            // Every oauth pair, the signature included, is encoded and quoted: name="value".
            request.Headers[HttpRequestHeader.Authorization] = "OAuth " + String.Join(", ", oauth.Select(p => Encode(p.Key) + "=\"" + Encode(p.Value) + "\""));
            return request;
        }

        // Percent-encoding of RFC 3986, as OAuth requires
        private static string Encode(string value)
        {
            return Uri.EscapeDataString(value ?? String.Empty);
        }
    }
}
