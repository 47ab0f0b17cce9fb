// Stand-in for the connectivity test site (http://www.msftconnecttest.com/connecttest.txt) as a
// caller reaches it through a proxy. Nothing here may leave this machine, so the host points
// WebRequest.DefaultWebProxy at this listener on a 127.0.0.1 port, which answers requests as the
// site would: its URL with the page, any other URL with 404. (Mono's HttpListener matches a
// proxied request's absolute URL only under a wildcard prefix, which listens on every address, so
// this is a plain TCP listener.)
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Stubs
{
    public class ConnectTestSite
    {
        public const string SiteText = "Microsoft Connect Test";
        public const string SiteUrl = "http://www.msftconnecttest.com/connecttest.txt";

        private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);

        public ConnectTestSite()
        {
            _listener.Start();
            Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public int Port { get; }

        /// <summary>
        /// The page served: the site's own text, or another page, as a captive portal answers.
        /// </summary>
        public string Page { get; set; } = SiteText;

        /// <summary>
        /// When set, a request without proxy credentials gets 407.
        /// </summary>
        public bool AskForCredentials { get; set; }

        /// <summary>
        /// "user:password" of the last Basic proxy credentials that came.
        /// </summary>
        public string LastCredentials { get; private set; }

        /// <summary>
        /// The address that each request came from, in order.
        /// </summary>
        public readonly ConcurrentQueue<IPAddress> Clients = new ConcurrentQueue<IPAddress>();

        public WebProxy Proxy
        {
            get { return new WebProxy(IPAddress.Loopback.ToString(), Port); }
        }

        private void Serve()
        {
            while (true)
            {
                TcpClient client = _listener.AcceptTcpClient();
                ThreadPool.QueueUserWorkItem(_ => Answer(client));
            }
        }

        private void Answer(TcpClient client)
        {
            using (client)
            using (NetworkStream stream = client.GetStream())
            {
                Clients.Enqueue(((IPEndPoint)client.Client.RemoteEndPoint).Address);
                StreamReader reader = new StreamReader(stream, Encoding.ASCII);
                const string basic = "Proxy-Authorization: Basic ";
                string credentials = null;
                // The request line of a proxied request names the absolute URL.
                string[] request = (reader.ReadLine() ?? string.Empty).Split(' ');
                bool found = request.Length > 1 && request[1] == SiteUrl;
                for (string line = reader.ReadLine(); !string.IsNullOrEmpty(line); line = reader.ReadLine())
                {
                    if (line.StartsWith(basic, StringComparison.OrdinalIgnoreCase))
                    {
                        credentials = Encoding.UTF8.GetString(Convert.FromBase64String(line.Substring(basic.Length).Trim()));
                        LastCredentials = credentials;
                    }
                }
                bool refuse = AskForCredentials && credentials == null;
                byte[] body = Encoding.UTF8.GetBytes(refuse || !found ? string.Empty : Page);
                string head = (refuse ? "HTTP/1.1 407 Proxy Authentication Required\r\nProxy-Authenticate: Basic realm=\"proxy\"\r\n" : found ? "HTTP/1.1 200 OK\r\n" : "HTTP/1.1 404 Not Found\r\n")
                    + $"Content-Type: text/plain\r\nContent-Length: {body.Length}\r\nConnection: close\r\nProxy-Connection: close\r\n\r\n";
                byte[] headBytes = Encoding.ASCII.GetBytes(head);
                stream.Write(headBytes, 0, headBytes.Length);
                stream.Write(body, 0, body.Length);
            }
        }
    }
}
