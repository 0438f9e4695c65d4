/*
 * Stand-in for the licensing service (not the service's code): a small HTTP server on loopback that
 * answers every call the licence client makes (emailed code request and sign-in, activation, the
 * transfer handshake and the status check) with 403 Forbidden and a JSON refusal,
 * {"error": "...", "reason": "refused"}; any other path gets 404. It signs nothing, so no reply of it can make a licence
 * valid. Start it with `dotnet run --project stubs/LicenseService [port]` (default 8787) and point
 * the app at it with CALRONIA_LICENSE_SERVICE=http://127.0.0.1:PORT/.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace CalroNia.LicenseService
{
    /// <summary>
    /// Listens on 127.0.0.1 and serves each connection one request, then closes it. Requests keeps
    /// the method and path of every request served, in order of arrival.
    /// </summary>
    public sealed class RefusingLicenseService : IDisposable
    {
        /// <summary>
        /// The routes the licence client posts to, relative to the service address.
        /// </summary>
        static readonly HashSet<string> Routes = new HashSet<string>(StringComparer.Ordinal)
        {
            "/api/v1/account/request", "/api/v1/account/verify", "/api/v1/activate", "/api/v1/status",
            "/api/v1/transfer/start", "/api/v1/transfer/complete", "/api/v1/transfer/poll", "/api/v1/transfer/ack"
        };
        /// <summary>
        /// The client shows the error text of a refused activation as it is.
        /// </summary>
        const string Refusal = "Сервис лицензирования отклонил запрос.";
        const int MaximumHeader = 16384, MaximumBody = 65536;

        readonly TcpListener listener;
        readonly TextWriter log;
        readonly ConcurrentQueue<string> requests = new ConcurrentQueue<string>();
        readonly Task accepting;

        public int Port { get; }
        public IReadOnlyCollection<string> Requests => requests.ToArray();

        /// <summary>
        /// Starts listening at once; port 0 takes a free port, which Port then tells.
        /// </summary>
        public RefusingLicenseService(int port, TextWriter log = null)
        {
            this.log = log;
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            accepting = Task.Run(Accept);
        }

        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0], CultureInfo.InvariantCulture) : 8787;
            using (var stop = new ManualResetEventSlim())
            using (var service = new RefusingLicenseService(port, Console.Out))
            {
                Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Set(); };
                Console.WriteLine("Licensing service stand-in at http://127.0.0.1:" + service.Port +
                    "/ refuses every request; Ctrl+C stops it.");
                stop.Wait();
            }
        }

        async Task Accept()
        {
            while (true)
            {
                TcpClient client;
                try { client = await listener.AcceptTcpClientAsync(); }
                catch (Exception failure) when (failure is SocketException || failure is ObjectDisposedException) { return; }
                _ = Task.Run(() => Serve(client));
            }
        }

        async Task Serve(TcpClient client)
        {
            using (client)
            using (var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10)))
            {
                try
                {
                    var stream = client.GetStream();
                    var (method, path, body) = await Read(stream, timeout.Token);
                    requests.Enqueue(method + " " + path);
                    bool known = Routes.Contains(path);
                    int status = known ? 403 : 404;
                    log?.WriteLine(method + " " + path + " (" + body.Length + " bytes) -> " + status);
                    await Write(stream, status, known ? "{\"error\": \"" + Refusal + "\", \"reason\": \"refused\"}"
                        : "{\"error\": \"Нет такого адреса.\", \"reason\": \"not-found\"}", timeout.Token);
                }
                catch (Exception failure) when (failure is IOException || failure is InvalidDataException ||
                    failure is OperationCanceledException || failure is SocketException) { }
            }
        }

        /// <summary>
        /// Reads the request line, the headers and a body of Content-Length bytes.
        /// </summary>
        static async Task<(string Method, string Path, byte[] Body)> Read(NetworkStream stream, CancellationToken token)
        {
            var header = new MemoryStream();
            var one = new byte[1];
            while (!EndsWithBlankLine(header))
            {
                if (header.Length >= MaximumHeader || await stream.ReadAsync(one, 0, 1, token) == 0)
                    throw new InvalidDataException("incomplete request");
                header.WriteByte(one[0]);
            }
            string[] lines = Encoding.ASCII.GetString(header.ToArray()).Split("\r\n");
            string[] start = lines[0].Split(' ');
            if (start.Length != 3) throw new InvalidDataException("bad request line");
            int length = 0;
            foreach (string line in lines)
            {
                int colon = line.IndexOf(':');
                if (colon > 0 && line.Substring(0, colon).Trim().Equals("Content-Length", StringComparison.OrdinalIgnoreCase) &&
                    (!int.TryParse(line.Substring(colon + 1).Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out length) || length > MaximumBody))
                    throw new InvalidDataException("bad length");
            }
            var body = new byte[length];
            for (int read = 0; read < length;)
            {
                int count = await stream.ReadAsync(body, read, length - read, token);
                if (count == 0) throw new InvalidDataException("incomplete body");
                read += count;
            }
            string target = start[1];
            int query = target.IndexOf('?');
            return (start[0], query >= 0 ? target.Substring(0, query) : target, body);
        }

        static bool EndsWithBlankLine(MemoryStream header)
        {
            if (header.Length < 4) return false;
            byte[] bytes = header.GetBuffer();
            long end = header.Length;
            return bytes[end - 4] == '\r' && bytes[end - 3] == '\n' && bytes[end - 2] == '\r' && bytes[end - 1] == '\n';
        }

        static async Task Write(NetworkStream stream, int status, string json, CancellationToken token)
        {
            byte[] body = Encoding.UTF8.GetBytes(json);
            byte[] head = Encoding.ASCII.GetBytes("HTTP/1.1 " + status + (status == 403 ? " Forbidden" : " Not Found") + "\r\n" +
                "Content-Type: application/json; charset=utf-8\r\nContent-Length: " + body.Length +
                "\r\nConnection: close\r\n\r\n");
            await stream.WriteAsync(head, 0, head.Length, token);
            await stream.WriteAsync(body, 0, body.Length, token);
        }

        public void Dispose()
        {
            listener.Stop();
            try { accepting.Wait(TimeSpan.FromSeconds(5)); } catch (AggregateException) { }
        }
    }
}
