// A stand-in for a SharePoint server: it answers the REST calls of ../shared/SHAREPOINT.md for every
// site under its url prefix and keeps the receivers in memory. It never calls a receiver back.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Text.RegularExpressions;

using Newtonsoft.Json.Linq;

namespace SharePoint
{
    /// <summary>
    /// Answers the calls of every site under a prefix, each site holding the same lists.
    /// </summary>
    public class SharePointServer
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly string[] lists;
        private readonly string digest = Guid.NewGuid().ToString();
        private readonly JObject receivers = new JObject();

        public SharePointServer(string prefix, params string[] lists)
        {
            listener.Prefixes.Add(prefix);
            this.lists = lists;
        }

        /// <summary>
        /// Answers each request in turn on a background thread.
        /// </summary>
        public void Start()
        {
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    Answer(listener.GetContext());
                }
            }) { IsBackground = true }.Start();
        }

        private void Answer(HttpListenerContext context)
        {
            var request = context.Request;
            var match = Regex.Match(Uri.UnescapeDataString(request.Url.AbsolutePath), @"^(.*)/_api/(contextinfo|web/lists|web(/lists/getbytitle\('(.*)'\))?/eventreceivers(\('(.*)'\))?)$");
            var title = match.Groups[4].Value.Replace("''", "'");
            var status = 200;
            JToken d = null;
            if (!match.Success || (match.Groups[3].Success && !lists.Contains(title)))
            {
                status = 404;
            }
            else if (match.Groups[2].Value == "contextinfo")
            {
                // The digest is answered here for any HTTP method in this stub, unlike SharePoint,
                // which takes contextinfo only as a POST.
                d = new JObject { ["GetContextWebInformation"] = new JObject { ["FormDigestValue"] = digest } };
            }
            else if (request.HttpMethod == "POST" && request.Headers["X-RequestDigest"] != digest)
            {
                status = 403;
            }
            else if (match.Groups[2].Value == "web/lists")
            {
                d = new JObject { ["results"] = new JArray(lists.Select(x => new JObject { ["Title"] = x })) };
            }
            else
            {
                var key = match.Groups[1].Value + "|" + title;
                var all = (JArray)(receivers[key] ?? (receivers[key] = new JArray()));
                if (match.Groups[5].Success)
                {
                    // Fetching one receiver by id with a GET gives 404 in this stub, unlike
                    // SharePoint, which returns that receiver; only a DELETE is honored here.
                    var receiver = request.Headers["X-HTTP-Method"] == "DELETE" ? all.FirstOrDefault(x => (string)x["ReceiverId"] == match.Groups[6].Value) : null;
                    status = receiver == null ? 404 : 200;
                    receiver?.Remove();
                }
                else if (request.HttpMethod == "POST")
                {
                    var receiver = JObject.Parse(new StreamReader(request.InputStream).ReadToEnd());
                    receiver.Remove("__metadata");
                    receiver["ReceiverId"] = Guid.NewGuid().ToString();
                    all.Add(receiver);
                    d = receiver;
                }
                else
                {
                    d = new JObject { ["results"] = all };
                }
            }
            context.Response.StatusCode = status;
            var bytes = Encoding.UTF8.GetBytes(d == null ? string.Empty : new JObject { ["d"] = d }.ToString());
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        public static void Main(string[] args)
        {
            new SharePointServer(args[0], args.Skip(1).ToArray()).Start();
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
