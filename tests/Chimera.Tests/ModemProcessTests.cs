using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;
using static Chimera.Tests.Harness;

namespace Chimera.Tests
{
    /// <summary>Jobs 3, 3e and 4: ModemProcess against the modem and setup-service stand-ins.</summary>
    public class ModemProcessTests : IDisposable
    {
        const string Port = "/dev/ttyUSB3";
        /// <summary>
        /// {0} is the brand, which Run parses case-insensitively into a ModemType; ABC123 is the
        /// code the service issued; the query becomes the options.
        /// </summary>
        const string Link = "ff://{0},ABC123?apn=link.apn&user=linkuser&pass=linkpass";

        /// <summary>
        /// Passed to every modem as key=value settings. The old apn, user and pass are its
        /// configuration before the sequence, so seeing them in a config line means that value was
        /// never written.
        /// </summary>
        static readonly Dictionary<string, string> Identity = new Dictionary<string, string>
        {
            { "imei", "359000000000001" }, { "esn", "4661000001" }, { "sn", "GX0000001" }, { "iccid", "8901000000000000001" },
            { "imsi", "310000000000001" }, { "phone", "15550001" }, { "model", "GV500" }, { "firmware", "GV500R0104" },
            { "apn", "old.apn" }, { "user", "olduser" }, { "pass", "oldpass" }, { "ip", "10.0.0.7" },
        };

        readonly string dir = TempFolder("modem");
        readonly List<Process> processes = new List<Process>();
        /// <summary>
        /// Holds the managed thread id of each EnabledChanged on btnDone, btnRetry and cmbPorts.
        /// </summary>
        readonly List<int> enabledThreads = new List<int>();
        readonly SetupService.SetupService service;
        ModemProcess form;

        public ModemProcessTests()
        {
            // The code counts from now and stays valid for ten minutes, well beyond a test's
            // waits.
            service = Service(Registrations, null, "ABC123");
        }

        string Registrations => Path.Combine(dir, "registrations");
        string ModemLog => Path.Combine(dir, "modem.log");
        string Status => Get<TextBox>(form, "txtStatus").Text;

        public void Dispose()
        {
            form?.Dispose();
            processes.ForEach(End);
            service.Stop();
            Directory.Delete(dir, true);
        }

        void StartModem(string brand, params string[] extra) =>
            processes.Add(Modem(Port, brand, ModemLog, Identity.Select(kv => kv.Key + "=" + kv.Value).Concat(extra)));

        /// <summary>Opens the window for the link as Program parses it, and chooses the port.</summary>
        void Run(string link, bool verbose = false)
        {
            var parts = link.Substring(link.IndexOf("://") + 3).Split(',');
            var options = parts[1].Substring(parts[1].IndexOf('?') + 1).Split('&').ToDictionary(s => s.Split('=')[0], s => s.Split('=')[1]);
            form = new ModemProcess((ModemType)Enum.Parse(typeof(ModemType), parts[0], true), parts[1].Substring(0, parts[1].IndexOf('?')), options);
            foreach (var name in new[] { "btnDone", "btnRetry", "cmbPorts" })
                Get<Control>(form, name).EnabledChanged += (s, e) => enabledThreads.Add(Thread.CurrentThread.ManagedThreadId);
            form.Show();
            Get<CheckBox>(form, "chkVerbose").Checked = verbose;
            // Choosing the port is the last step before waiting; no other control is touched.
            Get<ComboBox>(form, "cmbPorts").SelectedItem = Port;
            WaitForEnd();
        }

        /// <summary>Waits for the sequence's outcome (Success or an error) and the buttons it sets.</summary>
        void WaitForEnd(int outcomes = 1)
        {
            // Splitting on the outcome words gives one piece more than their count, so one "ERROR"
            // yields 2 pieces, above the default 1. Requiring btnDone or cmbPorts enabled also
            // waits for the buttons set after the outcome.
            Func<bool> ended = () => Status.Split(new[] { "Success!", "ERROR" }, StringSplitOptions.None).Length > outcomes
                && (Get<Button>(form, "btnDone").Enabled || Get<ComboBox>(form, "cmbPorts").Enabled);
            Assert.True(Pump(ended, 90), Status);
            // Runs the window's messages one more second so that late changes land before the
            // assertions.
            Pump(() => false, 1);
        }

        /// <summary>
        /// Each row gives the Identity key the service should register under, and the server, port,
        /// user and pass expected in the modem's last config line.
        /// </summary>
        [Theory]
        [InlineData("airlink", "esn", "127.0.0.1", 40005, "user=linkuser pass=linkpass")]
        [InlineData("atrack", "imei", "gateway.tracking.example", 40020, "user=linkuser pass=linkpass")]
        [InlineData("bluetree", "esn", "127.0.0.1", 40004, "user=olduser pass=oldpass")] // its login needs a dial option too
        [InlineData("calamp", "esn", "127.0.0.1", 40008, "user=olduser pass=oldpass")]
        [InlineData("genx", "sn", "127.0.0.1", 40007, "user=olduser pass=oldpass")]
        [InlineData("queclink", "imei", "gateway.tracking.example", 40023, "user=linkuser pass=linkpass")]
        [InlineData("teltonika", "imei", "gateway.tracking.example", 40022, "user=linkuser pass=linkpass")]
        public void ProvisionsEachBrand(string brand, string identifier, string server, int port, string login)
        {
            StartModem(brand);
            Run(string.Format(Link, brand));

            Assert.True(Status.Contains("Success!"), Status);
            var registration = Registration(Registrations);
            Assert.Equal(Identity[identifier], registration["identifier"]);
            Assert.Equal(Identity["imei"], ((Dictionary<string, object>)registration["fields"])["IMEI"]);
            var config = File.ReadAllLines(ModemLog).Last(l => l.StartsWith("config:"));
            Assert.Equal($"config: apn=link.apn {login} server={server} port={port}", config);
            // The sequence runs on a pool thread; the buttons change on the window's.
            Assert.NotEmpty(enabledThreads);
            // The test thread is the one pumping the window, so every change must come from it.
            Assert.All(enabledThreads, id => Assert.Equal(Thread.CurrentThread.ManagedThreadId, id));
        }

