/*
 * Defines the arguments of the add verb. The client turns each parsed set into one listener
 * registration, at list scope when a list name is given and at site scope otherwise.
 */
using System.Collections.Generic;

using CommandLine;

namespace AutoMate.Triggers.SPEventClient.Options
{
    [Verb("add", HelpText = "Add new SharePoint trigger event listeners.")]
    public class CreateOptions
    {
        [Option('n', "name", Required = true, HelpText = "Name of the application.")]
        public string Name { get; set; }

        [Option('i', "id", Required = false, HelpText = "Id of the trigger.")]
        public string Id { get; set; }

        [Option('s', "site", Required = true, HelpText = "Site url of listener.")]
        public string Site { get; set; }

        /// <summary>
        /// Takes several event names after the flag, and all of them go to a single create call.
        /// </summary>
        [Option('e', "events", Required = true, HelpText = "Event names to listen to.")]
        public IEnumerable<string> Events { get; set; }

        [Option('l', "list", Required = false, HelpText = "Name of list when using list scope.")]
        public string List { get; set; }

        [Option('p', "port", Required = true, HelpText = "Port of callback pipe.")]
        public int Port { get; set; }
    }
}
