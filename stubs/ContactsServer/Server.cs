// Stand-in for Google's ClientLogin and Contacts Data API (v3) servers, which cannot be had here.
// It is reached as the HTTP proxy: it answers CONNECT www.google.com:443, speaks TLS with its own
// certificate for www.google.com and serves one request per connection from memory.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Xml.Linq;

namespace ContactsServer
{
    public sealed class Server
    {
        static readonly XNamespace Atom = "http://www.w3.org/2005/Atom";
        static readonly XNamespace Gd = "http://schemas.google.com/g/2005";
        static readonly XNamespace GContact = "http://schemas.google.com/contact/2008";
        static readonly string[] SystemGroups = { "Contacts", "Friends", "Family", "Coworkers" };

        readonly string user;
        readonly string password;
        readonly X509Certificate2 certificate;
        readonly List<string> tokens = new List<string>();
        readonly List<XElement> groups = new List<XElement>();
        readonly List<XElement> contacts = new List<XElement>();
        TcpListener listener;

        public Server(string user, string password, IEnumerable<string> groupNames)
        {
            this.user = user;
            this.password = password;
            using (Stream pfx = typeof(Server).Assembly.GetManifestResourceStream("www.google.com.pfx"))
            {
                MemoryStream bytes = new MemoryStream();
                pfx.CopyTo(bytes);
                this.certificate = new X509Certificate2(bytes.ToArray(), string.Empty);
            }
            foreach (string systemGroup in SystemGroups)
            {
                this.AddGroup(systemGroup, new XElement(GContact + "systemGroup", new XAttribute("id", systemGroup)));
            }
            foreach (string name in groupNames)
            {
                this.AddGroup(name, null);
            }
        }

        public int Port { get; private set; }

        /// <summary>The groups' atom ids and titles.</summary>
        public IEnumerable<KeyValuePair<string, string>> Groups
        {
            get
            {
                foreach (XElement group in this.groups)
                {
                    yield return new KeyValuePair<string, string>((string)group.Element(Atom + "id"), (string)group.Element(Atom + "title"));
                }
            }
        }

        /// <summary>The contact entries stored so far, as they were posted, with their id.</summary>
        public List<XElement> Contacts
        {
            get { lock (this.contacts) { return new List<XElement>(this.contacts); } }
        }

        string UserPath
        {
            get { return Uri.EscapeDataString(this.user); }
        }

        /// <summary>Listens on 127.0.0.1; port 0 takes a free one.</summary>
        public void Start(int port)
        {
            this.listener = new TcpListener(IPAddress.Loopback, port);
            this.listener.Start();
            this.Port = ((IPEndPoint)this.listener.LocalEndpoint).Port;
            Thread accept = new Thread(this.Accept) { IsBackground = true };
            accept.Start();
        }

        public void Stop()
        {
            this.listener.Stop();
        }

        void AddGroup(string title, XElement systemGroup)
        {
            string id = "http://www.google.com/m8/feeds/groups/" + this.UserPath + "/base/" + (this.groups.Count + 1);
            this.groups.Add(new XElement(Atom + "entry",
                new XElement(Atom + "id", id),
                new XElement(Atom + "updated", Now()),
                new XElement(Atom + "category", new XAttribute("scheme", Gd.NamespaceName + "#kind"), new XAttribute("term", GContact.NamespaceName + "#group")),
                new XElement(Atom + "title", title),
                systemGroup));
        }

