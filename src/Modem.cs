/*
 * Shared base for the device classes. It holds the identity fields that each subclass's identify
 * fills and owns the serial connection sc. It also reports a finished setup to the web service.
 * The shown subclasses send through sc in identify and configure, so connect must have set it
 * first. confirm builds its URL from identifier, so it also depends on identify having run.
 */
namespace Chimera {
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.IO.Ports;
    using System.Net;
    using System.Web.Script.Serialization;

    public abstract class Modem {
        public readonly ModemType kind;
        public string ESN = null;
        public string IMEI = null;
        public string IMSI = null;
        public string SN = null;
        public string ModelName = null;
        public string Firmware = null;
        public string ICCID = null;
        public string APN = null;
        public string PhoneNumber = null;
        public abstract ushort port { get; }
        public abstract string identifier { get; }
        public abstract string[] commands { get; }
        public abstract bool identify(string serialPort);
        public abstract bool configure(
            string serialPort, Dictionary<string, string> options,
            Action<string, int> output = null
        );

        /// <summary>
        /// Subclasses store their latest raw replies here; only they can set it.
        /// </summary>
        public string[] responses { get; protected set; }
        public SerialConnection sc = null;

        public readonly JavaScriptSerializer json = new JavaScriptSerializer();
        public Modem(ModemType kind) {
            this.kind = kind;
        }

        public virtual bool connect(string serialPort) {
            Debug.WriteLine(sc == null, "Modem.connect");
            bool retVal = false;
            try {
                // An existing connection is reused, so a subclass that created sc beforehand keeps
                // its own settings; otherwise 115200 baud is used.
                if (sc == null) sc = new SerialConnection(serialPort, 115200, Parity.None, 1, 8);
                sc.open();
                retVal = true;
            } catch (Exception e) {
                Debug.WriteLine(e.Message, "Modem.connect$Exception");
                // On any failure the connection is disposed and cleared, so the next call builds a
                // fresh one.
                sc?.Dispose(); sc = null; retVal = false;
            }

            return retVal;
        }

        /// <summary>
        /// Posts the identity values to the setup URL for this identifier and code, then reads the
        /// JSON reply. message starts as "Unknown error" and is replaced by the exception text or
        /// the server's message, each followed by the URL and body. Returns true only when a reply
        /// body was parsed and its errorCode is 0.
        /// </summary>
        public virtual bool confirm(string code, out string message) {
            message = "Unknown error";
            string json_request = "";
            ChimeraResponse response = null;
            HttpWebResponse result = null;

            try {
                HttpWebRequest request = (HttpWebRequest) WebRequest.Create(
                    $"{Program.CHIMERA_SERVICE}/setup/{identifier}/{code}"
                );
                request.Method = "POST";
                request.ContentType = "application/json; charset=UTF-8";
                request.Accept = "application/json";

                json_request = $"\r\nPOST to: {request.Address}\r\n";

                using (var streamWriter = new StreamWriter(request.GetRequestStream())) {
                    streamWriter.Write(json.Serialize(getJsonValues()));
                    // The dictionary is serialized a second time only to append the same body text
                    // to the diagnostic string.
                    json_request += json.Serialize(getJsonValues());
                    streamWriter.Flush();
                    streamWriter.Close();
                }

                result = (HttpWebResponse) request.GetResponse();
            } catch (WebException e) {
                Debug.WriteLine(e.Message, "Modem.confirm$WebException");
                message = $"{e.Message}{json_request}";
                // An error status that carries a response is still read below, so the server's
                // message replaces the exception text.
                if (e.Response != null)
                    result = (HttpWebResponse) e.Response;
            } catch (Exception e) {
                Debug.WriteLine(e.Message, "Modem.confirm$Exception");
                message = $"{e.Message}{json_request}";
            }

            // get response
            if (result != null) {
                try {
                    using (var streamReader = new StreamReader(result.GetResponseStream())) {
                        String rawResult = streamReader.ReadToEnd();
                        // An empty body leaves response null, so confirm returns false with the
                        // earlier message.
                        if (!String.IsNullOrWhiteSpace(rawResult)) {
                            response = json.Deserialize<ChimeraResponse>(rawResult);
                            message = $"{response.message}{json_request}";
                        }
                    }
                } catch (Exception e) {
                    message = $"{e.Message}{json_request}";
                }
            }

            return response != null ? (response.errorCode == 0) : false;
        }

        /// <summary>
        /// Adds only non-blank fields, renaming three for the service: ModelName to MODEM_MODEL,
        /// Firmware to APP_VERSION and PhoneNumber to PHONE_NUMBER. With only IMEI and APN set, the
        /// body holds just those two keys.
        /// </summary>
        protected virtual Dictionary<string, string> getJsonValues() {
            Dictionary<string, string> retVal = new Dictionary<string, string>();
            if (!String.IsNullOrWhiteSpace(ESN)) retVal.Add("ESN", ESN);
            if (!String.IsNullOrWhiteSpace(IMEI)) retVal.Add("IMEI", IMEI);
            if (!String.IsNullOrWhiteSpace(IMSI)) retVal.Add("IMSI", IMSI);
            if (!String.IsNullOrWhiteSpace(SN)) retVal.Add("SN", SN);
            if (!String.IsNullOrWhiteSpace(ModelName)) retVal.Add("MODEM_MODEL", ModelName);
            if (!String.IsNullOrWhiteSpace(Firmware)) retVal.Add("APP_VERSION", Firmware);
            if (!String.IsNullOrWhiteSpace(ICCID)) retVal.Add("ICCID", ICCID);
            if (!String.IsNullOrWhiteSpace(APN)) retVal.Add("APN", APN);
            if (!String.IsNullOrWhiteSpace(PhoneNumber)) retVal.Add("PHONE_NUMBER", PhoneNumber);
            return retVal;
        }
    }
}
