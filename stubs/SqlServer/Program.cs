// Stands in for the ERP's SQL Server database in this project: a TDS listener over SQLite.
// It speaks the part of the TDS protocol that Mono's System.Data.SqlClient uses (PRELOGIN,
// LOGIN7, SQL batches, RPC sp_executesql) and runs each statement, translated from T-SQL, on a
// SQLite file per database in the data folder.
//
// Usage: mono A3ERPSqlServer.exe <port> <dataFolder>
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace A3ERPSqlServer
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            int port;
            if (args.Length < 2 || !int.TryParse(args[0], out port))
            {
                Console.Error.WriteLine("Usage: mono A3ERPSqlServer.exe <port> <dataFolder>");
                return 2;
            }

            string dataFolder = Path.GetFullPath(args[1]);
            Directory.CreateDirectory(dataFolder);
            var host = new SqliteHost(dataFolder, AppDomain.CurrentDomain.BaseDirectory);

            var v4 = new TcpListener(IPAddress.Loopback, port);
            v4.Start();
            port = ((IPEndPoint)v4.LocalEndpoint).Port;
            string where = "127.0.0.1:" + port;
            StartAccepting(v4, host);

            try
            {
                var v6 = new TcpListener(IPAddress.IPv6Loopback, port);
                v6.Start();
                where += " and [::1]:" + port;
                StartAccepting(v6, host);
            }
            catch (Exception)
            {
                // No IPv6 loopback here: IPv4 is enough.
            }

            Console.WriteLine("A3ERPSqlServer listening on " + where + ", data folder " + dataFolder);
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }

        private static void StartAccepting(TcpListener listener, SqliteHost host)
        {
            var thread = new Thread(() =>
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    client.NoDelay = true;
                    var session = new TdsSession(client, host);
                    var worker = new Thread(session.Run);
                    worker.IsBackground = true;
                    worker.Start();
                }
            });
            thread.IsBackground = true;
            thread.Start();
        }
    }
}
