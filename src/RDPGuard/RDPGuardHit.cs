/*
 * Record of one failed logon: when it was processed, the account and the remote IP.
 */
using System;

namespace TorriTra.RDPGuard
{
    public class RDPGuardHit
    {
        public DateTime TimeStamp { get; set; }
        public string LogonAccount { get; set; }
        public string RemoteIp { get; set; }
    }
}
