/*
 * Picks one of three command-line modes or the Windows service host. With no arguments it hands
 * control to ServiceBase.Run with Service1. With arguments, "/?" prints help, "/L" lists stored
 * log records from a database file named after the executable, and "/C" runs RDPGuardThread in the
 * console, echoing its status messages until a Ctrl or C key stops it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceProcess;
using System.Threading;

namespace TorriTra.RDPGuard
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main(string[] args)
        {
            // Under a debugger, any given arguments are replaced, so help and the log listing
            // cannot be reached and console mode always runs.
            if (Debugger.IsAttached)
            {
                args = new string[] { "/C" };
            }

            if (args != null && args.Length > 0)
            {
                // CodeBase is a URI string, and GetFileNameWithoutExtension keeps only its last
                // segment. This gives the same name RDPGuardThread uses to build its database file
                // name.
                string appName = Path.GetFileNameWithoutExtension
                    (Assembly.GetExecutingAssembly().CodeBase);

                var cmp = StringComparison.OrdinalIgnoreCase;
                // Matching is by prefix and ignores case, so "/c", "/C" and "/Console" all count.
                // Each switch is looked up on its own, and the first matching argument wins.
                bool isConsole = !string.IsNullOrEmpty(args.FirstOrDefault(a => a.StartsWith("/c", cmp)));
                string log = args.FirstOrDefault(a => a.StartsWith("/l", cmp));
                bool isHelp = !string.IsNullOrEmpty(args.FirstOrDefault(a => a.StartsWith("/?", cmp)));

                // Help wins over /L and /C when several switches are given, and /L wins over /C.
                if (isHelp)
                {
                    Console.WriteLine("######################");
                    Console.WriteLine("## RDPGuard Service ##");
                    Console.WriteLine("######################");
                    Console.WriteLine();
                    Console.WriteLine("Usage: {0} [/?] [/C] [/L[=%DateTime%]]", appName);
                    Console.WriteLine("   /?   Show this help message.");
                    Console.WriteLine("   /C   Run this service as command line program.");
                    Console.WriteLine("   /L   Show log entires from the RDPGuard's database.");
                    Console.WriteLine("        If %DateTime% is passed and filled with a valid DateTime, only entries");
                    Console.WriteLine("        from that time on are listed, otherwise all entries are listed.");
                    Console.WriteLine();
                    Console.WriteLine("Examples:");
                    Console.WriteLine(" - Run service in command-line:");
                    Console.WriteLine("      {0} /C", appName);
                    Console.WriteLine(" - Show complete log");
                    Console.WriteLine("      {0} /L", appName);
                    Console.WriteLine(" - Show log from 2015 and newer");
                    Console.WriteLine("      {0} /L=2015-01-01", appName);
                    Console.WriteLine(" - Show log from April 4th 2015 noon and newer");
                    Console.WriteLine("      {0} /L=2015-04-04T12:00:00", appName);
                    Console.WriteLine();
                    if (Debugger.IsAttached)
                    {
                        Console.ReadLine();
                    }
                }
                else if (!string.IsNullOrEmpty(log))
                {
                    DateTime time;
                    try
                    {
                        // Substring(3) skips the three characters "/L=", so "/L=2015-01-01" yields
                        // "2015-01-01". A bare "/L" throws in Substring and an unparsable date
                        // throws in Convert. Both fall back to MinValue, which lists every entry.
                        time = Convert.ToDateTime(log.Substring(3));
                    }
                    catch
                    {
                        time = DateTime.MinValue;
                    }

                    using (var dao = new RDPGuardDao(appName + ".db3"))
                    {
                        var logList = dao.SelectRDPGuardLog(time);
                        foreach (var entry in logList)
                        {
                            Console.WriteLine("[{0}] - {1}\r\nTitle:   {2}\r\nMessage: {3}\r\n",
                                            entry.TimeStamp.ToString("yyyy-MM-dd HH:mm:ss"),
                                            entry.Category,
                                            entry.Title,
                                            entry.Message);
                        }
                    }
                }
                else if (isConsole || Debugger.IsAttached)
                {
                    var service = new RDPGuardThread();
                    service.NewStatusMessage += (sender, e) =>
                    {
                        Console.WriteLine(e.Value);
                    };
                    service.Start();
                    // Ctrl+C now arrives as a key press instead of ending the process, so the loop
                    // below can stop the worker and let ThreadUninit run.
                    Console.TreatControlCAsInput = true;
                    // Polls every 50 ms and ends once the worker has finished cleanup and cleared
                    // Running.
                    while (service.Running)
                    {
                        Thread.Sleep(50);

                        while (Console.KeyAvailable)
                        {
                            var key = Console.ReadKey(true);
                            // The condition uses OR. Any key pressed with exactly the Control
                            // modifier, or the C key with any modifiers, requests a stop.
                            // Stop(false) only sets the flag and does not wait.
                            if (key.Modifiers == ConsoleModifiers.Control ||
                                key.Key == ConsoleKey.C)
                            {
                                service.Stop(false);
                            }
                        }
                    }
                }
            }
            else
            {
                // run as Windows Service.
                ServiceBase[] ServicesToRun;
                ServicesToRun = new ServiceBase[]
                {
                    new Service1()
                };
                // Run blocks until the service control manager has stopped the listed service.
                ServiceBase.Run(ServicesToRun);
            }
        }
    }
}
