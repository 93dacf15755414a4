/*
 * Runs the form that registers this executable as the handler for the CHIMERA_PROTOCOL URL scheme
 * and updates the executable in place. Normal start checks or writes the registry command path. An
 * update runs as a chain of elevated restarts. _download saves a newer build beside the current
 * one and starts it with the overwrite option. _overwrite copies that build over the original name
 * and starts it with cleanup. _cleanup deletes the temporary copy before the normal checks run.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Chimera
{
    public partial class ChimeraSetup : Form
    {
        /// <summary>
        /// Set from the start options and from Load. They pick which step of the update chain, if
        /// any, this instance performs.
        /// </summary>
        private bool _needsRegister, _downloadNow, _overwriteNow;
        private string _root, _exe, _cleanupNow;
        private Task _update;

        public ChimeraSetup(Dictionary<string, string> options)
        {
            // The trailing backslash is forced so that file names can be appended directly.
            _root = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\') + "\\";
            _exe = _root + AppDomain.CurrentDomain.FriendlyName;
            // Lets _download, which runs on a pool task, write to the label and buttons directly.
            CheckForIllegalCrossThreadCalls = false;
            InitializeComponent();
            if (options?.Count > 0)
            {
                _downloadNow = options.ContainsKey("download");
                _overwriteNow = options.ContainsKey("overwrite");
                // A cleanup key with a blank value is treated as no cleanup.
                if (options.TryGetValue("cleanup", out _cleanupNow) && string.IsNullOrWhiteSpace(_cleanupNow)) _cleanupNow = null;
            }
        }

        private void ChimeraSetup_Load(object sender, EventArgs e)
        {
            if (_downloadNow) { _download(); return; }
            if (_overwriteNow) { _overwrite(); return; }
            // Registry work is skipped when the cleanup step failed, so that error is the one
            // shown.
            Exception ex = _cleanupNow != null ? _cleanup() : null;
            var registry = ex == null ? _getRegistryKey() : null;
            if (registry != null)
            {
                var reg = (string)registry.GetValue(null) ?? "";
                registry.Close();
                // This extracts the text between the first two quotes. For example,
                // "\"C:\\a\\c.exe\"\"%1\"" becomes C:\a\c.exe, which is then compared
                // case-insensitively with _exe.
                if (reg.Contains("\"")) reg = reg.Substring(reg.IndexOf("\"") + 1);
                if (reg.Contains("\"")) reg = reg.Substring(0, reg.IndexOf("\""));
                if (string.IsNullOrWhiteSpace(reg)) ex = new Exception("Utility has not yet been configured.");
                else if (reg.ToLowerInvariant() != _exe.ToLowerInvariant())
                {
                    if (reg.Contains("\"")) reg = reg.Substring(0, reg.LastIndexOf("\""));
                    // An elevated instance silently re-points the protocol at this path; otherwise
                    // both paths are shown.
                    ex = VistaSecurity.isAdmin() ? _setRegistryKey() : new Exception("Utility is configured to execute from a different path.\n" + reg + "\nvs\n" + _exe);
                }
            }
            else if (ex == null) ex = _setRegistryKey();
            if (ex == null)
            {
                // The += keeps the "Update completed" text that _cleanup may have set.
                lblStatus.Text += "Ready to run:\n" + _exe;
                if (!VistaSecurity.isAdmin()) VistaSecurity.addShieldToButton(btnUpdate);
                btnUpdate.Visible = true;
            }
            else
            {
                // The Done button becomes Configure; clicking it restarts elevated so that Load
                // can write the registry.
                _needsRegister = true;
                lblStatus.Text = ex.Message;
                btnDone.Text = "Configure";
                VistaSecurity.addShieldToButton(btnDone);
            }
        }

        private void btnDone_Click(object sender, EventArgs e) { if (_needsRegister && !VistaSecurity.isAdmin()) VistaSecurity.restartElevated(); else Close(); }
        /// <summary>
        /// _update stops a second concurrent download; _download resets it when it finishes.
        /// </summary>
        private void btnUpdate_Click(object sender, EventArgs e) { if (VistaSecurity.isAdmin()) { if (_update == null) _update = Task.Run(() => _download()); } else VistaSecurity.restartElevated("?download"); }

        private RegistryKey _getRegistryKey()
        {
            try { return Microsoft.Win32.Registry.ClassesRoot.OpenSubKey(Program.CHIMERA_PROTOCOL + "\\shell\\open\\command"); }
            catch { return null; }
        }

        /// <summary>
        /// Returns the failure instead of throwing, so Load can show it as status text.
        /// </summary>
        private Exception _setRegistryKey()
        {
            try
            {
                var key = Microsoft.Win32.Registry.ClassesRoot.CreateSubKey(Program.CHIMERA_PROTOCOL);
                key.SetValue("URL Protocol", string.Empty);
                key = Microsoft.Win32.Registry.ClassesRoot.CreateSubKey(Program.CHIMERA_PROTOCOL + "\\DefaultIcon");
                key.SetValue(null, "\"" + _exe + "\"");
                Microsoft.Win32.Registry.ClassesRoot.CreateSubKey(Program.CHIMERA_PROTOCOL + "\\shell");
                Microsoft.Win32.Registry.ClassesRoot.CreateSubKey(Program.CHIMERA_PROTOCOL + "\\shell\\open");
                key = Microsoft.Win32.Registry.ClassesRoot.CreateSubKey(Program.CHIMERA_PROTOCOL + "\\shell\\open\\command");
                // The open command quotes the executable and passes the URL as %1.
                key.SetValue(null, "\"" + _exe + "\"\"%1\"");
                return null;
            }
            catch (Exception ex) { return ex; }
        }

        private void _download()
        {
            lblStatus.Text = "Checking for updated version...";
            btnUpdate.Enabled = false;
            HttpWebResponse response = null;
            try
            {
                var request = (HttpWebRequest)WebRequest.Create(Program.CHIMERA_SERVICE + "/client/");
                request.Method = "GET";
                response = (HttpWebResponse)request.GetResponse();
            }
            catch (WebException ex)
            {
                response = (HttpWebResponse)ex.Response;
                lblStatus.Text = response?.StatusDescription + "\n" + ex.Message;
            }
            catch (Exception ex) { lblStatus.Text = ex.Message; }
            if (response?.StatusCode == HttpStatusCode.OK)
            {
                var file = new FileInfo(_exe);
                // An update is fetched when either local timestamp is older than the server's
                // Last-Modified header.
                if (file.LastWriteTime < response.LastModified || file.CreationTime < response.LastModified)
                {
                    // The new build is written beside the running file with a GUID prefix and an
                    // underscore. The default GUID format has no underscore, so _overwrite can
                    // strip the prefix at the first underscore.
                    file = new FileInfo(_root + Guid.NewGuid().ToString() + "_" + _exe.Substring(_exe.LastIndexOf('\\') + 1));
                    using (var stream = file.OpenWrite())
                    {
                        using (var fromnet = response.GetResponseStream())
                        {
                            int b;
                            while ((b = fromnet.ReadByte()) > -1) stream.WriteByte((byte)b);
                            fromnet.Close();
                        }
                        stream.Close();
                    }
                    // The downloaded copy is started with the overwrite option.
                    VistaSecurity.restartElevated("?overwrite", file.FullName);
                }
                else lblStatus.Text = "No update required!\nYou are already running the latest version.";
            }
            response?.Close();
            _update = null;
            btnUpdate.Enabled = true;
        }

        private void _overwrite()
        {
            FileInfo file = null;
            Exception ex = new Exception();
            var startTime = DateTime.Now;
            while (ex != null)
            {
                try
                {
                    // Removes the prefix up to the first underscore after the last backslash. For
                    // example, C:\app\G_Chimera.exe targets C:\app\Chimera.exe.
                    file = new FileInfo(_root + _exe.Substring(_exe.IndexOf('_', _exe.LastIndexOf('\\')) + 1));
                    if (file.Exists) file.Delete();
                    System.IO.File.Copy(_exe, file.FullName);
                    // The restored original is started and told to delete this temporary copy.
                    VistaSecurity.restartElevated("?cleanup=\"" + _exe + "\"", file.FullName);
                    ex = null;
                }
                catch (Exception e)
                {
                    ex = e;
                    // Failures are retried for up to 10 seconds, since the previous instance may
                    // still hold the file open.
                    if (startTime.AddSeconds(10) < DateTime.Now)
                    {
                        lblStatus.Text = "ERROR: Cannot overwrite old file with updated version.\n" + _exe + "vs\n" + (file == null ? "null" : file.FullName);
                        break;
                    }
                }
            }
        }

        private Exception _cleanup()
        {
            FileInfo file = null;
            Exception ex = new Exception("Unknown error");
            var startTime = DateTime.Now;
            while (ex != null)
            {
                try
                {
                    file = new FileInfo(_cleanupNow);
                    if (file.Exists) file.Delete();
                    lblStatus.Text = "Update completed!\n\n";
                    ex = null;
                }
                catch (Exception)
                {
                    // Deletion is retried for 10 seconds before an error is returned to Load.
                    if (startTime.AddSeconds(10) < DateTime.Now)
                    {
                        ex = new Exception("ERROR: Cannot delete old version file.");
                        break;
                    }
                }
            }
            return ex;
        }
    }
}
