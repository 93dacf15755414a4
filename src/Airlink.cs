/*
 * Talks to an Airlink modem over the inherited sc channel. identify sends a fixed set of AT
 * queries and picks each value out of the flattened reply text. configure turns the options into
 * setting commands and sends them as one batch. Both store the raw replies in responses.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Chimera
{
    public class Airlink : Modem
    {
        public Airlink() : base(ModemType.airlink) { }

        public override ushort port { get { return 40005; } }
        /// <summary>
        /// identify sends these in this order, and _showATCommands pairs each entry with the
        /// response at the same index.
        /// </summary>
        public override string[] commands { get { return new[] { "ATI\r", "ATI1\r", "ATI3\r", "AT*NETPHONE?\r", "AT*DEVICEID?\r", "AT*NETIP?\r" }; } }
        public override string identifier { get { return ESN ?? ""; } }
        public string IP { get; protected set; }

        public override bool identify(string serialPort)
        {
            try
            {
                responses = sc.send(commands);
                // The replies are flattened into non-empty rows, and each value is read three rows
                // below the first row holding its command text. With the command on row 5, the
                // value comes from row 8.
                var data = string.Join(Environment.NewLine, responses).Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
                var i = Array.FindIndex(data, row => row.Contains("ATI"));
                if (i > -1) ModelName = data[i + 3].Trim();
                i = Array.FindIndex(data, row => row.Contains("ATI1"));
                if (i > -1) Firmware = data[i + 3].Trim();
                i = Array.FindIndex(data, row => row.Contains("ATI3"));
                if (i > -1) IMEI = data[i + 3].Trim();
                i = Array.FindIndex(data, row => row.Contains("AT*NETPHONE"));
                if (i > -1) PhoneNumber = data[i + 3].Trim();
                i = Array.FindIndex(data, row => row.Contains("AT*DEVICEID?"));
                if (i > -1) ESN = data[i + 3].Trim();
                i = Array.FindIndex(data, row => row.Contains("AT*NETIP?"));
                if (i > -1) IP = data[i + 3].Trim();
            }
            catch { }
            // An index past the end throws, and the empty catch keeps whatever fields were already
            // set. Success depends only on ESN being non-blank.
            return !string.IsNullOrWhiteSpace(identifier);
        }

        public override bool configure(string serialPort, Dictionary<string, string> options, Action<string, int> output = null)
        {
            string s;
            var list = new List<string>();
            // Each setting is queued only when its key is present.
            if (options.TryGetValue("apn", out s)) list.Add("AT*NETAPN=" + s + "\r");
            if (options.TryGetValue("user", out s)) list.Add("AT*NETUID=" + s + "\r");
            if (options.TryGetValue("pass", out s)) list.Add("AT*NETPW=" + s + "\r");
            if (options.TryGetValue("dial", out s)) list.Add("ATD#" + s + "\r");
            list.Add("ATS53=P" + Program.APP_PRIMARY_IP + "/" + port.ToString());
            responses = sc.send(list.ToArray());
            // Every response must contain OK; an empty array also counts as success under All.
            return responses.All(r => r.Contains("OK"));
        }
    }
}
