/*
 * Identifies and configures a device that takes text commands, each sent with a fixed prefix added
 * by createComCommands. identify parses the IMEI and ICCID, firmware and hardware versions, and
 * the three APN parameters. configure writes the APN, credentials, server host and port in one
 * setparam command. The IMEI is the identifier.
 */
namespace Chimera
{
    using System;
    using System.Linq;

    public class Teltonika : Modem
    {
        public Teltonika() : base(ModemType.teltonika) { }

        public string APNUser;
        public string APNPass;

        public override ushort port => 40022;

        public override string identifier => IMEI ?? "";

        /// <summary>
        /// The third query reads parameters 2001 to 2003, which configure later writes back along
        /// with 2004 to 2006.
        /// </summary>
        public override string[] commands => new string[] { "getimeiccid", "getver", "getparam 2001;2002;2003" };

        public override bool identify(string serialPort)
        {
            try
            {
                responses = sc.send(createComCommands(commands));
                if (responses[0]?.StartsWith("IMEI") ?? false) {
                    // Empty pieces are dropped, so the CCID part is optional and read only when a
                    // second piece exists.
                    var imei_ccid = responses[0].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);

                    // 'IMEI' will always exist
                    IMEI = imei_ccid[0].substringAfter("IMEI:").Trim();
                    // ICCID may exist
                    if (imei_ccid.Length > 1) ICCID = imei_ccid[1].substringAfter("CCID:").Trim();
                }

                if (responses[1]?.StartsWith("Ver") ?? false) {
                    // Tokens are split on spaces, so a value is found only when written right
                    // after its label, as in "Ver:1.2", which gives "1.2".
                    var firmwareParts = responses[1].Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    int i;

                    i = Array.FindIndex(firmwareParts, row => row.Contains("Ver:"));
                    if (i > -1) Firmware = firmwareParts[i].Split(new[] { ':' })[1].Trim();

                    i = Array.FindIndex(firmwareParts, row => row.Contains("Hw:"));
                    if (i > -1) ModelName = firmwareParts[i].Split(new[] { ':' })[1].Trim();
                }

                if (responses[2]?.StartsWith("Param") ?? false) {
                    // Expects three semicolon-separated pieces, one per queried parameter. Fewer
                    // pieces throw partway, so the values set before that point are kept and the
                    // rest stay unchanged.
                    var paramParts = responses[2].Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);

                    APN = paramParts[0].substringAfter("Value:").Trim();
                    APNUser = paramParts[1].substringAfter(":").Trim();
                    APNPass = paramParts[2].substringAfter(":").Trim();
                }
            }
            catch (Exception) { }

            return !String.IsNullOrWhiteSpace(identifier);
        }

        public override bool configure(string serialPort, System.Collections.Generic.Dictionary<string, string> options, Action<string, int> output = null)
        {
            System.Collections.Generic.List<string> cmds = new System.Collections.Generic.List<string>();

            // optional config
            string apn = null, user = null, pass = null;
            // Option values win even when empty; otherwise the values read by identify are reused,
            // and a null one leaves that parameter empty in the command.
            apn = (options?.TryGetValue("apn", out apn) == true) ? apn : this.APN;
            user = (options?.TryGetValue("user", out user) == true) ? user : this.APNUser;
            pass = (options?.TryGetValue("pass", out pass) == true) ? pass : this.APNPass;

            // With apn "a", user "u" and pass "p", this becomes setparam
            // 2001:a;2002:u;2003:p;2004:<gateway>;2005:40022;2006:1.
            string commandSend = "setparam 2001:" + apn + ";"
                            + "2002:" + user + ";"
                            + "2003:" + pass + ";"
                            + "2004:" + "gateway.tracking.example" + ";"
                            + "2005:" + port.ToString() + ";"
                            + "2006:1";
            cmds.Add(commandSend);

            output?.Invoke("Wait for the modem to finish downloading and applying the config before disconnecting...", 1);
            responses = sc.send(createComCommands(cmds.ToArray()));

            // Success here only means every reply is non-blank, not that it reports OK; a null
            // reply array counts as failure.
            return responses?.All(r => !String.IsNullOrWhiteSpace(r)) ?? false;
        }

        /**
        teltonika: set communication prefix
        */
        private string[] createComCommands(string[] commands)
        {
            // Each command is trimmed and given the prefix plus two spaces, e.g. "getver" becomes
            // "@sms_dbg:  getver".
            return commands.Select(c => "@sms_dbg:  " + c.Trim()).ToArray();
        }
    }
}
