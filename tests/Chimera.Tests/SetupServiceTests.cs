/*
 * Tests for the setup service: a modem's confirm call, and the update download. The first three
 * tests call CalAmp.confirm against a local service that is started with a registrations path and
 * a code, or against a port with nothing listening. They then check either the registration
 * written or the message returned. The update tests serve a build and check the result two ways:
 * the download test runs Chimera.exe ?download under mono and waits for the exe to change, and the
 * no-update test shows the download window inside a separate application domain. Each test that
 * starts a service stops it in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;
using static Chimera.Tests.Harness;

namespace Chimera.Tests
{
    /// <summary>The setup service: the confirmation step of job 3, and job 2, the update.</summary>
    public class SetupServiceTests
    {
        /// <summary>
        /// Model is left unset, and the ESN is the value expected both as the registration
        /// identifier and in the setup URL.
        /// </summary>
        static CalAmp IdentifiedModem() => new CalAmp
        {
            ESN = "4661000001", IMEI = "359000000000001", IMSI = "310000000000001", ICCID = "8901000000000000001",
            Firmware = "8.3e", APN = "old.apn", PhoneNumber = "15550001",
        };

        [Fact]
        public void AnIssuedCodeRegistersTheModemsFieldsUnderTheirJsonNames()
        {
            var dir = TempFolder("confirm");
            // The service is given the registrations path, no build, and ABC123 as its code; the
            // next test sends a different code.
            var service = Service(Path.Combine(dir, "registrations"), null, "ABC123");
            try
            {
                // The returned message is passed as the assertion's failure text, so a refusal
                // shows the service's reason.
                Assert.True(IdentifiedModem().confirm("ABC123", out var message), message);

                var registration = Registration(Path.Combine(dir, "registrations"));
                Assert.Equal("4661000001", registration["identifier"]);
                var fields = (Dictionary<string, object>)registration["fields"];
                // The blank model is left out.
                Assert.Equal(new[] { "APN", "APP_VERSION", "ESN", "ICCID", "IMEI", "IMSI", "PHONE_NUMBER" }, fields.Keys.OrderBy(k => k));
                Assert.Equal("359000000000001", fields["IMEI"]);
                Assert.Equal("8.3e", fields["APP_VERSION"]);
                Assert.Equal("15550001", fields["PHONE_NUMBER"]);
            }
            finally { service.Stop(); }
        }

        [Fact]
        public void ACodeNotIssuedIsRefusedWithTheServicesMessage()
        {
            var dir = TempFolder("refuse");
            var service = Service(Path.Combine(dir, "registrations"), null, "ABC123");
            try
            {
                Assert.False(IdentifiedModem().confirm("XYZ999", out var message));
                Assert.StartsWith("Setup code XYZ999 was not issued.", message);
                // A refused code must not create the registrations file at all.
                Assert.False(File.Exists(Path.Combine(dir, "registrations")));
            }
            finally { service.Stop(); }
        }

        [Fact]
        public void NoServiceListeningFailsWithTheError()
        {
            // FreePort supplies the address, so the POST cannot connect, and the message must name
            // the full URL: service, /setup, ESN, then code.
            Program.CHIMERA_SERVICE = $"http://127.0.0.1:{FreePort()}";
            Assert.False(IdentifiedModem().confirm("ABC123", out var message));
            Assert.Contains("POST to: " + Program.CHIMERA_SERVICE + "/setup/4661000001/ABC123", message);
        }

        [Fact]
        public void DownloadReplacesTheExeWithANewerBuild()
        {
            var dir = TempFolder("update");
            var exe = Path.Combine(dir, "Chimera.exe");
            File.Copy(Path.Combine(Bin, "Chimera.exe"), exe);
            // The copied exe is backdated two days, while the served build below is written now.
            File.SetLastWriteTime(exe, DateTime.Now.AddDays(-2));
            var build = Path.Combine(TempFolder("build"), "Chimera.exe");
            // Appending bytes makes the served build differ from the copy, so matching these bytes
            // later shows the exe was really replaced.
            var newer = File.ReadAllBytes(exe).Concat(Encoding.ASCII.GetBytes("newer build")).ToArray();
            File.WriteAllBytes(build, newer);
            var service = Service(Path.Combine(dir, "registrations"), build);
            // The launched exe reads this test's service address from the url app setting in its
            // config file.
            File.WriteAllText(exe + ".config", $"<configuration><appSettings><add key=\"url\" value=\"{Program.CHIMERA_SERVICE}\" /></appSettings></configuration>");
            var start = new ProcessStartInfo("mono", $"\"{exe}\" ?download") { UseShellExecute = false, WorkingDirectory = dir };
            // MONO_IOMAP=all has mono map file paths loosely, such as case-insensitively.
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            try
            {
                Process.Start(start);
                // Polls for up to 60 until the exe holds the new bytes and no file matching
                // *_Chimera.exe is left; on timeout the message lists the folder's files.
                Assert.True(Pump(() => File.ReadAllBytes(exe).SequenceEqual(newer) && !Directory.GetFiles(dir, "*_Chimera.exe").Any(), 60),
                    "files left: " + string.Join(" ", Directory.GetFiles(dir)));
            }
            finally
            {
                // Processes started in the folder are ended first, since a running exe could keep
                // the folder from being deleted.
                EndProcessesIn(dir);
                service.Stop();
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void ABuildNoNewerNeedsNoUpdate()
        {
            var build = Path.Combine(TempFolder("build"), "Chimera.exe");
            File.Copy(Path.Combine(Bin, "Chimera.exe"), build);
            // Backdating the served build, unlike the download test, is the case expected to give
            // "No update required!".
            File.SetLastWriteTime(build, DateTime.Now.AddDays(-2));
            var service = Service(Path.Combine(Path.GetDirectoryName(build), "registrations"), build);
            // The window takes the exe's path from its application domain, as Chimera.exe's own.
            var domain = AppDomain.CreateDomain("Chimera.exe", null, new AppDomainSetup { ApplicationBase = Bin });
            try
            {
                // ShowDownload runs inside the new domain, so input and output cross the boundary
                // as domain data.
                domain.SetData("url", Program.CHIMERA_SERVICE);
                domain.DoCallBack(ShowDownload);
                Assert.StartsWith("No update required!", (string)domain.GetData("status"));
            }
            finally
            {
                AppDomain.Unload(domain);
                service.Stop();
            }
        }

        static void ShowDownload()
        {
            // Static fields are held per application domain, so the service URL must be set again
            // here.
            Program.CHIMERA_SERVICE = (string)AppDomain.CurrentDomain.GetData("url");
            using (var form = new ChimeraSetup(new Dictionary<string, string> { { "download", null } }))
            {
                form.Show();
                // The status label is read while the form is still open and handed back through
                // domain data.
                AppDomain.CurrentDomain.SetData("status", Get<System.Windows.Forms.Label>(form, "lblStatus").Text);
            }
        }
    }
}