        [Fact]
        public void ATrackReadsEachInfoFieldFromItsOwnPlace()
        {
            StartModem("atrack");
            Run(string.Format(Link, "atrack"));

            var modem = (ATrack)typeof(ModemProcess).GetField("modem", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
            Assert.Equal((12.5f, 4.1f, (sbyte)2, (sbyte)1, (sbyte)20), (modem.mainVoltage, modem.batteryVoltage, modem.statusGPS, modem.statusGSM, modem.signalGSM));
        }

        [Fact]
        public void AGX51sZeroPaddedParameterCountsAsALoadedConfig()
        {
            StartModem("genx", "model=GX51");
            Run(string.Format(Link, "genx"));

            Assert.Contains("Success!", Status);
        }

        [Fact]
        public void AQueclinkOfAnUnknownModelIsRefusedBeforeAnyCommand()
        {
            StartModem("queclink", "firmware=GV300R0101");
            Run(string.Format(Link, "queclink"));

            Assert.Contains("ERROR: Could not write configuration", Status);
            Assert.DoesNotContain("< AT+GT", File.ReadAllText(ModemLog));
        }

        [Theory]
        [InlineData(typeof(GenX))]
        [InlineData(typeof(Queclink))]
        [InlineData(typeof(Teltonika))]
        public void ConfigureNeedsNoProgressCallback(Type type)
        {
            var modem = (Modem)Activator.CreateInstance(type);
            StartModem(modem.kind.ToString());

            Assert.True(modem.connect(Port) && modem.identify(Port));
            // Only the APN is passed and no progress callback is given.
            Assert.True(modem.configure(Port, new Dictionary<string, string> { { "apn", "link.apn" } }));
            Assert.StartsWith("config: apn=link.apn ", File.ReadAllLines(ModemLog).Last(l => l.StartsWith("config:")));
        }

        [Fact]
        public void APortWhereNothingAnswersCannotCommunicateAndOffersRetry()
        {
            // cat swallows every command and never answers.
            processes.Add(SerialPort(Port, "SYSTEM:cat >/dev/null"));
            Run(string.Format(Link, "calamp"));

            Assert.Contains("ERROR: Could not communicate", Status);
            Assert.True(Get<Button>(form, "btnRetry").Enabled);
            Assert.False(Get<Button>(form, "btnDone").Enabled);
            // No file means the service appended no registration.
            Assert.False(File.Exists(Registrations));
        }

        [Fact]
        public void ARefusedCodeCannotConfirmAndShowsTheServicesMessage()
        {
            StartModem("calamp");
            // XYZ999 was never issued, so the service answers 403 with errorCode 1; no PARAM
            // command in the log shows configuration was not tried.
            Run(string.Format(Link, "calamp").Replace("ABC123", "XYZ999"));

            Assert.Contains("ERROR: Could not confirm modem with system.", Status);
            Assert.Contains("Error Message: Setup code XYZ999 was not issued.", Status);
            Assert.DoesNotContain("< AT$APP PARAM", File.ReadAllText(ModemLog));
        }

        [Fact]
        public void ARejectedConfigurationCannotWriteAndRetryDoesNotConfirmTwice()
        {
            StartModem("calamp", "locked");
            Run(string.Format(Link, "calamp"));
            Assert.Contains("ERROR: Could not write configuration", Status);
            Assert.DoesNotContain("If the problem persists", Status);

            Get<Button>(form, "btnRetry").PerformClick();
            // Waits for a second ERROR in the status. A single registration line then shows Retry
            // did not confirm again.
            WaitForEnd(2);

            Assert.Equal(2, Status.Split(new[] { "Could not write configuration" }, StringSplitOptions.None).Length - 1);
            Assert.Contains("If the problem persists", Status);
            Assert.Single(File.ReadAllLines(Registrations));
        }

        [Fact]
        public void ShowModemCommunicationPrintsEachCommandAndItsReplyLines()
        {
            StartModem("calamp");
            Run(string.Format(Link, "calamp"), verbose: true);

            var nl = Environment.NewLine;
            // Verbose status shows the command, its echo, then each non-empty reply line after a
            // tab; the reply's blank line is dropped.
            Assert.Contains($"ATI1{nl}ATI1{nl}\tAPP: GV500R0104{nl}\tESN: 4661000001{nl}\tIMEI: 359000000000001{nl}\tOK{nl}", Status);
            Assert.Contains($"ATI3{nl}ATI3{nl}\tIMSI: 310000000000001{nl}\tICC-ID: 8901000000000000001{nl}\tPhone Number: 15550001{nl}\tOK{nl}", Status);
            Assert.Contains($"ATIC{nl}ATIC{nl}\tAPN: old.apn{nl}\tOK{nl}", Status);
            Assert.Contains("Success!", Status);
        }
    }
}
