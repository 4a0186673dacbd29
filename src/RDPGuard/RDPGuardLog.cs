/*
 * One stored log entry with time, category, title and message. RDPGuardThread writes these and
 * Program prints them for /L.
 */
using System;

namespace TorriTra.RDPGuard
{
    public class RDPGuardLog
    {
        public DateTime TimeStamp { get; set; }
        public RDPGuardLogCategory Category { get; set; }
        public string Title { get; set; }
        public string Message { get; set; }
    }
}
