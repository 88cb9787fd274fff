/*
 * Manages SharePoint event receivers over the REST api, acting as the current Windows user. Create
 * and delete build one receivers url from the site and optional list title, then post one write
 * per receiver. Listing gathers the site's and lists' receivers that match the name. Reads go
 * through Results and writes through Post, and each call opens its own WebClient.
 */
using System;
using System.Linq;
using System.Net;
using System.Text;
using System.Collections.Generic;

using Newtonsoft.Json.Linq;

namespace AutoMate.Triggers.SPEventListener
{
    /// <summary>
    /// Adds, lists and deletes the event receivers of a SharePoint site or list through its REST api.
    /// </summary>
    public class EventListenerClient
    {
        /// <summary>
        /// Only Get reads All as site plus lists. Create and Delete use the list url only for List,
        /// so they treat All like Site.
        /// </summary>
        public enum ScopeType { All, Site, List }

        /// <summary>
        /// SharePoint's numbers for the events that a receiver can take.
        /// </summary>
        private enum EventType
        {
            /// <summary>
            /// Unset members count up from the last explicit value, so ItemUpdating is 2 and
            /// ItemUpdated is 10002.
            /// </summary>
            ItemAdding = 1, ItemUpdating, ItemDeleting, ItemCheckingIn, ItemCheckingOut, ItemUncheckingOut,
            ItemAttachmentAdding, ItemAttachmentDeleting, ItemFileMoving,
            FieldAdding = 101, FieldUpdating, FieldDeleting, ListAdding, ListDeleting,
            SiteDeleting = 201, WebDeleting, WebMoving, WebAdding,
            ItemAdded = 10001, ItemUpdated, ItemDeleted, ItemCheckedIn, ItemCheckedOut, ItemUncheckedOut,
            ItemAttachmentAdded, ItemAttachmentDeleted, ItemFileMoved, ItemFileConverted,
            FieldAdded = 10101, FieldUpdated, FieldDeleted, ListAdded, ListDeleted,
            SiteDeleted = 10201, WebDeleted, WebMoved, WebProvisioned
        }

        /// <summary>
        /// Adds a receiver named name for each event, on the site or on the list.
        /// </summary>
        public void CreateEventListener(string name, string site, ScopeType scope, string list, List<string> events, string data)
        {
            var url = ReceiversUrl(site, scope == ScopeType.List ? list : null);
            // ToList parses every name before the first post, so an unknown event throws before
            // any receiver is added.
            foreach (var type in events.Select(ToEventType).ToList())
            {
                Post(site, url, new JObject
                {
                    ["__metadata"] = new JObject { ["type"] = "SP.EventReceiverDefinitionCreationInformation" },
                    ["ReceiverName"] = name,
                    ["EventType"] = (int)type,
                    ["ReceiverUrl"] = data
                }.ToString());
            }
        }

        /// <summary>
        /// Answers the receivers named name of the site, of the list (else of every list), or both.
        /// </summary>
        public List<EventReceiver> GetEventListeners(string name, string site, ScopeType scope, string list)
        {
            var lists = new List<string>();
            if (scope != ScopeType.List)
            {
                // An empty entry stands for the site itself. ReceiversUrl then gives the web-level
                // url, and those results carry an empty List.
                lists.Add(string.Empty);
            }
            if (scope != ScopeType.Site)
            {
                // With no list title given, every list's title is fetched. Each title then costs
                // one more receivers request.
                lists.AddRange(string.IsNullOrEmpty(list) ? Results($"{site}/_api/web/lists?$select=Title").Select(x => (string)x["Title"]) : new[] { list });
            }
            return lists.SelectMany(l => Named(ReceiversUrl(site, l), name).Select(x => new EventReceiver
            {
                Id = (string)x["ReceiverId"],
                Name = name,
                SiteUrl = site,
                Event = ((EventType)(int)x["EventType"]).ToString(),
                Data = (string)x["ReceiverUrl"],
                List = l
            })).ToList();
        }

        /// <summary>
        /// Deletes the receivers named name of the site or the list, of the given events if any.
        /// </summary>
        public void DeleteEventListeners(string name, string site, ScopeType scope, string list, string[] events)
        {
            var types = events.Select(ToEventType).ToList();
            var url = ReceiversUrl(site, scope == ScopeType.List ? list : null);
            // An empty event array keeps every receiver with the name. Otherwise only receivers
            // whose numeric EventType is in types are kept.
            foreach (var x in Named(url, name).Where(x => types.Count == 0 || types.Contains((EventType)(int)x["EventType"])))
            {
                Post(site, $"{url}('{x["ReceiverId"]}')", string.Empty, true);
            }
        }

        private static EventType ToEventType(string name)
        {
            // TryParse also takes digits such as "10001". The name check rejects them, because
            // "10001" differs from "ItemAdded", while "itemadded" passes.
            if (!Enum.TryParse(name, true, out EventType type) || !name.Equals(type.ToString(), StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException($"Unknown event {name}.");
            }
            return type;
        }

        private static string ReceiversUrl(string site, string list)
        {
            // Single quotes are doubled for the OData literal, so the title Team's becomes
            // getbytitle('Team''s').
            return $"{site}/_api/web{(string.IsNullOrEmpty(list) ? "" : $"/lists/getbytitle('{list.Replace("'", "''")}')")}/eventreceivers";
        }

        private static IEnumerable<JToken> Named(string url, string name)
        {
            return Results(url).Where(x => (string)x["ReceiverName"] == name);
        }

        private static WebClient Client()
        {
            // The process's Windows credentials authenticate each request, and UTF8 is used to
            // encode and decode strings.
            var web = new WebClient { UseDefaultCredentials = true, Encoding = Encoding.UTF8 };
            web.Headers["Accept"] = "application/json;odata=verbose";
            return web;
        }

        private static JToken Results(string url)
        {
            using (var web = Client())
            {
                // Verbose OData wraps a collection in d.results.
                return JObject.Parse(web.DownloadString(url))["d"]["results"];
            }
        }

        /// <summary>
        /// Sends a write with the form digest that the site hands out for it.
        /// </summary>
        private static void Post(string site, string url, string body, bool delete = false)
        {
            using (var web = Client())
            {
                web.Headers["Content-Type"] = "application/json;odata=verbose";
                // A fresh digest is fetched by an empty post to contextinfo before every write, so
                // each write makes two requests.
                web.Headers["X-RequestDigest"] = (string)JObject.Parse(web.UploadString($"{site}/_api/contextinfo", string.Empty))["d"]["GetContextWebInformation"]["FormDigestValue"];
                if (delete)
                {
                    // The delete is sent as a POST with this override header. IF-MATCH * makes it
                    // apply whatever the item's etag is.
                    web.Headers["X-HTTP-Method"] = "DELETE";
                    web.Headers["IF-MATCH"] = "*";
                }
                web.UploadString(url, body);
            }
        }
    }
}
