using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

// The tests share RDPGuard.db3, the rule file and the event log variable.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TorriTra.RDPGuard.Tests
{
    /// <summary>
    /// What the tests share: the folder of RDPGuard.exe with its database and the firewall
    /// stand-in's rule file, Mono's local event log and a run of the worker.
    /// </summary>
    static class Host
    {
        public const string RuleName = "RDPGuard Blocks";
        public static readonly string Dir = Path.GetDirectoryName(new Uri(typeof(RDPGuardThread).Assembly.CodeBase).LocalPath);

        /// <summary>
        /// Deletes the database and the rules, and points the Security log at a new folder.
        /// </summary>
        public static void Reset()
        {
            File.Delete(Path.Combine(Dir, "RDPGuard.db3"));
            File.Delete(Path.Combine(Dir, "FirewallRules.txt"));
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE",
                "local:" + Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()));
            EventLog.CreateEventSource("Logon", "Security");
        }

        /// <summary>
        /// Writes events as Windows writes a failed logon: account at index 5, address at 19.
        /// </summary>
        public static void WriteLogon(string ip, int count,
            EventLogEntryType type = EventLogEntryType.FailureAudit, int strings = 21)
        {
            var values = new string[strings];
            values[5] = "admin";
            values[19] = ip;
            for (int i = 0; i < count; i++)
            {
                EventLog.WriteEvent("Logon", new EventInstance(4625, 0, type), values);
            }
        }

        /// <summary>
        /// Starts the worker as Program does, calls whileRunning once it listens to the Security
        /// log, and stops it as the console does once a status message holds the text until.
        /// </summary>
        public static void RunWorker(Action whileRunning, string until)
        {
            var statuses = new ConcurrentQueue<string>();
            var worker = new RDPGuardThread();
            worker.NewStatusMessage += (sender, e) => statuses.Enqueue(e.Value);
            worker.Start();
            try
            {
                // The subscription follows this message at once.
                WaitFor(statuses, "IP blocks in database");
                Thread.Sleep(1000);
                whileRunning();
                WaitFor(statuses, until);
            }
            finally
            {
                worker.Stop(false);
                WaitFor(() => !worker.Running);
            }
            Assert.False(worker.Running);
        }

        private static void WaitFor(ConcurrentQueue<string> statuses, string text)
        {
            WaitFor(() => statuses.Any(s => s.Contains(text)));
            Assert.Contains(statuses, s => s.Contains(text));
        }

        private static void WaitFor(Func<bool> done)
        {
            for (int i = 0; i < 200 && !done(); i++)
            {
                Thread.Sleep(100);
            }
        }

        public static List<RDPGuardLog> Log()
        {
            using (var dao = new RDPGuardDao("RDPGuard.db3"))
            {
                return dao.SelectRDPGuardLog(DateTime.MinValue);
            }
        }
    }
}
