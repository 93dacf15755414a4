/*
 * Drives a tracker over a 57600-baud serial line. identify sends two query commands and parses
 * their comma-separated replies into the base identity fields, plus voltages, status values and
 * GPRS credentials. configure then factory-resets the device and pushes a fixed series of settings
 * chosen by the model name. Every configuration step after the reset goes through
 * commandAndConfirm, which retries until a reply contains $OK. All progress text goes through
 * displayProgress, and configure relies on identify having filled IMEI and ModelName first.
 */
namespace Chimera
{
    using System;
    using System.Text.RegularExpressions;
    using System.IO.Ports;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;

    public class ATrack : Modem
    {
        /// <summary>
        /// Writes the heading line and then each line of arrayText, in order, to the same output at
        /// level 2; a null array writes only the heading.
        /// </summary>
        public static void displayProgress(string text, string[] arrayText = null)
        {
            ModemProcess._addText(text, 2);
            
            if (arrayText == null)
                return;

            foreach (var arrayLine in arrayText)
            {
                ModemProcess._addText(arrayLine, 2);
            }
        }

        public ATrack() : base(ModemType.atrack) { }

        public override ushort port => 40020;

        public override string identifier => IMEI ?? "";

        public override string[] commands => new string[] { "AT$INFO=?", "AT$GPRS=?" };

        /// <summary>
        /// Filled from the GPRS reply in identify and reused by configure when options supply no
        /// user or password.
        /// </summary>
        public String APNUser;
        public String APNPass;

        /// <summary>
        /// Each voltage and status value falls back to 0 when its field does not parse.
        /// </summary>
        public float mainVoltage;
        public float batteryVoltage;
        public sbyte statusGPS;
        public sbyte statusGSM;
        public sbyte signalGSM;
        /// <summary>
        /// Any exception, such as a reply with too few fields, is swallowed, so fields parsed
        /// before the failure keep their new values. Success needs a non-blank IMEI other than "0".
        /// </summary>
        public override bool identify(string serialPort)
        {
            displayProgress("Identifying");

            try
            {
                responses = sc.send(commands);
                // Empty entries are dropped, so every index below counts only non-empty fields;
                // field 0 is not read.
                var infoResp = responses[0].Trim().Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                
                ModelName = infoResp[1];
                Firmware = infoResp[2];

                IMEI = infoResp[3];
                IMSI = infoResp[4];
                ICCID = infoResp[5];

                // The raw values (main, then battery) are in tenths. For example "125" becomes 12.5.
                float p1; mainVoltage = float.TryParse(infoResp[6], out p1) ? p1 / 10f : 0f;
                float p2; batteryVoltage = float.TryParse(infoResp[7], out p2) ? p2 / 10f : 0f;

                sbyte p3; statusGPS = sbyte.TryParse(infoResp[8], out p3) ? p3 : (sbyte) 0;
                sbyte p4; statusGSM = sbyte.TryParse(infoResp[9], out p4) ? p4 : (sbyte) 0;
                sbyte p5; signalGSM = sbyte.TryParse(infoResp[10], out p5) ? p5 : (sbyte) 0;

                // Read only when the reply has more than 15 fields, otherwise set to null; every
                // run of non-digits is removed, e.g. "+1-23" becomes "123".
                PhoneNumber = infoResp.Length > 15 ? Regex.Replace(infoResp[15], "[^0-9]+", "") : null;

                var gprsResp = responses[1].Trim().Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);

                APN = gprsResp[1].Trim(new char[] { '\"' });
                APNUser = gprsResp[2].Trim(new char[] { '\"' });
                APNPass = gprsResp[3].Trim(new char[] { '\"' });
            }
            catch (Exception)
            {
            }

            return !String.IsNullOrWhiteSpace(identifier) && !String.IsNullOrEmpty(IMEI) && IMEI != "0";
        }

