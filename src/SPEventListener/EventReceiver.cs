namespace AutoMate.Triggers.SPEventListener
{
    /// <summary>
    /// One event receiver of a site or list, as the list verb prints it.
    /// </summary>
    public class EventReceiver
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string SiteUrl { get; set; }
        public string Event { get; set; }
        public string Data { get; set; }
        public string List { get; set; }
    }
}
