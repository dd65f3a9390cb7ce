// Stands in for the game's run service: the HTTP server on 127.0.0.1 that RunArchiveCloud talks to.
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Conflux.Game;
using Unity.Services.Authentication;
using Unity.Services.Core;

namespace RunService
{
    /// <summary>
    /// RunService [port] [data folder]. The port falls back on CONFLUX_RUN_SERVICE_PORT, then 5080;
    /// the folder on CONFLUX_RUN_SERVICE_DATA, then run-service under the services folder
    /// (CONFLUX_SERVICES, else conflux-services in the temp folder), where the sign-in stand-in
    /// keeps the access tokens this service accepts. The game reaches it with
    /// -conflux-run-service http://127.0.0.1:PORT.
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            string portText = args.Length > 0 ? args[0] : Environment.GetEnvironmentVariable("CONFLUX_RUN_SERVICE_PORT");
            int port = 5080;
            if (!string.IsNullOrWhiteSpace(portText) && (!int.TryParse(portText, out port) || port < 1 || port > 65535))
            {
                Console.Error.WriteLine("usage: RunService [port] [data folder]");
                return 2;
            }
            string folder = args.Length > 1 ? args[1] : Environment.GetEnvironmentVariable("CONFLUX_RUN_SERVICE_DATA");
            if (string.IsNullOrWhiteSpace(folder)) folder = Path.Combine(ServicesFolder.Root, "run-service");

            var store = new RunStore(folder);
            using var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            Console.WriteLine("run service listening on http://127.0.0.1:" + port + "/ with runs in " + Path.GetFullPath(folder));

            using var stop = new CancellationTokenSource();
            Console.CancelKeyPress += (_, e) =>
            {
                e.Cancel = true;
                stop.Cancel();
            };
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContextAsync().WaitAsync(stop.Token).GetAwaiter().GetResult();
                }
                catch (OperationCanceledException)
                {
                    return 0;
                }
                _ = Task.Run(() => Serve(store, context));
            }
        }

        private static void Serve(RunStore store, HttpListenerContext context)
        {
            var request = context.Request;
            Reply reply;
            try
            {
                reply = Route(store, request);
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e);
                reply = Reply.Error(500, "The run service failed: " + e.Message);
            }
            Console.WriteLine(request.HttpMethod + " " + request.Url.AbsolutePath + " -> " + reply.Code);

            byte[] body = Encoding.UTF8.GetBytes(reply.Json);
            var response = context.Response;
            response.StatusCode = reply.Code;
            response.ContentType = "application/json; charset=utf-8";
            response.ContentLength64 = body.Length;
            try
            {
                response.OutputStream.Write(body, 0, body.Length);
                response.Close();
            }
            catch (HttpListenerException) { }
            catch (IOException) { }
        }

        private static Reply Route(RunStore store, HttpListenerRequest request)
        {
            string player = SignedInPlayer(request);
            if (player == null) return Reply.Error(401, "Sign in first: this request carries no access token the sign-in service issued.");

            string[] path = request.Url.AbsolutePath.Trim('/').Split('/');
            bool get = request.HttpMethod == "GET", post = request.HttpMethod == "POST";
            if (get && path is ["board"]) return store.Board();
            if (get && path is ["me", "achievements"]) return store.Achievements(player);
            if (path.Length is 2 or 3 && path[0] == "runs")
            {
                string id = path[1];
                if (!RunServiceWire.ValidRunId(id)) return Reply.Error(400, "That is not a run id.");
                if (post && path.Length == 2) return store.Upload(id, player, request.ContentType, Body(request));
                if (get && path.Length == 2) return store.Detail(id);
                if (post && path[2] == "claims") return store.Claim(id, player, Body(request));
                if (get && path[2] == "status") return store.Status(id);
            }
            return Reply.Error(404, "The run service has no " + request.HttpMethod + " " + request.Url.AbsolutePath + ".");
        }

        /// <summary>The player whose bearer token the request carries, or null.</summary>
        private static string SignedInPlayer(HttpListenerRequest request)
        {
            string header = request.Headers["Authorization"];
            const string Bearer = "Bearer ";
            if (header == null || !header.StartsWith(Bearer, StringComparison.Ordinal)) return null;
            return LocalAuthentication.PlayerOfToken(header.Substring(Bearer.Length).Trim());
        }

        private static byte[] Body(HttpListenerRequest request)
        {
            using var buffer = new MemoryStream();
            request.InputStream.CopyTo(buffer);
            return buffer.ToArray();
        }
    }
}