        /// <summary>
        /// Each step after the reset must be acknowledged. The first step that fails all its
        /// attempts returns false and leaves the device partly configured.
        /// </summary>
        public override bool configure(string serialPort, Dictionary<string, string> options, Action<string, int> output = null)
        {
            displayProgress("Configuring " + DateTime.Now.ToString());
            displayProgress("Restoring device to factory settings, and deleting messages and logs");
            // AT$REST=<restore>[,<clear>]
            string commandSend = "AT$REST="
                + Convert.ToByte("1110", 2) + ","
                + Convert.ToByte("000", 2);
            // The literals "1110" and "000" are parsed in base 2, giving 14 and 0, so the line
            // sent is AT$REST=14,0. Its reply is not checked, and the fixed pause that follows
            // gives the device time to come back.
            sc.send(commandSend);

            // let it restore and reboot
            Thread.Sleep(4000);

            // set the IMEI on the device, Command: AT$UNID
            if (!commandAndConfirm("AT$UNID=" + IMEI)) { return false; }

            // Set the message Format, Command: AT$FORM
            if (!commandAndConfirm("AT$FORM=0,@P,0,\"\"")) { return false; }

            // ModelName must have been set by identify, or ToUpper throws here. The comparison
            // ignores letter case, and exactly one model name takes the else branch; every other
            // model gets the first two commands.
            if (ModelName.ToUpper() != "AS700")
            {
                // Configure the Trak button to send an ID report
                if (!commandAndConfirm("AT$TRAC=1,5,,,,,2")) { return false; }

                // configure power management on AS900 and AS910 devices where it is supported
                // 0 sets it to Class C
                if (!commandAndConfirm("AT$PMGR=0")) { return false; }
            }
            else {
                // configure the ATrack AS700 device for ID/Status message
                // ID report / Power On message
                if (!commandAndConfirm("AT$TRAX=1,1,5,0,0,0,0,8,0,0,1")) { return false; }

                // setup the device for sending in pings when it is connected
                if (!commandAndConfirm("AT$RACT=1,10,2,,,,,,1")) { return false; }

                // Configure the Trak Button to send an ID Report
                if (!commandAndConfirm("AT$REPT=105,1,\"%MT\",\"1\",0,1,0")) { return false; }

                // Configure the Inactivity Button to send an ID Report
                if (!commandAndConfirm("AT$REPT=106,1,\"%MT\",\"0\",0,1,0")) { return false; }
            }

            // optional data
            string apn = null, user = null, pass = null;
            // An options entry wins even when its value is empty. Only a missing key or null
            // options falls back to what identify read from the device.
            apn = (options?.TryGetValue("apn", out apn) == true) ? apn : this.APN;
            user = (options?.TryGetValue("user", out user) == true) ? user : this.APNUser;
            pass = (options?.TryGetValue("pass", out pass) == true) ? pass : this.APNPass;

            // set socket params
            commandSend = ATGPRS(
                enable: true,
                apn: apn, user: user, pass: pass,
                hostPort: port,
                socketType: 1, retry: 0, timeout: 10, keepAlive: 0, ack: true,
                UDPLocalPort: 54088, PDPAuth: 0
            );

            if (!commandAndConfirm(commandSend)) { return false; }

            displayProgress("Configuring - FINISHED!! Please disconnect it from USB now.");
            return true;
        }

        /// <summary>
        /// Sends the command up to maxAttempts times and succeeds on the first reply set containing
        /// $OK. Each failed try is followed by a wait 250 ms longer than the one before. With the
        /// default 10 attempts, a command that never succeeds sleeps 250+500+...+2500 = 13750 ms in
        /// total.
        /// </summary>
        public bool commandAndConfirm(string command, int maxAttempts = 10)
        {
            int sleepTime = 250;

            for (int i = 0; i < maxAttempts; i++)
            {
                responses = sc.send(command);

                displayProgress(command, responses);

                if (CountOKs(responses) > 0)
                {
                    return true;
                }
                else { 
                    Thread.Sleep(sleepTime);
                    sleepTime = sleepTime + 250;
                }
            }

            displayProgress($"Configuring - FAILED - On command '{command}', after {maxAttempts} attempts");
            return false;
        }

        /// <summary>
        /// Each line is upper-cased before the test, so $ok in any letter case counts; a null array
        /// counts as 0.
        /// </summary>
        public int CountOKs(string[] responses)
        {
            return responses == null
                ? 0
                : responses.Where(s => s.ToUpper().Contains("$OK")).Count();
        }

        /// <summary>
        /// Replaces the base version with one that only constructs the connection at 57600 baud and
        /// returns true.
        /// </summary>
        public override bool connect(string serialPort)
        {
            displayProgress("Connecting 57600");
            sc = new SerialConnection(serialPort, 57600, Parity.None, 1, 8);
            return true;
        }


        // AT$GPRS - GPRS Configuration Command - setting the socket param commands
        // AT$GPRS=[<enable>,<apn>[,<user>,<pass>,<hostaddress>,<hostport>,<sockettype>,<retry>,<timeout>,<keepalive>,<ack>[,<nextaddress>,<nextport>,<pdp auth>]]]
        private string ATGPRS(bool enable = true, string apn = null, string user = null, string pass = null, string hostAddress = null, ushort hostPort = 40020,
            byte socketType = 1, byte retry = 0, byte timeout = 10, byte keepAlive = 0, bool ack = true, string secondaryHostAddress = null, ushort UDPLocalPort = 54088, byte PDPAuth = 0)
        {
            return "AT$GPRS=" + (enable ? 1 : 0)
                + ",\"" + apn + "\",\"" + user + "\",\"" + pass + "\""
                + ",\"" + (hostAddress ?? "gateway.tracking.example") + "\"" + "," + hostPort + ","
                + socketType + ","
                + retry + "," + timeout + "," + keepAlive + "," + (ack ? 1 : 0)
                + ",\"" + (secondaryHostAddress ?? "0.0.0.0") + "\"" + "," + UDPLocalPort + "," + PDPAuth;
        }
    }
}
