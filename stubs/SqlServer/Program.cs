// Stand-in for SQL Server: a small TDS server that speaks enough of the protocol for
// System.Data.SqlClient and hands every request on to PostgreSQL. Settings (arguments, else
// environment): listen address and port, PostgreSQL host and port; all default to this machine.
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace SqlServer
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            string address = Setting(args, 0, "SQLSERVER_ADDRESS", "127.0.0.1");
            int port = Int32.Parse(Setting(args, 1, "SQLSERVER_PORT", "1433"));
            string pgHost = Setting(args, 2, "PGHOST", "127.0.0.1");
            int pgPort = Int32.Parse(Setting(args, 3, "PGPORT", "5432"));

            TcpListener listener = new TcpListener(IPAddress.Parse(address), port);
            listener.Start();
            Console.WriteLine("SQL Server stand-in on {0}:{1}, PostgreSQL at {2}:{3}", address, port, pgHost, pgPort);
            while (true)
            {
                TdsSession session = new TdsSession(listener.AcceptTcpClient(), pgHost, pgPort);
                new Thread(session.Run) { IsBackground = true }.Start();
            }
        }

        private static string Setting(string[] args, int index, string variable, string fallback)
        {
            return args.Length > index ? args[index] : Environment.GetEnvironmentVariable(variable) ?? fallback;
        }
    }
}
