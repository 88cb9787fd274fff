/*
 * Defines the arguments of the delete verb. The client removes listeners for the named application
 * and site, at list scope when a list name is present and at site scope when it is null or empty.
 */
using System.Collections.Generic;

using CommandLine;

namespace AutoMate.Triggers.SPEventClient.Options
{
    [Verb("delete", HelpText = "Delete SharePoint trigger event listeners.")]
    public class DeleteOptions
    {
        [Option('n', "name", Required = true, HelpText = "Name of the application.")]
        public string Name { get; set; }

        [Option('i', "id", Required = false, HelpText = "Id of the trigger.")]
        public string Id { get; set; }

        [Option('s', "site", Required = true, HelpText = "Site url of listeners.")]
        public string Site { get; set; }

        [Option('l', "list", Required = false, HelpText = "Name of list when using list scope.")]
        public string List { get; set; }

        /// <summary>
        /// Optional event names, passed on as an array.
        /// </summary>
        [Option('e', "events", Required = false, HelpText = "Event names.")]
        public IEnumerable<string> Events { get; set; }
    }
}
