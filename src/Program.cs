using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;

namespace Chimera
{
    static class Program
    {
        ///////////////////////////////////////////////////////////////////////////////////////
        // FEATURES
        ///////////////////////////////////////////////////////////////////////////////////////
        public const string CHIMERA_PROTOCOL = "ff";
        public const string CHIMERA_DOMAIN = "modem.service.example";
        public static string CHIMERA_SERVICE;
        public const string APP_PRIMARY = "app-primary.service.example";
        public const string APP_BACKUP = "app-backup.service.example";
        static string _APP_PRIMARY_IP;
        static string _APP_BACKUP_IP;
        public static string GET_IP(string domain)
        {
            var ips = Dns.GetHostAddresses(domain);
            if (ips.Length == 0) throw new Exception("Unable to lookup host " + domain);

            var ip = ips.FirstOrDefault(i => i.AddressFamily == AddressFamily.InterNetwork);
            return ip == null ? ips[0].ToString() : ip.ToString();
        }
        public static string APP_PRIMARY_IP { get { return _APP_PRIMARY_IP ?? (_APP_PRIMARY_IP = GET_IP(APP_PRIMARY)); } }
        public static string APP_BACKUP_IP { get { return _APP_BACKUP_IP ?? (_APP_BACKUP_IP = GET_IP(APP_BACKUP)); } }

        [STAThread]
        static void Main(string[] args)
        {
            if (ConfigurationManager.AppSettings["debug"] == "true")
                Debugger.Launch();

            CHIMERA_SERVICE = ConfigurationManager.AppSettings["url"]?.TrimEnd('/') ?? "https://" + CHIMERA_DOMAIN;

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

#if DEBUG
            Debug.WriteLine("");
            Debug.WriteLine("Running: " + CHIMERA_SERVICE);
#endif

            string param = (args.Length > 0 ? args[0] : "")?.TrimEnd('/');
            string code = null;

            ModemType m = ModemType.undefined;
            Dictionary<string, string> opts = null;

            if (param.Contains("://")) // strip Uri portion
                      param = param.Substring(param.IndexOf("://") + 3);

            if (param.Contains(",")) // comma deliminated (usb driver .pdf)
            {
                string[] args2 = param.Split(',');
                if (!Enum.TryParse(args2[0], true, out m)) m = ModemType.unknown;
                code = args2[1];
                if (code.Contains("/")) code = code.Substring(0, code.IndexOf("/"));
                if (code.Contains("?")) code = code.Substring(0, code.IndexOf("?"));
            }

            if (param.Contains("?")) // key-val options
                opts = param.Substring(param.IndexOf("?") + 1).Split('&').ToDictionary(s => s.Contains("=") ? s.Substring(0, s.IndexOf("=")) : s, s => s.Contains("=") ? s.Substring(s.IndexOf("=") + 1) : null);

            switch(m)
            {
                case ModemType.undefined:
                    Application.Run(new ChimeraSetup(opts));
                    break;
                    
                case ModemType.airlink:
                case ModemType.atrack:
                case ModemType.bluetree:
                case ModemType.calamp:
                case ModemType.genx:
                case ModemType.queclink:
                case ModemType.teltonika:
                Application.Run(new ModemProcess(m, code, opts));
                    break;

                default:
                    Application.Run(new ModemUnsupported(m, opts));
                    break;
            }
        }
    }
}
