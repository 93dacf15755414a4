// Stand-in for a vehicle-tracking modem, a device that can't be had here. It runs on the other end
// of a pseudo-terminal that socat links as a serial port, reading the program's commands on stdin
// and answering on stdout in the reply form of its brand, from the identity it was started with.
// It keeps what the configuration commands set (APN, user, password, server address and port),
// and writes each command it receives, and that configuration, to its log.
//
//   socat pty,raw,echo=0,link=/dev/ttyUSB0 EXEC:"mono ModemStandIn.exe <brand> <log> [key=value ...] [locked]"
//
// keys: imei esn sn iccid imsi phone model firmware apn user pass ip
// locked: the modem answers ERROR to every configuration command.
namespace ModemStandIn
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Text;
    using System.Text.RegularExpressions;

    class ModemStandIn
    {
        static readonly string[] Ok = { "", "OK" };

        readonly string brand;
        readonly bool locked;
        readonly StreamWriter log;
        readonly Dictionary<string, string> id = new Dictionary<string, string>();
        readonly Dictionary<string, string> genxParams = new Dictionary<string, string>();
        bool genxOnline;

        ModemStandIn(string brand, string logFile, IEnumerable<string> settings)
        {
            this.brand = brand;
            log = new StreamWriter(logFile, true) { AutoFlush = true };
            foreach (var s in settings)
            {
                if (s == "locked") locked = true;
                else if (s.Contains("=")) id[s.Substring(0, s.IndexOf('='))] = s.Substring(s.IndexOf('=') + 1);
            }
        }

        static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: ModemStandIn.exe <brand> <log> [key=value ...] [locked]");
                return 2;
            }
            var modem = new ModemStandIn(args[0].ToLowerInvariant(), args[1], args.Skip(2));
            modem.log.WriteLine($"{modem.brand} modem on: {string.Join(" ", args.Skip(2))}");
            var input = Console.OpenStandardInput();
            var output = Console.OpenStandardOutput();
            var line = new StringBuilder();
            int b;
            while ((b = input.ReadByte()) != -1)
            {
                if (b != '\r' && b != '\n') { line.Append((char)b); continue; }
                if (line.Length == 0) continue;
                var reply = Encoding.ASCII.GetBytes(modem.Answer(line.ToString()));
                output.Write(reply, 0, reply.Length);
                output.Flush();
                line.Clear();
            }
            return 0;
        }

        string this[string key] => id.TryGetValue(key, out var v) ? v : "";

        /// <summary>The whole reply to one command line: the echo where the brand echoes, then its lines.</summary>
        string Answer(string cmd)
        {
            log.WriteLine("< " + cmd);
            string[] lines;
            switch (brand)
            {
                case "airlink": lines = Airlink(cmd); break;
                case "atrack": lines = ATrack(cmd); break;
                case "bluetree": lines = BlueTree(cmd); break;
                case "calamp": lines = CalAmp(cmd); break;
                case "genx": lines = GenX(cmd); break;
                case "queclink": lines = Queclink(cmd); break;
                case "teltonika": lines = Teltonika(cmd); break;
                default: lines = null; break;
            }
            lines = lines ?? new[] { "", "ERROR" };
            return (brand == "teltonika" ? "" : cmd + "\r\n") + string.Join("\r\n", lines) + "\r\n";
        }

        /// <summary>Keeps a configuration (name, value, name, value ...) and answers with reply; a locked modem refuses it.</summary>
        string[] Set(string[] reply, params string[] settings)
        {
            if (locked) return null;
            for (int i = 0; i + 1 < settings.Length; i += 2) id[settings[i]] = settings[i + 1];
            if (settings.Length > 0)
                log.WriteLine($"config: apn={this["apn"]} user={this["user"]} pass={this["pass"]} server={this["server"]} port={this["port"]}");
            return reply;
        }

        // Airlink reads each value three rows after its command's echo (rows split on "\n").
        string[] Airlink(string cmd)
        {
            var query = new Dictionary<string, string> {
                { "ATI", "model" }, { "ATI1", "firmware" }, { "ATI3", "imei" }, { "AT*NETPHONE?", "phone" },
                { "AT*DEVICEID?", "esn" }, { "AT*NETIP?", "ip" },
            };
            if (query.TryGetValue(cmd, out var key)) return new[] { "", "", this[key], "", "OK" };
            var m = Regex.Match(cmd, @"^AT\*NET(APN|UID|PW)=(.*)$");
            if (m.Success) return Set(Ok, m.Groups[1].Value == "APN" ? "apn" : m.Groups[1].Value == "UID" ? "user" : "pass", m.Groups[2].Value);
            if (cmd.StartsWith("ATD#")) return Set(Ok, "dial", cmd.Substring(4));
            m = Regex.Match(cmd, @"^ATS53=P(.+)/(\d+)$");
            if (m.Success) return Set(Ok, "server", m.Groups[1].Value, "port", m.Groups[2].Value);
            return null;
        }

        // ATrack reads $INFO (main and battery voltage in tenths, GPS, GSM, signal) and $GPRS by comma
        // position, and counts a reply with "$OK" as done.
        string[] ATrack(string cmd)
        {
            if (cmd == "AT$INFO=?")
                return new[] { $"$INFO=1001,{this["model"]},{this["firmware"]},{this["imei"]},{this["imsi"]},{this["iccid"]},125,41,2,1,20,0,0,0,0,{this["phone"]}", "$OK" };
            if (cmd == "AT$GPRS=?")
                return new[] { $"$GPRS=1,\"{this["apn"]}\",\"{this["user"]}\",\"{this["pass"]}\",\"{this["server"]}\",{this["port"]}", "$OK" };
            var done = new[] { "$OK" };
            var m = Regex.Match(cmd, "^AT\\$GPRS=1,\"(.*?)\",\"(.*?)\",\"(.*?)\",\"(.*?)\",(\\d+),");
            if (m.Success)
                return Set(done, "apn", m.Groups[1].Value, "user", m.Groups[2].Value, "pass", m.Groups[3].Value, "server", m.Groups[4].Value, "port", m.Groups[5].Value);
            if (Regex.IsMatch(cmd, @"^AT\$(REST|UNID|FORM|TRAC|PMGR|TRAX|RACT|REPT)=")) return Set(done);
            return null;
        }

        // BlueTree reads "Label: value" rows of ATI1.
        string[] BlueTree(string cmd)
        {
            if (cmd == "ATI1")
                return new[] { $"Model: {this["model"]}", $"FW: {this["firmware"]}", $"S/N: {this["sn"]}", $"ESN: {this["esn"]}",
                    $"IMEI: {this["imei"]}", $"Phone: {this["phone"]}", "", "OK" };
            var m = Regex.Match(cmd, "^AT\\+BCPAPN=\"(.*)\"$");
            if (m.Success) return Set(Ok, "apn", m.Groups[1].Value);
            m = Regex.Match(cmd, "^AT\\+BCPNAC=1,(.*?),\"(.*)\",\"(.*)\"$");
            if (m.Success) return Set(Ok, "dial", m.Groups[1].Value, "user", m.Groups[2].Value, "pass", m.Groups[3].Value);
            m = Regex.Match(cmd, "^AT\\+BGPSDS=1,\"(.*)\",(\\d+),");
            if (m.Success) return Set(Ok, "server", m.Groups[1].Value, "port", m.Groups[2].Value);
            return null;
        }

        // CalAmp reads "Label: value" rows of ATI1, ATI3 and ATIC; parameters 2306, 768 and 769
        // are the APN, the server and its port.
        string[] CalAmp(string cmd)
        {
            if (cmd == "ATI1") return new[] { $"APP: {this["firmware"]}", $"ESN: {this["esn"]}", $"IMEI: {this["imei"]}", "", "OK" };
            if (cmd == "ATI3") return new[] { $"IMSI: {this["imsi"]}", $"ICC-ID: {this["iccid"]}", $"Phone Number: {this["phone"]}", "", "OK" };
            if (cmd == "ATIC") return new[] { $"APN: {this["apn"]}", "", "OK" };
            if (cmd == "AT$APP PEG ACTION 37 0") return Set(Ok);
            var m = Regex.Match(cmd, @"^AT\$APP PARAM (\d+),(\d+),(.*)$");
            if (!m.Success) return null;
            var name = m.Groups[1].Value == "2306" ? "apn" : m.Groups[1].Value == "768" ? "server" : m.Groups[1].Value == "769" ? "port" : "param" + m.Groups[1].Value;
            return Set(Ok, name, m.Groups[3].Value);
        }

        // GenX reads "LABEL: value" rows of its diagnostics. After GETFILE the config is loaded
        // (parameter 500 above zero) and the data session is ONLINE. A GX51 model pads the parameter
        // number of a DIAG PARAMS reply to five digits ("00500=8").
        string[] GenX(string cmd)
        {
            if (cmd == "AT!GXDIAG HARDWARE")
                return new[] { $"SN: {this["sn"]}", $"MODEL: {this["model"]}", $"IMEI: {this["imei"]}", $"FW: {this["firmware"]}", "", "OK" };
            if (cmd == "AT!GXDIAG MODEM")
                return new[] { genxOnline ? "ONLINE,1,Carrier,-71,US" : "IDLE", $"ICCID: {this["iccid"]}", $"PhoneNo: {this["phone"]}",
                    $"PDP APN: {this["apn"]}", "", "OK" };
            var m = Regex.Match(cmd, @"^AT!GXAPP DIAG PARAMS=(\d+)$");
            if (m.Success) return new[] { $"{(this["model"].StartsWith("GX51") ? m.Groups[1].Value.PadLeft(5, '0') : m.Groups[1].Value)}={(genxParams.TryGetValue(m.Groups[1].Value, out var v) ? v : "0")}", "", "OK" };
            m = Regex.Match(cmd, @"^AT!GXAPP SETPARAMS (\d+)=(.*)$");
            if (m.Success)
            {
                // 30 is the server, as "a.b.c.d.high.low" with the port's two bytes.
                var server = Regex.Match(m.Groups[2].Value, @"^(.+)\.(\d+)\.(\d+)$");
                var reply = m.Groups[1].Value == "18" ? Set(Ok, "apn", m.Groups[2].Value)
                    : m.Groups[1].Value == "30" && server.Success
                    ? Set(Ok, "server", server.Groups[1].Value, "port", (int.Parse(server.Groups[2].Value) * 256 + int.Parse(server.Groups[3].Value)).ToString())
                    : Set(Ok);
                if (reply != null) genxParams[m.Groups[1].Value] = m.Groups[2].Value;
                return reply;
            }
            if (cmd == "AT!GXAPP RESETPAQ" || cmd == "AT!GXPOWERDOWN") return Set(Ok);
            if (cmd.StartsWith("AT!GXAPP GETFILE VIAFTP FILENAME "))
            {
                var reply = Set(Ok, "file", cmd.Substring(33));
                if (reply != null) { genxParams["500"] = "1"; genxOnline = true; }
                return reply;
            }
            return null;
        }

        // Queclink parses each reply after its command's echo, up to the first "\r".
        string[] Queclink(string cmd)
        {
            switch (cmd)
            {
                case "AT+EGMR=0,7": return new[] { $"+EGMR: \"{this["imei"]}\"", "", "OK" };
                case "AT+QCCID": return new[] { $"+QCCID: {this["iccid"]}", "", "OK" };
                case "AT+CNUM": return new[] { $"+CNUM: \"\",\"{this["phone"]}\",129", "", "OK" };
                case "AT+CGDCONT?": return new[] { $"+CGDCONT: 1,\"IP\",\"{this["apn"]}\",\"0.0.0.0\",0,0", "", "OK" };
                case "AT+CSUB": return new[] { $"SubEdition: {this["firmware"]}", "", "OK" };
            }
            // AT+GTQSS=<model>,<APN>,<user>,<pass>,<ao>,<auth>,<mode>,<Domain>,<port>,...
            if (cmd.StartsWith("AT+GTQSS="))
            {
                var f = cmd.Substring(9).Split(',');
                if (f.Length > 8) return Set(Ok, "apn", f[1], "user", f[2], "pass", f[3], "server", f[7], "port", f[8]);
            }
            if (cmd.StartsWith("AT+GTRTO=")) return Set(Ok);
            return null;
        }

        // Teltonika takes "@sms_dbg:" commands with no echo and answers on one line.
        string[] Teltonika(string cmd)
        {
            cmd = Regex.Replace(cmd, @"^@sms_dbg:\s*", "");
            if (cmd == "getimeiccid") return new[] { $"IMEI:{this["imei"]},CCID:{this["iccid"]}" };
            if (cmd == "getver") return new[] { $"Ver:{this["firmware"]} Hw:{this["model"]}" };
            if (cmd == "getparam 2001;2002;2003") return new[] { $"Param ID:2001 Value:{this["apn"]};2002:{this["user"]};2003:{this["pass"]}" };
            if (!cmd.StartsWith("setparam ")) return null;
            var names = new Dictionary<string, string> { { "2001", "apn" }, { "2002", "user" }, { "2003", "pass" }, { "2004", "server" }, { "2005", "port" } };
            var settings = new List<string>();
            foreach (var pair in cmd.Substring(9).Split(';').Select(p => p.Split(new[] { ':' }, 2)).Where(p => p.Length == 2))
                settings.AddRange(new[] { names.TryGetValue(pair[0], out var name) ? name : "param" + pair[0], pair[1] });
            return Set(new[] { "New value " + cmd.Substring(9) }, settings.ToArray());
        }
    }
}
