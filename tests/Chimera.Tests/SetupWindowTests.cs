/*
 * Tests for the setup window and the unsupported-modem window. Showing setup must write an ff link
 * handler under HKEY_CLASSES_ROOT: the open command, the default icon and a URL Protocol value.
 * Its status label ends with the exe path that these entries quote. These tests change the real
 * registry. The last test checks that an unknown modem type is refused and that Done disposes the
 * form.
 */
using System.Collections.Generic;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;
using static Chimera.Tests.Harness;

namespace Chimera.Tests
{
    /// <summary>Job 1: the setup window registers the ff: link handler; job 5: an unknown modem type.</summary>
    public class SetupWindowTests
    {
        /// <summary>
        /// The default value of this key is the command run when an ff: link is opened.
        /// </summary>
        const string Command = @"ff\shell\open\command";

        static string ShowSetup()
        {
            using (var form = new ChimeraSetup(null))
            {
                form.Show();
                // Every setup window shown by these tests must also show the update button.
                Assert.True(Get<Button>(form, "btnUpdate").Visible);
                return Get<Label>(form, "lblStatus").Text;
            }
        }

        [Fact]
        public void WithNoLinkRegistersTheHandlerAndIsReadyToRun()
        {
            // Passing false means no error if ff is already absent, so the window starts with no
            // handler registered.
            Registry.ClassesRoot.DeleteSubKeyTree("ff", false);

            var status = ShowSetup();

            Assert.StartsWith("Ready to run:\n", status);
            var exe = status.Substring("Ready to run:\n".Length);
            // Expected value: the quoted exe followed directly by a quoted %1, with no space
            // between them.
            Assert.Equal("\"" + exe + "\"\"%1\"", Registry.ClassesRoot.OpenSubKey(Command).GetValue(null));
            Assert.Equal("\"" + exe + "\"", Registry.ClassesRoot.OpenSubKey(@"ff\DefaultIcon").GetValue(null));
            Assert.NotNull(Registry.ClassesRoot.OpenSubKey("ff").GetValue("URL Protocol"));
        }

        [Fact]
        public void AnAdministratorReRegistersAHandlerForAnotherPath()
        {
            // A handler pointing at another path is written first; the window must overwrite it
            // with its own exe path.
            Registry.ClassesRoot.CreateSubKey(Command).SetValue(null, "\"/elsewhere/Chimera.exe\"\"%1\"");

            var status = ShowSetup();

            Assert.StartsWith("Ready to run:\n", status);
            Assert.Equal("\"" + status.Substring("Ready to run:\n".Length) + "\"\"%1\"", Registry.ClassesRoot.OpenSubKey(Command).GetValue(null));
        }

        [Fact]
        public void AnUnknownModemTypeIsNotSupportedAndSorryCloses()
        {
            var form = new ModemUnsupported(ModemType.unknown, new Dictionary<string, string>());
            form.Show();

            Assert.Contains("does not currently support the \"unknown\" type of modem", Get<Label>(form, "lblStatus").Text);
            Get<Button>(form, "btnDone").PerformClick();
            // Waits up to 5 for the Done click to dispose the form.
            Assert.True(Pump(() => form.IsDisposed, 5));
        }
    }
}
