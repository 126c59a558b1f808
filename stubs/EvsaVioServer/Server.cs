// Stand-in for the EvsaVio web service, which can't be had here: a small HttpListener server on
// 127.0.0.1 with the endpoints the add-in calls. It has one user, whom /oauth/authorize signs in at
// once. Uploads and issued tokens are kept in a folder, so a restart keeps the user signed in.
//
//   mono EvsaVioServer.exe PORT FOLDER [ACCESS_TOKEN_LIFETIME_SECONDS]
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Web;
using System.Web.Script.Serialization;

namespace EvsaVioServer
{
    public class Server
    {
        private const string UserName = "Demo User";
        private const string UserEmail = "demo@example.com";

        private readonly HttpListener _listener = new HttpListener();
        private readonly string _folder;
        private readonly int _lifetimeSeconds;
        private readonly object _lock = new object();
        private readonly Dictionary<string, string> _codes = new Dictionary<string, string>();     // code -> redirect_uri
        private readonly Dictionary<string, DateTime> _access = new Dictionary<string, DateTime>(); // token -> expiry (UTC)
        private readonly HashSet<string> _refresh = new HashSet<string>();

        public static void Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: EvsaVioServer.exe PORT FOLDER [ACCESS_TOKEN_LIFETIME_SECONDS]");
                Environment.Exit(2);
            }
            var server = new Server(int.Parse(args[0]), args[1], args.Length > 2 ? int.Parse(args[2]) : 3600);
            server.Start();
            Console.WriteLine("EvsaVio service stand-in on " + server.Url + ", data in " + Path.GetFullPath(args[1]));
            Thread.Sleep(Timeout.Infinite);
        }

        public Server(int port, string folder, int lifetimeSeconds)
        {
            Url = "http://127.0.0.1:" + port;
            _folder = folder;
            _lifetimeSeconds = lifetimeSeconds;
            Directory.CreateDirectory(ModelsFolder);
            if (File.Exists(TokensFile))
            {
                foreach (string[] f in File.ReadAllLines(TokensFile).Select(l => l.Split(' ')))
                {
                    if (f[0] == "access") _access[f[1]] = new DateTime(long.Parse(f[2]), DateTimeKind.Utc);
                    else if (f[0] == "refresh") _refresh.Add(f[1]);
                }
            }
            _listener.Prefixes.Add(Url + "/");
        }

        public string Url { get; }
        public string ModelsFolder => Path.Combine(_folder, "models");
        private string TokensFile => Path.Combine(_folder, "tokens.txt");

        public void Start()
        {
            _listener.Start();
            new Thread(() =>
            {
                while (_listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = _listener.GetContext(); }
                    catch { break; }
                    ThreadPool.QueueUserWorkItem(_ => Serve(context));
                }
            }) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            _listener.Close();
        }

        private void Serve(HttpListenerContext context)
        {
            var request = context.Request;
            int status;
            try
            {
                lock (_lock) status = Route(context);
            }
            catch (Exception e)
            {
                status = Reply(context, 500, new Dictionary<string, object> { { "message", e.Message } });
            }
            Console.WriteLine(request.HttpMethod + " " + request.Url.PathAndQuery + " -> " + status);
        }

        private int Route(HttpListenerContext context)
        {
            var request = context.Request;
            string path = request.Url.AbsolutePath, method = request.HttpMethod;
            if (method == "GET" && path == "/oauth/authorize") return Authorize(context);
            if (method == "POST" && path == "/oauth/token") return Token(context);
            if (method == "GET" && path == "/api/user")
            {
                if (!SignedIn(request)) return Refuse(context, 401, "The access token is unknown or has expired.");
                return Reply(context, 200, new Dictionary<string, object> { { "name", UserName }, { "email", UserEmail } });
            }
            if (method == "POST" && path == "/api/models") return Upload(context);
            if (method == "GET" && path.StartsWith("/models/"))
            {
                string dir = Path.Combine(ModelsFolder, Path.GetFileName(path.Substring("/models/".Length)));
                if (!Directory.Exists(dir)) return Page(context, 404, "No such model.");
                return Page(context, 200, "Model: " + Path.GetFileName(Directory.GetFiles(dir)[0]));
            }
            if (method == "GET" && path == "/panel")
            {
                var names = Directory.GetDirectories(ModelsFolder).OrderBy(Directory.GetCreationTimeUtc)
                    .Select(d => Path.GetFileName(Directory.GetFiles(d)[0]));
                return Page(context, 200, "Your models: " + string.Join(", ", names));
            }
            return Refuse(context, 404, "Not found.");
        }

        private int Authorize(HttpListenerContext context)
        {
            var query = context.Request.QueryString;
            string redirect = query["redirect_uri"];
            if (query["response_type"] != "code" || string.IsNullOrEmpty(redirect))
                return Page(context, 400, "response_type=code and redirect_uri are needed.");
            string code = NewSecret();
            _codes[code] = redirect;
            context.Response.Redirect(redirect + (redirect.Contains("?") ? "&" : "?") + "code=" + code
                + "&state=" + Uri.EscapeDataString(query["state"] ?? ""));
            context.Response.Close();
            return 302;
        }

        private int Token(HttpListenerContext context)
        {
            string body;
            using (var reader = new StreamReader(context.Request.InputStream)) body = reader.ReadToEnd();
            var form = HttpUtility.ParseQueryString(body);
            switch (form["grant_type"])
            {
                case "authorization_code":
                    string code = form["code"] ?? "", redirect;
                    if (!_codes.TryGetValue(code, out redirect) || redirect != form["redirect_uri"])
                        return TokenError(context, "invalid_grant", "The code is unknown, used or for another redirect_uri.");
                    _codes.Remove(code);
                    break;
                case "refresh_token":
                    if (!_refresh.Remove(form["refresh_token"] ?? ""))
                        return TokenError(context, "invalid_grant", "The refresh token is unknown.");
                    break;
                default:
                    return TokenError(context, "unsupported_grant_type", "grant_type must be authorization_code or refresh_token.");
            }
            string access = NewSecret(), refresh = NewSecret();
            _access[access] = DateTime.UtcNow.AddSeconds(_lifetimeSeconds);
            _refresh.Add(refresh);
            File.WriteAllLines(TokensFile, _access.Select(a => "access " + a.Key + " " + a.Value.Ticks)
                .Concat(_refresh.Select(r => "refresh " + r)));
            return Reply(context, 200, new Dictionary<string, object>
            {
                { "access_token", access }, { "refresh_token", refresh },
                { "token_type", "Bearer" }, { "expires_in", _lifetimeSeconds }
            });
        }

        private int Upload(HttpListenerContext context)
        {
            var request = context.Request;
            if (!SignedIn(request)) return Refuse(context, 401, "The access token is unknown or has expired.");
            string name = Path.GetFileName(request.QueryString["name"] ?? "");
            string ext = Path.GetExtension(name).ToLowerInvariant();
            if (ext != ".stl" && ext != ".3mf") return Refuse(context, 415, "Only .stl and .3mf files can be uploaded.");
            var body = new MemoryStream();
            request.InputStream.CopyTo(body);
            if (body.Length == 0) return Refuse(context, 400, "The file is empty.");
            string uuid = Guid.NewGuid().ToString();
            string dir = Path.Combine(ModelsFolder, uuid);
            Directory.CreateDirectory(dir);
            File.WriteAllBytes(Path.Combine(dir, name), body.ToArray());
            return Reply(context, 200, new Dictionary<string, object> { { "uuid", uuid } });
        }

        private bool SignedIn(HttpListenerRequest request)
        {
            string header = request.Headers["Authorization"] ?? "";
            DateTime expiry;
            return header.StartsWith("Bearer ") && _access.TryGetValue(header.Substring(7), out expiry)
                && expiry > DateTime.UtcNow;
        }

        private static string NewSecret()
        {
            return Guid.NewGuid().ToString("N") + Guid.NewGuid().ToString("N");
        }

        private static int TokenError(HttpListenerContext context, string error, string description)
        {
            return Reply(context, 400, new Dictionary<string, object> { { "error", error }, { "error_description", description } });
        }

        private static int Refuse(HttpListenerContext context, int status, string message)
        {
            return Reply(context, status, new Dictionary<string, object> { { "message", message } });
        }

        private static int Reply(HttpListenerContext context, int status, Dictionary<string, object> json)
        {
            return Send(context, status, "application/json", new JavaScriptSerializer().Serialize(json));
        }

        private static int Page(HttpListenerContext context, int status, string text)
        {
            return Send(context, status, "text/html; charset=utf-8",
                "<html><head><title>EvsaVio</title></head><body><p>" + HttpUtility.HtmlEncode(text) + "</p></body></html>");
        }

        private static int Send(HttpListenerContext context, int status, string type, string text)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            context.Response.StatusCode = status;
            context.Response.ContentType = type;
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
            return status;
        }
    }
}
