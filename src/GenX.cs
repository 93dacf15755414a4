/*
 * Talks to a device through diagnostic and parameter commands. identify reads the serial number
 * and other identity values from labelled diagnostic lines. configure sets server and file-host
 * parameters and starts a config file download, then polls until the device reports the config
 * applied or five minutes pass. _hasDataSession and _hasConfig carry that progress between
 * identify, the polling loop and _checkSession. The serial number is the identifier and also names
 * the file fetched.
 */
namespace Chimera
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text.RegularExpressions;

    public class GenX : Modem
    {
        /// <summary>
        /// Set only through _checkSession; once true, the polling loop stops querying the modem
        /// status.
        /// </summary>
        private bool _hasDataSession = false;
        private bool _hasConfig = false;
        private bool _configSuccess = false;

        public GenX() : base(ModemType.genx) { }

        public override ushort port => 40007;

        public override string identifier => SN ?? "";

        public override string[] commands => new string[] {
            "AT!GXDIAG HARDWARE",
            "AT!GXDIAG MODEM",
        };

        public override bool identify(string serialPort)
        {
            try
            {
                responses = sc.send(commands);
                string[] rows = String.Join(Environment.NewLine, responses)
                    .Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
                int i;

                // Each lookup uses the first line that contains the label anywhere and the text
                // after the first colon. Any exception stops parsing, and identify still succeeds
                // if SN was found.
                i = Array.FindIndex(rows, row => row.Contains("SN"));
                if (i > -1) SN = rows[i].Split(new[] { ':' })[1].Trim();

                i = Array.FindIndex(rows, row => row.Contains("MODEL"));
                if (i > -1) ModelName = rows[i].Split(new[] { ':' })[1].Trim();

                i = Array.FindIndex(rows, row => row.Contains("IMEI"));
                if (i > -1) IMEI = rows[i].Split(new[] { ':' })[1].Trim();

                i = Array.FindIndex(rows, row => row.Contains("ICCID"));
                // Only the first run of digits after the colon is kept, e.g. " 8901x23" gives
                // "8901".
                if (i > -1) ICCID = Regex.Match(rows[i].Split(new[] { ':' })[1].TrimEnd(), @"\d+").Value;

                i = Array.FindIndex(rows, row => row.Contains("FW"));
                // Keeps the first space-separated word after the colon, e.g. "FW: 1.2 beta" gives
                // "1.2".
                if (i > -1) Firmware = rows[i].Split(new[] { ':' })[1].Trim().Split(new[] { ' ' })[0];

                i = Array.FindIndex(rows, row => row.Contains("PhoneNo"));
                if (i > -1) PhoneNumber = rows[i].Split(new[] { ':' })[1].Trim();

                i = Array.FindIndex(rows, row => row.Contains("APN"));
                // The line is split on both colons and spaces, and the fourth piece is taken;
                // adjacent separators produce empty pieces that still count toward that position.
                if (i > -1) APN = rows[i].Split(new[] { ':', ' ' })[3].Trim();

                // Records whether a data session already exists, so the wait loop in configure can
                // skip re-checking.
                _checkSession(rows);
            }
            catch (Exception) { }

            return !String.IsNullOrWhiteSpace(identifier);
        }

        public override bool configure(string serialPort, Dictionary<string, string> options, Action<string, int> output = null)
        {
            // optional config
            string apn = null;

            DateTime startTime = DateTime.Now;

            List<string> cmds = new List<string>();

            // A blank APN option sends no APN parameter and, further down, leaves the stored APN
            // unchanged.
            if (options?.TryGetValue("apn", out apn) == true && !string.IsNullOrWhiteSpace(apn))
                cmds.Add("AT!GXAPP SETPARAMS 18=" + apn);

            // Addresses are sent as a dotted IP followed by the port as two dotted bytes. Port
            // 40007 gives "156.71", and port 21 for the file host gives "0.21".
            cmds.Add("AT!GXAPP SETPARAMS 30=" + Program.APP_PRIMARY_IP + "." + _portPair());
            cmds.Add("AT!GXAPP SETPARAMS 7=" + Program.GET_IP("files.tracking.example") + "." + _portPair(21));
            cmds.Add("AT!GXAPP SETPARAMS 52=anonymous");
            cmds.Add("AT!GXAPP SETPARAMS 501=60");
            cmds.Add("AT!GXAPP SETPARAMS 500=;");

            cmds.Add("AT!GXAPP RESETPAQ");
            // The file name is the identifier plus .cfg, so identify must have set SN first;
            // otherwise the name is just ".cfg".
            cmds.Add("AT!GXAPP GETFILE VIAFTP FILENAME " + identifier + ".cfg");
            
            responses = sc.send(cmds.ToArray());

            _configSuccess = responses.All(r => r.Contains("OK"));
            // Any reply without OK aborts with an exception before the wait loop, rather than
            // returning false.
            if (!_configSuccess) throw new Exception("Unable to set initial parameters.");

            if (!string.IsNullOrWhiteSpace(apn)) APN = apn;

            output?.Invoke("Waiting for up to 5 minutes for the modem to finish downloading and applying the config...", 1);
            // downloading the file is not instantaneous and we don't know the result. we do know a successful network connection, so that is what we will use as the next milestone
            while (!_hasConfig)
            {
                System.Threading.Thread.Sleep(5000);
                // Runs only until a session is seen, since _checkSession then leaves
                // _hasDataSession true.
                if (!_hasDataSession && _checkSession(_getCmdResps("AT!GXDIAG MODEM"))) {
                    output?.Invoke("Data-session established...", 1);
                }

                // GX51 response:: AT!GXAPP DIAG PARAMS=500 => 00500=8
                // GX53 response:: AT!GXAPP DIAG PARAMS=500 => 500=0
                string configCheck = _getCmdResps("AT!GXAPP DIAG PARAMS=500")
                    .FirstOrDefault(r => r?.TrimStart('0').StartsWith("500=") ?? false);
                // Leading zeros are stripped only for matching, and the split uses the original
                // line. So "00500=8" yields "8", which is above 0 and ends the loop, while "500=0"
                // or text that does not parse keeps it polling.
                if (!string.IsNullOrEmpty(configCheck))
                    _hasConfig = double.TryParse(configCheck.Split(new[] { '=', ';' })[1], out double val) && val > 0;

                // Checked after each 5-second poll, so the wait can run slightly past five
                // minutes. Without a data session the loop ends and false is returned; with one,
                // the missing config is raised as an exception.
                if (!_hasConfig && startTime.AddMinutes(5) < DateTime.Now) {
                    _configSuccess = false;
                    output?.Invoke("Waited 5 minutes, timeout and failure...", 1);
                    if (!_hasDataSession) {
                        break;
                    }
                    // throw an error so we can surface the issue.
                    throw new Exception("Data-session established, but failed to download config file...");
                }
            }

            // Power-down is sent on success and after the no-session timeout, but not when an
            // exception leaves the method.
            _getCmdResps("AT!GXPOWERDOWN");

            return _hasConfig;
        }

        private string[] _getCmdResps(string cmd) { return _getCmdResps(new[] { cmd }); }
        /// <summary>
        /// Returns all reply text as one list of non-empty lines, whichever command produced each
        /// line.
        /// </summary>
        private string[] _getCmdResps(IEnumerable<string> cmds)
        {
            return String.Join(Environment.NewLine, sc.send(cmds.ToArray()))
            .Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>
        /// Assigns and returns the session flag: true when any line, ignoring surrounding spaces,
        /// starts with ONLINE and a comma, false otherwise.
        /// </summary>
        private bool _checkSession(IEnumerable<string> rows)
        {
            // GX51 says ONLINE response is: ONLINE,id,country,signal,carrier,app
            // GX53 says ONLINE response is: ONLINE,id,carrier,signal,country
            return _hasDataSession = rows.FirstOrDefault(row => row.Trim().StartsWith("ONLINE,")) != null;
        }

        private string _portPair() {
            return _portPair(this.port);
        }

        /// <summary>
        /// Splits a port into its high and low bytes, written as two dotted numbers: 40007 gives
        /// high 156 (156*256 = 39936) and low 71, so "156.71".
        /// </summary>
        private string _portPair(ushort num)
        {
            var high = (byte)Math.Floor(num / 256.0);
            int low = num - (high * 256);
            return high + "." + low;
        }
    }
}
