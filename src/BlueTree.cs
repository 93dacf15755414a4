/*
 * Talks to a BlueTree modem over the inherited sc channel. identify sends one query and reads
 * labelled rows from the reply. configure sends APN, dial-up and server settings in one batch and
 * keeps the replies in responses.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Chimera
{
    public class BlueTree : Modem
    {
        public BlueTree() : base(ModemType.bluetree) { }

        public override ushort port { get { return 40004; } }
        /// <summary>
        /// One query returns every field that identify parses.
        /// </summary>
        public override string[] commands { get { return new[] { "ATI1\r" }; } }
        public override string identifier { get { return ESN ?? ""; } }

        public override bool identify(string serialPort)
        {
            try
            {
                responses = sc.send(commands);
                var data = string.Join(Environment.NewLine, responses).Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
                var i = Array.FindIndex(data, row => row.Contains("Model"));
                // Each value is the second space-separated token after the first colon. For
                // example, "Model: X100" splits into "Model" and " X100", then into "" and "X100",
                // giving "X100". A row without that shape throws, and the handler below leaves the
                // remaining fields unset.
                if (i > -1) ModelName = data[i].Split(':')[1].Split(' ')[1].Trim();
                i = Array.FindIndex(data, row => row.Contains("FW"));
                if (i > -1) Firmware = data[i].Split(':')[1].Split(' ')[1].Trim();
                i = Array.FindIndex(data, row => row.Contains("S/N"));
                if (i > -1) SN = data[i].Split(':')[1].Split(' ')[1].Trim();
                i = Array.FindIndex(data, row => row.Contains("ESN"));
                if (i > -1) ESN = data[i].Split(':')[1].Split(' ')[1].Trim();
                i = Array.FindIndex(data, row => row.Contains("IMEI"));
                if (i > -1) IMEI = data[i].Split(':')[1].Split(' ')[1].Trim();
                i = Array.FindIndex(data, row => row.Contains("Phone"));
                if (i > -1) PhoneNumber = data[i].Split(':')[1].Split(' ')[1].Trim();
            }
            catch (Exception)
            {
            }
            // Only a non-blank ESN counts as a successful identification, whatever other fields
            // were found.
            return !string.IsNullOrWhiteSpace(identifier);
        }

        public override bool configure(string serialPort, Dictionary<string, string> options, Action<string, int> output = null)
        {
            string apn, user, password, dial;
            var list = new List<string>();
            // A blank APN is skipped rather than sent as an empty quoted value.
            if (options.TryGetValue("apn", out apn) && !string.IsNullOrWhiteSpace(apn)) list.Add("AT+BCPAPN=\"" + apn + "\"\r");
            // The account command needs all three of user, pass and dial to be present and
            // non-blank; otherwise none of them is sent.
            if (options.TryGetValue("user", out user) 
                && options.TryGetValue("pass", out password) 
                && options.TryGetValue("dial", out dial) && !string.IsNullOrWhiteSpace(user) && !string.IsNullOrWhiteSpace(password) && !string.IsNullOrWhiteSpace(dial))
            {
                list.Add("AT+BCPNAC=1," + dial + ",\"" + user + "\",\"" + password + "\"");
            }
            // The server address and this modem type's port are always sent, even when no option
            // was given.
            list.Add("AT+BGPSDS=1,\"" + Program.APP_PRIMARY_IP + "\"," + port.ToString() + ",0");
            responses = sc.send(list.ToArray());
            // Success needs every response to contain OK.
            return responses.All(r => r.Contains("OK"));
        }
    }
}
