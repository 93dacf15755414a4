/*
 * Runs the form that drives one provisioning pass for a modem of the requested kind on a chosen
 * serial port. Picking a port, or clicking Retry, starts _processRegistration on a background
 * task. That pass connects, identifies the modem, confirms it once with the code, and then writes
 * the configuration options. All progress goes to the shared text box through _addText. At the
 * end, the controls are re-enabled according to whether the pass failed.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace Chimera
{
    public partial class ModemProcess : Form
    {
        private Modem modem;
        private string code;
        private Dictionary<string, string> options;
        private Task _task;
        /// <summary>
        /// Stays true after the first successful confirmation, so a retry goes straight to
        /// configuration.
        /// </summary>
        private bool _confirmed;

        public ModemProcess(ModemType kind, string code, Dictionary<string, string> options)
        {
            CheckForIllegalCrossThreadCalls = false;
            InitializeComponent();
            Text += ": " + kind.ToString();
            // A kind with no case leaves modem null, and the first registration attempt then fails
            // into the exception handler.
            switch (kind)
            {
                case ModemType.atrack:
                    modem = new ATrack();
                    break;
                case ModemType.airlink:
                    modem = new Airlink();
                    break;
                case ModemType.bluetree:
                    modem = new BlueTree();
                    break;
                case ModemType.calamp:
                    modem = new CalAmp();
                    break;
                case ModemType.genx:
                    modem = new GenX();
                    break;
                case ModemType.queclink:
                    modem = new Queclink();
                    break;
                case ModemType.teltonika:
                    modem = new Teltonika();
                    break;
            }
            this.code = code;
            this.options = options;
        }

        private void ModemProcess_Load(object sender, EventArgs e)
        {
            // Port names are sorted so the list order is stable.
            cmbPorts.Items.AddRange(System.IO.Ports.SerialPort.GetPortNames().OrderBy(s => s).ToArray());
            if (cmbPorts.Items.Count > 0)
            {
                // With a single port it is selected automatically. The selection change starts
                // registration, and the call below then finds _task already set while that run is
                // going.
                if (cmbPorts.Items.Count == 1) cmbPorts.SelectedIndex = 0;
                else _addText("Please choose a COM port.");
            }
            else
            {
                _addText("No COM ports detected!" + Environment.NewLine + "Please use another computer, or add a COM port then re-launch the utility.", 2);
                btnDone.Text = "OK";
                btnDone.Enabled = true;
            }
            if (cmbPorts.SelectedIndex == 0) _startRegistration();
        }

        private void cmbPorts_SelectedIndexChanged(object sender, EventArgs e)
        {
            if(cmbPorts.SelectedIndex > -1) _startRegistration();
        }

        private void btnRetry_Click(object sender, EventArgs e)
        {
            if (cmbPorts.SelectedIndex > -1) _startRegistration();
        }

        private void btnDone_Click(object sender, EventArgs e)
        {
            this.Close();
        }

#region methods
        /// <summary>
        /// Static so modem code can report progress through the configure callback without a form
        /// reference.
        /// </summary>
        public static void _addText(string txt, int numberOfNewlines = 2)
        {
            // Scrolling the box from the sequence's thread can wait forever under Mono on an X event that the window's thread takes.
            if (txtStatus.InvokeRequired) { txtStatus.Invoke(new Action(() => _addText(txt, numberOfNewlines))); return; }
            Debug.WriteLine(txt, "ModemProcess._addText");
            txtStatus.AppendText(txt);
            while (numberOfNewlines-- > 0) txtStatus.AppendText(Environment.NewLine);
            txtStatus.ScrollToCaret();
        }

        private void _showATCommands()
        {
            _addText("-----------------------", 1);
            for (var i = 0; i < modem.commands.Length; i++)
            {
                _addText(modem.commands[i].Trim(), 1);
                // Responses may be fewer than commands. A missing or blank reply prints "<no
                // response>", and multi-line replies are trimmed and indented with tabs.
                _addText(i < modem.responses.Length && !string.IsNullOrWhiteSpace(modem.responses[i]) 
                    ? string.Join(Environment.NewLine + "\t", modem.responses[i].Split(new[] { '\n', '\r' }).Select(s => s.Trim()).Where(s => s.Length > 0))
                    : "\t<no response>", 1);
            }
            _addText("-----------------------", 2);
        }

        private void _startRegistration()
        {
            // Only one pass runs at a time; _processRegistration clears _task when it ends, so
            // Retry can start another.
            if (_task == null) _task = Task.Factory.StartNew(() => _processRegistration());
        }

        private void _processRegistration()
        {
            // Invoke blocks until the UI thread has disabled every control, so no second pass can
            // be requested meanwhile.
            Invoke(new Action(() => btnDone.Enabled = cmbPorts.Enabled = btnRetry.Enabled = false));
            bool failed = true;
            try
            {
                var data = string.Empty;
                // The combo box is read from this background thread, which the constructor's
                // cross-thread setting allows.
                var port = (string)cmbPorts.Items[cmbPorts.SelectedIndex];
                _addText("Idenfitying modem on " + port + "...");
                // Any text the modem sends unprompted after connecting is read only in verbose
                // mode; otherwise data stays empty.
                if(modem.connect(port) && chkVerbose.Checked) data = modem.sc.read();
                failed = !modem.identify(port);
                if (chkVerbose.Checked) {
                    _addText("-----------------------", 1);
                    _addText(string.Join(Environment.NewLine + "\t", data.Split(new[] { '\n', '\r' }).Select(s => s.Trim()).Where(s => s.Length > 0)), 1);
                    _showATCommands();
                }
                if (failed)
                {
                    _addText("ERROR: Could not communicate, or received incomplete information." + Environment.NewLine +
                        "Please check that the modem is powered on and the cables are secure." + Environment.NewLine +
                        "Then click retry.");
                }
                else
                {
                    // Records whether confirmation happened in an earlier pass, so a later
                    // configuration failure can add extra advice.
                    var hasConfirmed = _confirmed;
                    var message = "Unknown Error";
                    if (!_confirmed)
                    {
                        _addText("Confirming registration of modem " + modem.identifier + "...");
                        // The server's message replaces "Unknown Error" in the failure text.
                        _confirmed = modem.confirm(code, out message);
                        failed = !_confirmed;
                    }
                    if (failed)
                    {
                        _addText("ERROR: Could not confirm modem with system." + Environment.NewLine +
                            "Please check that you are connected to the Internet." + Environment.NewLine +
                            "If 10 minutes has elapsed, please close the utility and launch it again from the browser." + Environment.NewLine +
                            "Error Message: " + message);
                    }
                    else
                    {
                        _addText("Setting configuration data/location for modem " + modem.identifier + "...");
                        // The callback lets the modem class write its own progress lines.
                        failed = !modem.configure(port, options, (s, n) => _addText(s, n));
                        if (chkVerbose.Checked) _showATCommands();
                        if (failed)
                        {
                            _addText("ERROR: Could not write configuration, or force modem to get configuration from system." + Environment.NewLine +
                        "Please check that the modem is still powered on, and the correct APN was chosen." + Environment.NewLine +
                        "Using APN: " + (string.IsNullOrWhiteSpace(modem.APN) ? "none" : modem.APN));
                            if (hasConfirmed)
                            {
                                _addText(Environment.NewLine + Environment.NewLine + "If the problem persists, please close the utility and try to re-add the device again." + Environment.NewLine +
                                    "If that doesn't work, please contact your technical support representative.");
                            }
                        }
                        else
                        {
                            _addText("Success!" + Environment.NewLine + "You can now disconnect the modem.");
                            failed = false;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception counts as a failure and leaves Retry available.
                failed = true;
                _addText("!!!ERROR DURING CONFIG: DO NOT SHIP MODEM!!!");
                _addText("EXCEPTION: " + ex.Message);
            }
            // A failure re-enables port choice and Retry, while success enables only Done.
            Invoke(new Action(() => cmbPorts.Enabled = btnRetry.Enabled = failed));
            Invoke(new Action(() => btnDone.Enabled = !failed));
            // Clearing the task last lets the next selection or Retry start a new pass.
            _task = null;
        }
#endregion
    }
}
