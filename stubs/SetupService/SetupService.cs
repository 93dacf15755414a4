// Stand-in for the setup service, a server that can't be had here. An HttpListener on 127.0.0.1
// that registers modems against the setup codes it issued, and serves the newest build of the
// program for its update.
//
//   mono SetupService.exe <port> <registrations file> [--build <file>] <code> [<code> ...]
//
// POST /setup/<identifier>/<code>: with a code it issued less than 10 minutes ago, the posted
//   fields are kept under the identifier and appended to the registrations file as a JSON line;
//   the answer is {"errorCode":0,"message":...,"dts":...}. Any other code: a non-zero errorCode
//   and a message saying why. A body that isn't a JSON object: 400.
// GET /client/: the build file, with its last-write time as Last-Modified; none named: 404.
namespace SetupService
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Net;
    using System.Text;
    using System.Threading;
    using System.Web.Script.Serialization;

    public class SetupService
    {
        static readonly TimeSpan CodeLifetime = TimeSpan.FromMinutes(10);

        readonly HttpListener listener = new HttpListener();
        readonly JavaScriptSerializer json = new JavaScriptSerializer();
        readonly Dictionary<string, DateTime> issued = new Dictionary<string, DateTime>();
        readonly string registrations, build;

        public SetupService(int port, string registrations, string build, IEnumerable<string> codes)
        {
            this.registrations = registrations;
            this.build = build;
            foreach (var code in codes) issued[code] = DateTime.Now;
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        }

        static void Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: SetupService.exe <port> <registrations file> [--build <file>] <code> [<code> ...]");
                Environment.Exit(2);
            }
            string build = null;
            var codes = new List<string>();
            for (int i = 2; i < args.Length; i++)
            {
                if (args[i] == "--build" && i + 1 < args.Length) build = args[++i];
                else codes.Add(args[i]);
            }
            var service = new SetupService(int.Parse(args[0]), args[1], build, codes);
            service.Start();
            Console.WriteLine($"Setup service on http://127.0.0.1:{args[0]}, codes: {string.Join(" ", codes)}");
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            listener.Start();
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = listener.GetContext(); }
                    catch (HttpListenerException) { break; }
                    catch (ObjectDisposedException) { break; }
                    try { Handle(context); }
                    catch (Exception e) { Console.Error.WriteLine(e); }
                    finally { context.Response.Close(); }
                }
            }) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            listener.Close();
        }

        void Handle(HttpListenerContext context)
        {
            var request = context.Request;
            var response = context.Response;
            var path = request.Url.AbsolutePath.Trim('/').Split('/');
            Console.WriteLine($"{request.HttpMethod} {request.Url.AbsolutePath}");

            if (request.HttpMethod == "GET" && path.Length == 1 && path[0] == "client")
            {
                if (build == null || !File.Exists(build)) { response.StatusCode = 404; return; }
                var bytes = File.ReadAllBytes(build);
                response.ContentType = "application/octet-stream";
                response.Headers[HttpResponseHeader.LastModified] = File.GetLastWriteTimeUtc(build).ToString("R");
                response.ContentLength64 = bytes.Length;
                response.OutputStream.Write(bytes, 0, bytes.Length);
            }
            else if (request.HttpMethod == "POST" && path.Length == 3 && path[0] == "setup")
            {
                Dictionary<string, object> fields;
                try
                {
                    using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
                        fields = json.Deserialize<Dictionary<string, object>>(reader.ReadToEnd());
                }
                catch (Exception) { fields = null; }
                if (fields == null) { response.StatusCode = 400; return; }
                Register(response, path[1], path[2], fields);
            }
            else response.StatusCode = 404;
        }

        void Register(HttpListenerResponse response, string identifier, string code, Dictionary<string, object> fields)
        {
            DateTime issuedAt;
            uint errorCode = 0;
            string message;
            if (!issued.TryGetValue(code, out issuedAt)) { errorCode = 1; message = $"Setup code {code} was not issued."; }
            else if (DateTime.Now - issuedAt >= CodeLifetime) { errorCode = 2; message = $"Setup code {code} has expired."; }
            else
            {
                message = $"Modem {identifier} registered.";
                lock (this)
                    File.AppendAllText(registrations, json.Serialize(new { identifier, code, fields, dts = DateTime.Now }) + Environment.NewLine);
            }
            Console.WriteLine($"  {errorCode}: {message}");
            if (errorCode != 0) response.StatusCode = 403;
            var body = Encoding.UTF8.GetBytes(json.Serialize(new { errorCode, message, dts = DateTime.Now }));
            response.ContentType = "application/json; charset=UTF-8";
            response.OutputStream.Write(body, 0, body.Length);
        }
    }
}
