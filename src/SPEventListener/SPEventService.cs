using System.Net;

namespace AutoMate.Triggers.SPEventListener
{
    public static class SPEventService
    {
        /// <summary>
        /// The url that SharePoint calls when an event fires, kept as the receiver's data.
        /// </summary>
        public static string CreateReceiverData(int port, string name)
        {
            return $"http://{Dns.GetHostName()}:{port}/{name}";
        }
    }
}
