/*
 * Drives the program from the outside: its entry point with command-line switches, the service's
 * start and stop, the installer, and a console-style worker run against failed logons. Each test
 * that needs state first calls Host.Reset to clear the database and rule file, then seeds log rows
 * or Security events and reads the outcome back through RDPGuardDao or the firewall rule.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceProcess;
using System.Threading.Tasks;
using Xunit;

namespace TorriTra.RDPGuard.Tests
{
    public class JobTests
    {
        /// <summary>
        /// Calls the assembly's entry point by reflection with args as its string array and returns
        /// what it printed; the finally puts the real console back even when the entry point
        /// throws, so later tests still write to it.
        /// </summary>
        private static string RunProgram(params string[] args)
        {
            var output = new StringWriter();
            TextWriter console = Console.Out;
            Console.SetOut(output);
            try
            {
                typeof(RDPGuardThread).Assembly.EntryPoint.Invoke(null, new object[] { args });
            }
            finally
            {
                Console.SetOut(console);
            }
            return output.ToString();
        }

        [Fact]
        public void HelpPrintsTheUsage()
        {
            Assert.Contains("Usage: RDPGuard [/?] [/C] [/L[=%DateTime%]]", RunProgram("/?"));
        }

        [Fact]
        public void LogListsTheEntriesFromTheDateOn()
        {
            Host.Reset();
            using (var dao = new RDPGuardDao("RDPGuard.db3"))
            {
                dao.Insert(new RDPGuardLog() { TimeStamp = new DateTime(2015, 1, 1), Category = RDPGuardLogCategory.Info, Title = "Old", Message = "before" });
                dao.Insert(new RDPGuardLog() { TimeStamp = new DateTime(2015, 4, 4, 13, 0, 0), Category = RDPGuardLogCategory.Warning, Title = "New", Message = "after" });
            }

            // Of the two seeded entries only the 13:00 one lies after the noon cut-off, so it must
            // be printed in the shown layout and "Old" must be absent.
            string fromDate = RunProgram("/L=2015-04-04T12:00:00");
            Assert.Contains("[2015-04-04 13:00:00] - Warning\r\nTitle:   New\r\nMessage: after", fromDate);
            Assert.DoesNotContain("Old", fromDate);

            // A value that is not a date still prints both entries rather than none.
            string all = RunProgram("/L=not-a-date");
            Assert.Contains("Title:   Old", all);
            Assert.Contains("Title:   New", all);
        }

        [Fact]
        public void ConsoleRunBlocksTheAddressOfFourFailedLogons()
        {
            Host.Reset();
            Host.RunWorker(() =>
            {
                Host.WriteLogon("203.0.113.8", 1);
                Host.WriteLogon("203.0.113.7", 4);
            }, "New list: 203.0.113.7");

            using (var rule = new FirewallBlockIpRule(Host.RuleName, ""))
            {
                Assert.True(rule.Enabled);
                Assert.Equal("203.0.113.7", rule.BlockedIPString);
            }
            // Stopping the worker writes a log entry titled "Stop", which must be the latest.
            Assert.Equal("Stop", Host.Log().Last().Title);
        }

        [Fact]
        public void ServiceRunsTheWorkerUntilItStops()
        {
            Host.Reset();
            var service = new Service1();
            var flags = BindingFlags.Instance | BindingFlags.NonPublic;
            // OnStart and OnStop are not public, hence the NonPublic lookup; OnStop runs in a task
            // bounded to 20 seconds so that a stop that hangs fails the test instead of blocking
            // it.
            typeof(Service1).GetMethod("OnStart", flags).Invoke(service, new object[] { new string[0] });
            Assert.True(Task.Run(() => typeof(Service1).GetMethod("OnStop", flags).Invoke(service, new object[0])).Wait(20000));

            var log = Host.Log();
            Assert.Equal("Start", log.First().Title);
            Assert.Equal("Stop", log.Last().Title);
        }

        [Fact]
        public void InstallerInstallsUnderTheServiceName()
        {
            var installer = new ServiceInstaller1().Installers.OfType<ServiceInstaller>().Single();
            Assert.Equal(Service1.SERVICE_NAME, installer.ServiceName);
        }
    }
}
