// Stand-in for Google's ClientLogin and Contacts Data API servers: starts Server from the command line.
using System;
using System.Collections.Generic;
using System.Threading;

namespace ContactsServer
{
    public static class Program
    {
        /// <summary>
        /// ContactsServer --port PORT --user USER --password PASSWORD [--group NAME]...
        /// </summary>
        public static int Main(string[] args)
        {
            int port = 0;
            string user = null;
            string password = null;
            List<string> groups = new List<string>();
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                switch (args[i])
                {
                    case "--port": port = int.Parse(args[i + 1]); break;
                    case "--user": user = args[i + 1]; break;
                    case "--password": password = args[i + 1]; break;
                    case "--group": groups.Add(args[i + 1]); break;
                    default: user = null; i = args.Length; break;
                }
            }
            if (user == null || password == null)
            {
                Console.Error.WriteLine("usage: ContactsServer --port PORT --user USER --password PASSWORD [--group NAME]...");
                return 2;
            }

            Server server = new Server(user, password, groups);
            server.Start(port);
            Console.WriteLine("listening on 127.0.0.1:" + server.Port);
            foreach (KeyValuePair<string, string> group in server.Groups)
            {
                Console.WriteLine("group " + group.Value + ": " + group.Key);
            }
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
