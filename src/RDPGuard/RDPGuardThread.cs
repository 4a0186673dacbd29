/*
 * Watches the Security event log for failed logons and stores each one with an IPv4-looking source
 * as a hit in the database. On every loop pass, about three seconds apart, it asks the database
 * which IPs to block and writes that list into one Windows Firewall rule. ThreadInit opens the
 * database, loads settings and the whitelist, opens the rule and subscribes last. ThreadUninit
 * undoes this and disposes the database at the end. The event callback runs on a thread-pool
 * thread, so the callback, the loop and the logging helper lock _dao before using it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;

namespace TorriTra.RDPGuard
{
    public class RDPGuardThread : AFenriMexThread
    {
        /// <summary>
        /// Only four dot-separated groups of one to three digits match. IPv6 text or a placeholder
        /// such as "-" does not match, so such events are never stored.
        /// </summary>
        private static readonly Regex _rexIP = new Regex(@"^\d{1,3}\.\d{1,3}\.\d{1,3}\.\d{1,3}$",
                                                         RegexOptions.Compiled);

        private EventLog _log;
        private RDPGuardDao _dao;
        private FirewallBlockIpRule _firewall;
        /// <summary>
        /// Holds the last list written to the rule, or read from it at start. The loop uses it to
        /// skip firewall updates when nothing changed.
        /// </summary>
        private string _lastBlockString;
        private RDPGuard.Properties.Settings _settings;
        private string[] _settingsWhiteList;
        /// <summary>
        /// Prevents subscribing twice and unsubscribing after a failed subscription, when _log is
        /// still null.
        /// </summary>
        private bool _subscribed;

        public RDPGuardThread()
            : base(3000)
        {
        }

        protected override void ThreadInit()
        {
            string appName = Path.GetFileNameWithoutExtension
                    (Assembly.GetExecutingAssembly().CodeBase);
            _dao = new RDPGuardDao(appName + ".db3");
            _dao.Insert(new RDPGuardLog()
            {
                TimeStamp = DateTime.Now,
                Category = RDPGuardLogCategory.Info,
                Title = "Start",
                Message = "RDPGuard starting..."
            });

            SendStatus(string.Format("[{0}] - {1}\r\nTitle:   {2}\r\nMessage: {3}\r\n",
                            DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                            RDPGuardLogCategory.Info,
                            "Start",
                            "Service starting..."));

            // Must be set before any SendLog* call, because SendLogMessage reads LogCategoryFilter
            // from it.
            _settings = RDPGuard.Properties.Settings.Default;
            _settings.Reload();
            _settingsWhiteList = _settings.WhiteList.Split(new char[] { ',', ';' }).Select(s => s.Trim()).ToArray();
            
            SendLogDebug("Settings loaded", string.Format("HitCount: {0}, BlockDuration: {1}, RuleName: {2}, WhiteList: {3}",
                                _settings.BlockHitCount, _settings.BlockSpanHours, _settings.FirewallRuleName,
                                _settings.WhiteList));


            _firewall = new FirewallBlockIpRule(_settings.FirewallRuleName,
                                "RDPGuard - Automatically generated list of blocked IPs that tried to bruteforce RDP");
            SendLogDebug("Firewall Rule Access", string.Format("Firewall rule \"{0}\" opened.", _settings.FirewallRuleName));
            // A null list from the rule becomes "". This matches an empty computed list, so the
            // first pass leaves the firewall untouched.
            _lastBlockString = _firewall.BlockedIPString??"";
            SendLogInfo("Startup situation", "IP blocks in Firewall rule: " + _lastBlockString);

            var blocks = _dao.SelectRDPGuardBlock();
            SendLogInfo("Startup situation", "IP blocks in database: " +
                                string.Join(",", blocks.Select(b => b.IpAddress).ToArray()));

            // Subscribing last means hits arrive only after _dao, _settings and _firewall exist.
            SubscribeEvents();
        }

        protected override void ThreadLoopAction()
        {
            string blockString = string.Empty;
            lock (_dao)
            {
                // The comparison below works on the joined text, so the same IPs in a different
                // order count as a change.
                blockString = string.Join(",", _dao.CalculateBlockedIPs(_settings.BlockSpanHours,
                                _settings.BlockHitCount, _settingsWhiteList));
            }

            if (!blockString.Equals(_lastBlockString))
            {
                SendLogInfo("Curently blocked IPs", "New list: " + blockString);
                try
                {
                    // An empty list disables the rule instead of writing an empty address list.
                    if (string.IsNullOrEmpty(blockString))
                    {
                        _firewall.Enabled = false;
                        SendLogDebug("Firewall rule changed", "Rule disabled");
                    }
                    else
                    {
                        _firewall.BlockedIPString = blockString;
                        _firewall.Enabled = true;
                        SendLogDebug("Firewall rule changed", "Rule changed and enabled");
                    }
                }
                catch (Exception ex)
                {
                    SendLogError("Firewall rule changed", string.Format("Error: {0}", ex.Message));
                }
                // This is updated even when the firewall call threw. A failed change is therefore
                // not retried until the computed list changes again.
                _lastBlockString = blockString;
            }
            else
            {
                SendLogDebug("Curently blocked IPs", "No change");
            }
        }

        protected override void ThreadUninit()
        {
            UnsubscribeEvents();
            // Unsubscribing comes first so no new hits arrive during teardown. _dao is disposed
            // last because log messages, including UnsubscribeEvents' debug line, still insert
            // into it.
            _firewall.Dispose();
            _firewall = null;

            _dao.Insert(new RDPGuardLog()
            {
                TimeStamp = DateTime.Now,
                Category = RDPGuardLogCategory.Info,
                Title = "Stop",
                Message = "RDPGuard stopping..."
            });

            SendStatus(string.Format("[{0}] - {1}\r\nTitle:   {2}\r\nMessage: {3}\r\n",
                            DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                            RDPGuardLogCategory.Info,
                            "Stop",
                            "Service stopping..."));

            _dao.Dispose();
        }

        private void SubscribeEvents()
        {
            if (_subscribed) return;
            try
            {
                _log = new EventLog("Security");
                _log.EnableRaisingEvents = true;
                _log.EntryWritten += EventLog_EntryWritten;
                SendLogDebug("EventLog subscription", "EventLog Security subscribed.");
                _subscribed = true;
            }
            catch (Exception ex)
            {
                SendLogCritical("LogEntry Subscription", string.Format("Error: {0}", ex.Message));
            }
        }

        private void UnsubscribeEvents()
        {
            if (!_subscribed) return;
            _log.EntryWritten -= EventLog_EntryWritten;
            _log.Dispose();
            _log = null;
            SendLogDebug("EventLog subscription", "EventLog Security unsubscribed.");
            _subscribed = false;
        }

        /// <summary>
        /// Runs for every Security entry, not only failures. The debug line strips '|' from each
        /// replacement string and escapes backslash, CR, LF and tab, so "a|b\c" becomes "ab\\c" and
        /// the '|' separator stays unambiguous. Exceptions are caught and logged so they do not
        /// leave the handler.
        /// </summary>
        private void EventLog_EntryWritten(object sender, EntryWrittenEventArgs e)
        {
            SendLogDebug("EventLog subscription", string.Format("New entry written: {0}, Data: {1}", e.Entry.EntryType,
                            string.Join("|", e.Entry.ReplacementStrings.Select(t => (t ?? "")
                                .Replace("|", "").Replace("\\", "\\\\").Replace("\r", "\\r")
                                .Replace("\n", "\\n").Replace("\t", "\\t")).ToArray())));
            try
            {
                var hit = ParseRDPGuardHit(e.Entry);
                if (hit != null)
                {
                    lock (_dao)
                    {
                        _dao.Insert(hit);
                    }
                    SendLogDebug("EventLog subscription", "New RDPGuardHit recognized and added.");
                }
            }
            catch (Exception ex)
            {
                SendLogExceptionMessage("EventLog subscription", "Exception: " + ex.Message, false);
            }
        }

        private RDPGuardHit ParseRDPGuardHit(EventLogEntry e)
        {
            // Only FailureAudit entries with at least 21 replacement strings pass. Index 19 must
            // match _rexIP and is stored as the IP, and index 5 is stored as the account.
            // TimeStamp is the processing time, not the entry's own time.
            if (e == null || e.EntryType != EventLogEntryType.FailureAudit) return null;
            if (e.ReplacementStrings == null || 
                e.ReplacementStrings.Length < 21) return null;
            if (!_rexIP.IsMatch(e.ReplacementStrings[19])) return null;
            return new RDPGuardHit()
            {
                TimeStamp = DateTime.Now,
                LogonAccount = e.ReplacementStrings[5],
                RemoteIp = e.ReplacementStrings[19]
            };
        }

        private void SendLogMessage(RDPGuardLogCategory category, string title, string msg)
        {
            // LogCategoryFilter is treated as a bit mask. A message is kept only when its
            // category's integer value shares a bit with the filter, so a filter of 0 suppresses
            // everything, including the database insert and the status echo.
            if (((int)category & _settings.LogCategoryFilter) == 0) return;

            var log = new RDPGuardLog()
            {
                Category = category,
                TimeStamp = DateTime.Now,
                Title = title,
                Message = msg
            };
            lock (_dao)
            {
                _dao.Insert(log);
            }
            // The echo uses the same layout as Program's /L listing.
            SendStatus(string.Format("[{0}] - {1}\r\nTitle:   {2}\r\nMessage: {3}\r\n",
                        DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                        category, title, msg));
        }

        private void SendLogCritical(string title, string msg)
        {
            SendLogMessage(RDPGuardLogCategory.Critical, title, msg);
        }

        private void SendLogDebug(string title, string msg)
        {
            SendLogMessage(RDPGuardLogCategory.Debug, title, msg);
        }

        private void SendLogError(string title, string msg)
        {
            SendLogMessage(RDPGuardLogCategory.Error, title, msg);
        }

        private void SendLogInfo(string title, string msg)
        {
            SendLogMessage(RDPGuardLogCategory.Info, title, msg);
        }

        private void SendLogWarning(string title, string msg)
        {
            SendLogMessage(RDPGuardLogCategory.Warning, title, msg);
        }

        private void SendLogBlockString(string blockedIps)
        {
            SendLogMessage(RDPGuardLogCategory.Info, "Blocked IPs changed",
                     string.Format("IPs: {0}", blockedIps));
        }
        /// <summary>
        /// The critical flag picks Critical over Error, and the title becomes "Error at " plus the
        /// area.
        /// </summary>
        private void SendLogExceptionMessage(string area, string exM, bool critical)
        {
            SendLogMessage(critical ? RDPGuardLogCategory.Critical : RDPGuardLogCategory.Error,
                "Error at " + area, exM);
        }
    }
}
