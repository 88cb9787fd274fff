/*
 * Parses one of the add, list or delete verbs and forwards its options to an event listener client
 * that creates, prints or removes SharePoint event listeners. Parse failures and exceptions are
 * written to the Windows event log under a fixed source, which is registered first if it does not
 * exist. The process returns 0 on success, 1 when arguments fail to parse and 2 when any step
 * throws.
 */
using System;
using System.Linq;
using System.Text;
using System.Diagnostics;
using System.Collections.Generic;

using CommandLine;
using CommandLine.Text;

using AutoMate.Triggers.SPEventClient.Options;
using AutoMate.Triggers.SPEventListener;

namespace AutoMate.Triggers.SPEventClient
{
    internal class SPEventConsoleClient
    {
        private const string SOURCE           = "Automate 2022";
        private const string SOURCE_TYPE      = "Application";
        
        static int Main(string[] args)
        {
            // Holds the trigger id from add or delete so the catch block can name it, and it stays
            // empty for list.
            var id = string.Empty;
            try
            {
                if (!EventLog.SourceExists(SOURCE))
                {
                    EventLog.CreateEventSource(SOURCE, SOURCE_TYPE);
                }

                // Verbs and option names match regardless of case, and the parser writes its own
                // help or error text to standard output.
                var parser       = new Parser(x =>
                {
                    x.CaseSensitive = false;
                    x.HelpWriter = Console.Out;
                });
                var failed   = false;
                var result   = parser.ParseArguments<CreateOptions, ListOptions, DeleteOptions>(args);
                // Built before dispatch so the not-parsed handler can copy the text into the event
                // log entry.
                var helpText = HelpText.AutoBuild(result, h =>
                {
                    h.Heading = SOURCE;
                    return HelpText.DefaultParsingErrorsHandler(result, h);
                }, e => e);

                result.WithParsed<CreateOptions>(opt =>
                {
                    id = opt.Id;
                    var client       = new EventListenerClient();
                    // A null, empty or whitespace list name selects site scope with an empty list
                    // name, and otherwise the listener is bound to that list.
                    if (string.IsNullOrWhiteSpace(opt.List))
                    {
                        client.CreateEventListener(opt.Name, opt.Site, EventListenerClient.ScopeType.Site, string.Empty, opt.Events.ToList(), SPEventService.CreateReceiverData(opt.Port, opt.Name));                        
                    }
                    else 
                    {
                        client.CreateEventListener(opt.Name, opt.Site, EventListenerClient.ScopeType.List, opt.List, opt.Events.ToList(), SPEventService.CreateReceiverData(opt.Port, opt.Name));
                    }
                })
                .WithParsed<ListOptions>(opt =>
                {
                    var client       = new EventListenerClient();
                    var listeners = client.GetEventListeners(opt.Name, opt.Site, opt.Scope, opt.List);
                    PrintEventListeners(listeners);
                })
                .WithParsed<DeleteOptions>(opt =>
                {
                    id = opt.Id;
                    var client = new EventListenerClient();
                    // Only a null or empty list name selects site scope here, so a whitespace-only
                    // name goes through with list scope.
                    client.DeleteEventListeners(opt.Name, opt.Site, string.IsNullOrEmpty(opt.List) ? EventListenerClient.ScopeType.Site : EventListenerClient.ScopeType.List, opt.List, opt.Events.ToArray());
                })
                .WithNotParsed(x =>
                {
                    EventLog.WriteEntry(SOURCE, $"SharePoint trigger failed parsing arguments. {Environment.NewLine}{helpText}");
                    failed = true;
                });

                if (failed)
                {
                    return 1;
                }
            }
            catch(Exception e)
            {
                // Logging is wrapped so that a failure to write the event log cannot escape Main,
                // and exit code 2 is still returned.
                try
                {
                    EventLog.WriteEntry(SOURCE, $"SharePoint trigger {id} failed : {e.Message}");
                }
                catch
                {
                }
                return 2;
            }

            return 0;
        }

        private static void PrintEventListeners(List<EventReceiver> listeners)
        {
            // Negative alignments left-justify each column to its width, and longer values are not
            // cut, so they push later columns right.
            var format = "{0, -38} {1, -10} {2, -20} {3, -15} {4, -10} {5, -20}" + Environment.NewLine;
            var sb = new StringBuilder()
                            .AppendFormat(format, "Id", "Name", "Site", "Event", "Data", "List");

            listeners.ForEach(x => sb.AppendFormat(format, x.Id, x.Name, x.SiteUrl, x.Event, x.Data, x.List));

            Console.WriteLine(sb.ToString());
        }
    }
}
