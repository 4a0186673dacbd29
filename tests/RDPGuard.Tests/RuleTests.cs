/*
 * Checks when an address gets blocked: the DAO's count over a time window with a white list, which
 * Security events the worker turns into hits, which log categories are stored by default, and what
 * the first pass does to an existing rule. The DAO test uses its own Rules.db3; the others share
 * RDPGuard.db3 through Host.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace TorriTra.RDPGuard.Tests
{
    public class RuleTests
    {
        /// <summary>
        /// Stores count identical hits, all with the same time and account.
        /// </summary>
        private static void Hit(RDPGuardDao dao, string ip, int count, DateTime time)
        {
            for (int i = 0; i < count; i++)
            {
                dao.Insert(new RDPGuardHit() { TimeStamp = time, LogonAccount = "admin", RemoteIp = ip });
            }
        }

        [Fact]
        public void BlocksOnHitsAboveTheCountWithinTheWindowOutsideTheWhiteList()
        {
            File.Delete(Path.Combine(Host.Dir, "Rules.db3"));
            using (var dao = new RDPGuardDao("Rules.db3"))
            {
                string[] whiteList = { "198.51.100.1" };
                Hit(dao, "203.0.113.1", 3, DateTime.Now);
                Hit(dao, "198.51.100.1", 5, DateTime.Now);
                Hit(dao, "203.0.113.2", 3, DateTime.Now);
                Hit(dao, "203.0.113.2", 1, DateTime.Now.AddHours(-25));
                // With a 24-hour window and a count of 3, .1 has exactly 3 hits, the white-listed
                // address 5 and .2 three recent ones plus one 25 hours old, so none is blocked:
                // the count must be exceeded inside the window.
                Assert.Empty(dao.CalculateBlockedIPs(24, 3, whiteList));

                Hit(dao, "203.0.113.1", 1, DateTime.Now);
                // A fourth hit takes .1 to 4, above 3.
                Assert.Equal(new[] { "203.0.113.1" }, dao.CalculateBlockedIPs(24, 3, whiteList));
                // A second call returns the same address and the block table still holds one row,
                // so a repeat adds no duplicate.
                Assert.Equal(new[] { "203.0.113.1" }, dao.CalculateBlockedIPs(24, 3, whiteList));
                Assert.Single(dao.SelectRDPGuardBlock());
            }
        }

        [Fact]
        public void WorkerTakesHitsOnlyFromFailureAuditsWithAnIPv4AddressAtIndex19()
        {
            Host.Reset();
            Host.RunWorker(() =>
            {
                // Each batch but the last should be ignored: a success audit, an event with only
                // 20 strings and an IPv6 address; the rule must end up with .4 alone.
                Host.WriteLogon("203.0.113.3", 4, EventLogEntryType.SuccessAudit);
                Host.WriteLogon("203.0.113.3", 4, strings: 20);
                Host.WriteLogon("fe80::1", 4);
                Host.WriteLogon("203.0.113.4", 4);
            }, "New list: ");

            using (var rule = new FirewallBlockIpRule(Host.RuleName, ""))
            {
                Assert.Equal("203.0.113.4", rule.BlockedIPString);
            }
        }

        [Fact]
        public void DefaultFilterStoresInfoButNoDebugEntries()
        {
            Host.Reset();
            // Stops right after the startup status, when only startup entries have been logged.
            Host.RunWorker(() => { }, "IP blocks in database");

            var log = Host.Log();
            Assert.Contains(log, l => l.Category == RDPGuardLogCategory.Info && l.Title == "Startup situation");
            Assert.DoesNotContain(log, l => l.Category == RDPGuardLogCategory.Debug);
        }

        [Fact]
        public void FirstPassDisablesARuleWhoseAddressesAreNoLongerBlocked()
        {
            Host.Reset();
            // Leaves an enabled rule for an address the freshly reset database knows nothing of;
            // the worker's first pass must disable it.
            using (var rule = new FirewallBlockIpRule(Host.RuleName, ""))
            {
                rule.BlockedIPString = "203.0.113.5";
                rule.Enabled = true;
            }
            Host.RunWorker(() => { }, "New list: ");

            using (var rule = new FirewallBlockIpRule(Host.RuleName, ""))
            {
                Assert.False(rule.Enabled);
            }
        }
    }
}
