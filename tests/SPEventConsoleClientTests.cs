using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;

using Xunit;

using AutoMate.Triggers.SPEventListener;
using SharePoint;

namespace AutoMate.Triggers.SPEventClient.Tests
{
    /// <summary>
    /// Runs Main against the stand-in; one class, so that the tests, which share the console and
    /// the environment, run one at a time.
    /// </summary>
    public class SPEventConsoleClientTests
    {
        private readonly string site = "http://127.0.0.1:8091/" + Guid.NewGuid().ToString("N");
        /// <summary>
        /// Not readonly, because the last test swaps it for an existing file path before its final
        /// run.
        /// </summary>
        private string log = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

        /// <summary>
        /// A static constructor runs once for the class, so the listener on port 8091 is bound once
        /// however many tests run.
        /// </summary>
        static SPEventConsoleClientTests()
        {
            new SharePointServer("http://127.0.0.1:8091/", "Tasks", "Documents").Start();
        }

        private (int Code, string Output) Run(params string[] args)
        {
            // Set before every run so that Main logs into this instance's folder; the "local:"
            // form makes Mono's event log write files under that path.
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + log);
            var output = new StringWriter();
            var console = Console.Out;
            // The console is shared by the process, so the original writer goes back in the
            // finally block even when Main throws.
            Console.SetOut(output);
            try
            {
                var main = typeof(EventListenerClient).Assembly.GetType("AutoMate.Triggers.SPEventClient.SPEventConsoleClient")
                    .GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
                // Invoke returns the boxed exit code; an exception from Main arrives wrapped in
                // TargetInvocationException.
                return ((int)main.Invoke(null, new object[] { args }), output.ToString());
            }
            finally
            {
                Console.SetOut(console);
            }
        }

        private int Add(string name, params string[] events)
        {
            // Port 9000 ends up in the receiver's data through CreateReceiverData, which the first
            // test checks.
            return Run(new[] { "add", "-n", name, "-s", site, "-p", "9000", "-e" }.Concat(events).ToArray()).Code;
        }

        /// <summary>
        /// Lists the receivers of name, each as "event list".
        /// </summary>
        private string[] Rows(string name, params string[] args)
        {
            var output = Run(new[] { "list", "-n", name, "-s", site }.Concat(args).ToArray()).Output;
            // Only events starting with "Item" are picked up. For a row like " ItemDeleted <id>
            // Tasks" this gives "ItemDeleted Tasks"; when the list column is blank, the second
            // group is empty and Trim drops the trailing space.
            return Regex.Matches(output, @" (Item\w+) +\S+ +(\w*)").Cast<Match>().Select(x => $"{x.Groups[1]} {x.Groups[2]}".Trim()).ToArray();
        }

        private string EventLog()
        {
            // Directory.GetFiles throws if the folder does not exist, so call this only after a
            // run that logged.
            return string.Concat(Directory.GetFiles(log, "*", SearchOption.AllDirectories).Select(File.ReadAllText));
        }

        [Fact]
        public void AddAtSiteAndListScopeIsListedBack()
        {
            // The lower-case "itemupdated" comes back as "ItemUpdated", so event names are matched
            // without regard to case.
            Assert.Equal(0, Add("Orders", "ItemAdded", "itemupdated"));
            Assert.Equal(0, Add("Orders", "ItemDeleted", "-l", "Tasks"));
            Assert.Equal(new[] { "ItemAdded", "ItemUpdated", "ItemDeleted Tasks" }, Rows("Orders"));
            Assert.Contains(SPEventService.CreateReceiverData(9000, "Orders"), Run("list", "-n", "Orders", "-s", site).Output);
        }

        [Fact]
        public void ListKeepsToItsScopeAndName()
        {
            Add("Orders", "ItemAdded");
            Add("Orders", "ItemDeleted", "-l", "Documents");
            Add("Other", "ItemUpdated", "-l", "Tasks");
            // Orders has no receiver on Tasks, only Other does, so the last query is empty.
            Assert.Equal(new[] { "ItemAdded" }, Rows("Orders", "-t", "Site"));
            Assert.Equal(new[] { "ItemDeleted Documents" }, Rows("Orders", "-t", "List"));
            Assert.Empty(Rows("Orders", "-t", "List", "-l", "Tasks"));
        }

        [Fact]
        public void DeleteRemovesOnlyTheGivenEventsElseAllOfTheName()
        {
            Add("Orders", "ItemAdded", "ItemUpdated", "ItemDeleted");
            Add("Orders", "ItemAdded", "-l", "Tasks");
            Add("Other", "ItemAdded");
            // Without -l, delete acts only at site scope: the ItemAdded receiver on Tasks survives
            // both deletes.
            Assert.Equal(0, Run("delete", "-n", "Orders", "-s", site, "-e", "ItemAdded", "ItemDeleted").Code);
            Assert.Equal(new[] { "ItemUpdated", "ItemAdded Tasks" }, Rows("Orders"));
            Assert.Equal(0, Run("delete", "-n", "Orders", "-s", site).Code);
            Assert.Equal(new[] { "ItemAdded Tasks" }, Rows("Orders"));
            Assert.Single(Rows("Other"));
        }

        [Fact]
        public void BadArgumentsExitOneWithHelpAndLogEntry()
        {
            var run = Run("add", "-n", "Orders", "-s", site);
            Assert.Equal(1, run.Code);
            Assert.Contains("Required option 'e, events' is missing.", run.Output);
            Assert.Contains("SharePoint trigger failed parsing arguments.", EventLog());
        }

        [Fact]
        public void FailingCommandExitsTwoAndLogsItsId()
        {
            // Nothing is added, not even ItemAdded, so all event names are checked before any
            // receiver is created.
            Assert.Equal(2, Add("Orders", "ItemAdded", "NoSuchEvent", "-i", "T1"));
            Assert.Equal(2, Run("delete", "-n", "Orders", "-i", "T2", "-s", site, "-l", "Missing").Code);
            Assert.Empty(Rows("Orders"));
            Assert.Contains("trigger T1 failed : Unknown event NoSuchEvent.", EventLog());
            Assert.Contains("trigger T2 failed : The remote server returned an error: (404) Not Found.", EventLog());
            // With no verb and the log path pointing at a file rather than a folder, Main still
            // exits 2.
            log = GetType().Assembly.Location;
            Assert.Equal(2, Run().Code);
        }
    }
}