        void Accept()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = this.listener.AcceptTcpClient();
                }
                catch (SocketException)
                {
                    return;
                }
                catch (ObjectDisposedException)
                {
                    return;
                }
                ThreadPool.QueueUserWorkItem(delegate { this.Serve(client); });
            }
        }

        void Serve(TcpClient client)
        {
            try
            {
                using (client)
                using (NetworkStream network = client.GetStream())
                {
                    string[] connect = ReadHead(network);
                    if (connect.Length == 0 || !connect[0].StartsWith("CONNECT www.google.com:443 "))
                    {
                        Write(network, 405, "text/plain", "only CONNECT www.google.com:443");
                        return;
                    }
                    byte[] established = Encoding.ASCII.GetBytes("HTTP/1.1 200 Connection established\r\n\r\n");
                    network.Write(established, 0, established.Length);
                    using (SslStream tls = new SslStream(network, false))
                    {
                        tls.AuthenticateAsServer(this.certificate, false, SslProtocols.Tls12, false);
                        this.Answer(tls);
                    }
                }
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("connection failed: " + e.Message);
            }
        }

        /// <summary>Reads one request (request line, headers, Content-Length body) and answers it.</summary>
        void Answer(Stream stream)
        {
            string[] head = ReadHead(stream);
            string[] requestLine = head[0].Split(' ');
            string method = requestLine[0];
            // The query string is thrown away, so parameters that Google's Contacts API honours,
            // such as max-results and start-index, have no effect here and a feed always holds
            // every entry.
            string path = requestLine[1].Split('?')[0];
            Dictionary<string, string> headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 1; i < head.Length; i++)
            {
                int colon = head[i].IndexOf(':');
                headers[head[i].Substring(0, colon).Trim()] = head[i].Substring(colon + 1).Trim();
            }
            string value;
            if (headers.TryGetValue("Expect", out value) && value.Equals("100-continue", StringComparison.OrdinalIgnoreCase))
            {
                byte[] proceed = Encoding.ASCII.GetBytes("HTTP/1.1 100 Continue\r\n\r\n");
                stream.Write(proceed, 0, proceed.Length);
            }
            byte[] body = new byte[headers.TryGetValue("Content-Length", out value) ? int.Parse(value) : 0];
            for (int read = 0; read < body.Length;)
            {
                int n = stream.Read(body, read, body.Length - read);
                if (n == 0)
                {
                    throw new IOException("request body cut short");
                }
                read += n;
            }

            string contactsPath = "/m8/feeds/contacts/" + this.UserPath + "/full";
            if (method == "POST" && path == "/accounts/ClientLogin")
            {
                this.ClientLogin(stream, Encoding.UTF8.GetString(body));
            }
            else if (!(path == "/m8/feeds/contacts/default/full" || path == contactsPath || path == "/m8/feeds/groups/default/full"))
            {
                Write(stream, 404, "text/plain", "Not found");
            }
            else if (!this.Authorized(headers))
            {
                Write(stream, 401, "text/plain", "Token invalid");
            }
            else if (method == "GET" && path == "/m8/feeds/contacts/default/full")
            {
                Write(stream, 200, "application/atom+xml; charset=UTF-8", this.Feed("contacts", "Contacts", this.Contacts).ToString());
            }
            else if (method == "POST" && path.StartsWith("/m8/feeds/contacts/"))
            {
                Write(stream, 201, "application/atom+xml; charset=UTF-8", this.Store(body).ToString());
            }
            else if (method == "GET" && path == "/m8/feeds/groups/default/full")
            {
                Write(stream, 200, "application/atom+xml; charset=UTF-8", this.Feed("groups", "Groups", this.groups).ToString());
            }
            else
            {
                // A GET of the contacts feed under the user's own escaped address, a POST to the
                // groups feed, and any PUT or DELETE all end here with 404. Google's Contacts API
                // serves the first and creates a group for the second.
                Write(stream, 404, "text/plain", "Not found");
            }
        }

        void ClientLogin(Stream stream, string form)
        {
            Dictionary<string, string> fields = new Dictionary<string, string>();
            foreach (string pair in form.Split('&'))
            {
                string[] parts = pair.Split(new[] { '=' }, 2);
                fields[Decode(parts[0])] = parts.Length > 1 ? Decode(parts[1]) : string.Empty;
            }
            string email;
            string passwd;
            // Only Email and Passwd are checked. The accountType and service fields that Google's
            // ClientLogin reads are ignored, and every failure gives BadAuthentication, never
            // CaptchaRequired or the other error codes.
            if (!fields.TryGetValue("Email", out email) || !fields.TryGetValue("Passwd", out passwd)
                || email != this.user || passwd != this.password)
            {
                Write(stream, 403, "text/plain", "Error=BadAuthentication\n");
                return;
            }
            string token = Guid.NewGuid().ToString("N");
            lock (this.tokens)
            {
                this.tokens.Add(token);
            }
            Write(stream, 200, "text/plain", "SID=" + Guid.NewGuid().ToString("N") + "\nLSID=" + Guid.NewGuid().ToString("N") + "\nAuth=" + token + "\n");
        }

        bool Authorized(Dictionary<string, string> headers)
        {
            const string Prefix = "GoogleLogin auth=";
            string value;
            if (!headers.TryGetValue("Authorization", out value) || !value.StartsWith(Prefix))
            {
                return false;
            }
            lock (this.tokens)
            {
                return this.tokens.Contains(value.Substring(Prefix.Length));
            }
        }

        /// <summary>Keeps the posted entry as it came, with a new id and update time.</summary>
        XElement Store(byte[] posted)
        {
            XElement entry = XElement.Load(new MemoryStream(posted));
            entry.Elements(Atom + "id").Remove();
            entry.Elements(Atom + "updated").Remove();
            lock (this.contacts)
            {
                entry.AddFirst(
                    new XElement(Atom + "id", "http://www.google.com/m8/feeds/contacts/" + this.UserPath + "/base/" + (this.contacts.Count + 1)),
                    new XElement(Atom + "updated", Now()));
                this.contacts.Add(entry);
            }
            return entry;
        }

        XElement Feed(string kind, string title, IEnumerable<XElement> entries)
        {
            string feed = "https://www.google.com/m8/feeds/" + kind + "/" + this.UserPath + "/full";
            return new XElement(Atom + "feed",
                new XAttribute(XNamespace.Xmlns + "gd", Gd.NamespaceName),
                new XAttribute(XNamespace.Xmlns + "gContact", GContact.NamespaceName),
                new XElement(Atom + "id", feed),
                new XElement(Atom + "updated", Now()),
                new XElement(Atom + "title", title),
                new XElement(Atom + "link", new XAttribute("rel", Gd.NamespaceName + "#feed"), new XAttribute("type", "application/atom+xml"),
                    new XAttribute("href", "https://www.google.com/m8/feeds/" + kind + "/default/full")),
                new XElement(Atom + "link", new XAttribute("rel", Gd.NamespaceName + "#post"), new XAttribute("type", "application/atom+xml"),
                    new XAttribute("href", feed)),
                entries);
        }

        static string Now()
        {
            return DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'");
        }

        static string Decode(string value)
        {
            return Uri.UnescapeDataString(value.Replace('+', ' '));
        }

        /// <summary>Reads the lines up to the first empty one.</summary>
        static string[] ReadHead(Stream stream)
        {
            List<byte> bytes = new List<byte>();
            while (bytes.Count < 4 || bytes[bytes.Count - 4] != '\r' || bytes[bytes.Count - 3] != '\n'
                || bytes[bytes.Count - 2] != '\r' || bytes[bytes.Count - 1] != '\n')
            {
                int b = stream.ReadByte();
                if (b < 0)
                {
                    break;
                }
                bytes.Add((byte)b);
            }
            string head = Encoding.ASCII.GetString(bytes.ToArray());
            return head.Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
        }

        static void Write(Stream stream, int status, string contentType, string body)
        {
            byte[] content = Encoding.UTF8.GetBytes(body);
            string reason = status == 200 ? "OK" : status == 201 ? "Created" : status == 401 ? "Unauthorized"
                : status == 403 ? "Forbidden" : status == 404 ? "Not Found" : "Method Not Allowed";
            byte[] head = Encoding.ASCII.GetBytes("HTTP/1.1 " + status + " " + reason + "\r\nContent-Type: " + contentType
                + "\r\nContent-Length: " + content.Length + "\r\nConnection: close\r\n\r\n");
            stream.Write(head, 0, head.Length);
            stream.Write(content, 0, content.Length);
            stream.Flush();
        }
    }
}
