/*
 * Identifies a device through standard and vendor AT queries and configures it with one
 * quick-setup command followed by a restart command. identify reads IMEI, ICCID, phone number, APN
 * and firmware, and derives ModelName from the firmware prefix. configure refuses to run without
 * that model and puts it in both commands. The IMEI is the identifier.
 */
namespace Chimera
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    public class Queclink : Modem
    {
        public Queclink() : base(ModemType.queclink) { }

        public override ushort port => 40023;

        public override string identifier => IMEI ?? "";

        /// <summary>
        /// Order matters: identify reads replies by position, from index 0 for the IMEI query to
        /// index 4 for the firmware query.
        /// </summary>
        public override string[] commands => new string[] {
            "AT+EGMR=0,7\r",
            "AT+QCCID\r",
            "AT+CNUM\r",
            "AT+CGDCONT?\r",
            "AT+CSUB\r",
        };

        public override bool identify(string serialPort)
        {
            try
            {
                responses = sc.send(commands);
                // Each reply is parsed only when it starts with its command echo, so a missing or
                // unexpected reply leaves that field unchanged. A reply array shorter than five
                // entries throws and ends parsing, keeping what was read so far.
                if (responses[0]?.StartsWith("AT+EGMR") ?? false)
                {
                    IMEI = responses[0].substringAfter("+EGMR:")
                        .Split(new[] { '\r' })[0] // strips the OK response
                        .Trim().Trim(new char[] { '\"' });
                }
                
                if (responses[1]?.StartsWith("AT+QCCID") ?? false)
                {
                    ICCID = responses[1].substringAfter("+QCCID:")
                        .Split(new[] { '\r' })[0] // strips the OK response
                        .Trim();
                }

                if (responses[2]?.StartsWith("AT+CNUM") ?? false)
                {
                    string[] numberResp = responses[2].substringAfter("+CNUM:")
                        .Split(new[] { '\r' })[0] // strips the OK response
                        .Split(new[] { ',' });
                    // The number is the second comma-separated field with quotes removed; a reply
                    // with a single field leaves PhoneNumber unchanged.
                    if (numberResp.Length > 1) PhoneNumber = numberResp[1].Trim(new[] { '\"' });
                }
                
                if (responses[3]?.StartsWith("AT+CGDCONT") ?? false)
                {
                    string[] apnResp = responses[3].substringAfter("+CGDCONT:")
                        .Split(new[] { '\r' })[0] // strips the OK response
                        .Split(new[] { ',' });
                    // The APN is the third field of the first context line, in the standard cid,
                    // PDP type, APN order, e.g. 1,"IP","apn.x" gives apn.x.
                    if (apnResp.Length > 2) APN = apnResp[2].Trim(new char[] { '\"' });
                }
                
                if (responses[4]?.StartsWith("AT+CSUB") ?? false)
                {
                    Firmware = responses[4].substringAfter("SubEdition:")
                        .Split(new[] { '\r' })[0] // strips the OK response
                        .Trim();

                    // ModelName is set only for these prefixes and stays null otherwise; configure
                    // refuses a modem without it.
                    if (Firmware.StartsWith("GV500"))
                    {
                        ModelName = "GV500";
                    }
                    else if (Firmware.StartsWith("GV57"))
                    {
                        ModelName = "GV57";
                    }
                }

            }
            catch (Exception) { }

            return !String.IsNullOrWhiteSpace(identifier);
        }

        public override bool configure(string serialPort, Dictionary<string, string> options, Action<string, int> output = null)
        {
            if (ModelName == null) return false;
            List<string> cmds = new List<string>();

            // optional config
            string apn = null, user = null, pass = null;
            // A given apn option wins even if empty; without one, the APN read by identify is
            // used. User and password fall back to empty strings, which leave their command fields
            // empty.
            apn = (options?.TryGetValue("apn", out apn) == true) ? apn : this.APN;
            user = (options?.TryGetValue("user", out user) == true) ? user : "";
            pass = (options?.TryGetValue("pass", out pass) == true) ? pass : "";

            //AT+GTQSS=<model>,<APN>,<user>,<pass>,<ao>,<authorization_method>,<mode>,
            // <Domain>,<port>,<Reserved>,<Ignition_Off_timer>,<Moving_report_timer>,
            // <Reset_OBDDevice>,<Check_OBD_Supported>,<Net_Opt_Flag>,<pwr>

            // set modem config
            string commandSend = "AT+GTQSS="
                + ModelName.ToLowerInvariant() + "," // model: gv50 | gv55
                + apn + ","
                + user + ","
                + pass + ","
                + "4,"
                + ","
                + "5,"
                + "gateway.tracking.example" + ","
                + port.ToString() + ","
                + ",0," // RESERVED "" and ignition timer 0
                + ","
                + "0,1,0,"
                + ","
                + "FFFF$";
            // The model field is ModelName lower-cased, and apn, user and pass are inserted as
            // given, with no quoting.
            cmds.Add(commandSend);

            // reset, to apply changes
            commandSend = "AT+GTRTO="
                + ModelName.ToLowerInvariant() + ","
                + "4,,,,,0,"
                + "FFFF$";
            // With model name m, the restart command is AT+GTRTO=m,4,,,,,0,FFFF$. It is queued
            // after the setup command, so both go out in one send.
            cmds.Add(commandSend);

            output?.Invoke("Wait for the modem to finish downloading and applying the config before disconnecting...", 1);
            responses = sc.send(cmds);

            // True only when every reply contains OK; a null reply array counts as failure.
            return responses?.All(r => r.Contains("OK")) ?? false;
        }
    }
}
