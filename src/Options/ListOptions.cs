/*
 * Defines the arguments of the list verb, which the client uses to fetch existing listeners and
 * print them as a table.
 */
using CommandLine;

using AutoMate.Triggers.SPEventListener;

namespace AutoMate.Triggers.SPEventClient.Options
{
    [Verb("list", HelpText = "List existing SharePoint trigger event listeners.")]
    public class ListOptions
    {
        [Option('n', "name", Required = true, HelpText = "Name of the application.")]
        public string Name { get; set; }

        [Option('s', "site", Required = true, HelpText = "Site url of listener.")]
        public string Site { get; set; }

        [Option('l', "list", Required = false, HelpText = "Name of list when using list scope.")]
        public string List { get; set; }

        /// <summary>
        /// Defaults to All when the flag is left out, and the value is passed unchanged to the
        /// listener query.
        /// </summary>
        [Option('t', "type", Required = false, HelpText = "Scope type of listeners.  If not specified, all types of listeners will be listed.")]
        public EventListenerClient.ScopeType Scope { get; set; } = EventListenerClient.ScopeType.All;
    }
}
