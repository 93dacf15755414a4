using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Chimera.Tests
{
    /// <summary>Shared pieces of the tests: windows, temporary folders, the stand-ins.</summary>
    static class Harness
    {
        public static string Bin => AppDomain.CurrentDomain.BaseDirectory;

        /// <summary>Runs the window's messages until done holds, or the time is up.</summary>
        public static bool Pump(Func<bool> done, int seconds = 30)
        {
            var end = DateTime.Now.AddSeconds(seconds);
            while (!done() && DateTime.Now < end)
            {
                Application.DoEvents();
                Thread.Sleep(20);
            }
            return done();
        }

        public static T Get<T>(Form form, string name) where T : Control => (T)form.Controls.Find(name, true)[0];

        public static string TempFolder(string name)
        {
            var dir = Path.Combine(Path.GetTempPath(), $"chimera-{name}-{Guid.NewGuid():N}");
            Directory.CreateDirectory(dir);
            return dir;
        }

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>Starts the setup-service stand-in on a free port and points the program at it.</summary>
        public static SetupService.SetupService Service(string registrations, string build = null, params string[] codes)
        {
            var port = FreePort();
            var service = new SetupService.SetupService(port, registrations, build, codes);
            service.Start();
            Program.CHIMERA_SERVICE = $"http://127.0.0.1:{port}";
            return service;
        }

        /// <summary>The one registration that the service wrote to its file.</summary>
        public static Dictionary<string, object> Registration(string registrations) =>
            new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllLines(registrations).Single());

        /// <summary>Links /dev/ttyUSB&lt;n&gt; to a pseudo-terminal whose other end runs the command.</summary>
        public static Process SerialPort(string port, string command)
        {
            File.Delete(port);
            var socat = Process.Start(new ProcessStartInfo("socat", $"pty,raw,echo=0,link={port} \"{command}\"") { UseShellExecute = false });
            Assert.True(Pump(() => File.Exists(port), 10), "socat made no " + port);
            return socat;
        }

        /// <summary>Starts a modem stand-in on the port and waits until it listens (its log begins).</summary>
        public static Process Modem(string port, string brand, string log, IEnumerable<string> settings)
        {
            var socat = SerialPort(port, $"EXEC:mono {Path.Combine(Bin, "ModemStandIn.exe")} {brand} {log} {string.Join(" ", settings)}");
            Assert.True(Pump(() => File.Exists(log), 20), "the modem stand-in did not start");
            return socat;
        }

        /// <summary>Ends the process by its id with SIGTERM, so that socat removes its link.</summary>
        public static void End(Process process)
        {
            if (process.HasExited) return;
            Process.Start("kill", process.Id.ToString()).WaitForExit();
            process.WaitForExit(5000);
        }

        /// <summary>Ends every process whose command line names the folder, by its id.</summary>
        public static void EndProcessesIn(string dir)
        {
            foreach (var proc in Directory.GetDirectories("/proc").Where(d => Path.GetFileName(d).All(char.IsDigit)))
            {
                try
                {
                    if (File.ReadAllText(Path.Combine(proc, "cmdline")).Contains(dir))
                        End(Process.GetProcessById(int.Parse(Path.GetFileName(proc))));
                }
                catch (Exception) { }
            }
        }
    }
}
