/*
 * Identifies and configures a device that answers text AT queries. identify merges all query
 * replies into one list of lines and picks values by their labels. configure sends a batch of
 * parameter commands followed by a reload action. ESN is the identifier, so identify succeeds only
 * when an ESN line was found.
 */
namespace Chimera
{
    using System;
    using System.Linq;

    public class CalAmp : Modem
    {
        public CalAmp() : base(ModemType.calamp) { }

        public override ushort port => 40008;

        public override string[] commands => new string[] {
            "ATI1\r",
            "ATI3\r",
            "ATIC\r",
        };

        public override string identifier => ESN ?? "";

        public override bool identify(string serialPort)
        {
            try
            {
                responses = sc.send(commands);
                // Joining and then re-splitting turns the three replies into one list of non-empty
                // lines, so a label is found whichever reply it came in.
                string[] rows = String.Join(Environment.NewLine, responses)
                    .Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
                int i;

                // Each lookup takes the first line containing the label anywhere and keeps only
                // the text between the first and second colon, e.g. "ESN: 123" gives "123". A
                // missing label leaves the field unchanged. A matching line with no colon throws,
                // which ends parsing.
                i = Array.FindIndex(rows, row => row.Contains("ESN"));
                if (i > -1) ESN = rows[i].Split(new[] { ':' })[1].Trim();

                i = Array.FindIndex(rows, row => row.Contains("IMEI"));
                if (i > -1) IMEI = rows[i].Split(new[] { ':' })[1].Trim();

                i = Array.FindIndex(rows, row => row.Contains("ICC-ID"));
                if (i > -1) ICCID = rows[i].Split(new[] { ':' })[1].Trim();

                i = Array.FindIndex(rows, row => row.Contains("IMSI"));
                if (i > -1) IMSI = rows[i].Split(new[] { ':' })[1].Trim();

                i = Array.FindIndex(rows, row => row.Contains("APP"));
                if (i > -1) Firmware = rows[i].Split(new[] { ':' })[1].Trim();

                i = Array.FindIndex(rows, row => row.Contains("Phone Number"));
                if (i > -1) PhoneNumber = rows[i].Split(new[] { ':' })[1].Trim();

                i = Array.FindIndex(rows, row => row.Contains("APN"));
                if (i > -1) APN = rows[i].Split(new[] { ':' })[1].Trim();
            }
            catch (Exception) { }

            return !String.IsNullOrWhiteSpace(identifier);
        }

        public override bool configure(string serialPort, System.Collections.Generic.Dictionary<string, string> options, Action<string, int> output = null)
        {
            // options is used without a null check, so callers must pass a dictionary.
            string apn, port = this.port.ToString();
            System.Collections.Generic.List<string> cmds = new System.Collections.Generic.List<string>();

            // if apn set, configure apn
            if (options.TryGetValue("apn", out apn) && !string.IsNullOrWhiteSpace(apn))
                cmds.Add($"AT$APP PARAM 2306,0,{apn}\r");

            //   this first set (768) is for the Primary IP ...
            cmds.Add($"AT$APP PARAM 768,0,{Program.APP_PRIMARY_IP}\r");
            //   this second set (769) is for the Primary Port
            cmds.Add($"AT$APP PARAM 769,0,{port}\r");
            // configure botstrap hostname param 2319
            cmds.Add($"AT$APP PARAM 2319,0,{Program.APP_PRIMARY_IP}\r");

            cmds.Add("AT$APP PARAM 512,0,13,0,0,0,1,2,0,0\r"); // GPS Wake up config
            cmds.Add("AT$APP PARAM 512,1,13,0,0,0,49,0,0,0\r"); // Low Battery Sleep Config
            cmds.Add("AT$APP PARAM 512,2,13,0,0,0,49,129,0,0\r"); // Ignition Off Config

            // Now apply reload
            cmds.Add("AT$APP PEG ACTION 37 0\r");

            // finalize and send..
            responses = sc.send(cmds.ToArray());
            
            // Success needs every reply to contain OK; an empty reply array also counts as
            // success, since All is true for no elements.
            return responses.All(r => r.Contains("OK"));
        }
    }
}
