/*
 * Record pairing an IP address with the time of its stored block.
 */
using System;

namespace TorriTra.RDPGuard
{
    public class RDPGuardBlock
    {
        public DateTime TimeStamp { get; set; }
        public string IpAddress { get; set; }
    }
}
