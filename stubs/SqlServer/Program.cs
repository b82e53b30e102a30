// Stand-in for SQL Server for this project's tests and start script, not part of the product.
// Usage: SqlServer PORT NPGSQL-CONNECTION-STRING. Listens on 127.0.0.1:PORT, one task per connection.
using System.Net;
using System.Net.Sockets;
using Npgsql;

namespace SqlServerStandIn
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("usage: SqlServer PORT NPGSQL-CONNECTION-STRING");
                return 2;
            }
            var builder = new NpgsqlConnectionStringBuilder(args[1]);
            // GETDATE() becomes LOCALTIMESTAMP: let it be this machine's local time, as for SQL Server.
            if (builder.Timezone == null && TimeZoneInfo.Local.Id != "Local")
                builder.Timezone = TimeZoneInfo.Local.Id;
            using NpgsqlDataSource dataSource = NpgsqlDataSource.Create(builder.ConnectionString);
            var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
            listener.Start();
            Console.Error.WriteLine($"SQL Server stand-in listening on 127.0.0.1:{args[0]}");
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                Task.Factory.StartNew(() => new TdsSession(client, dataSource).Run(), TaskCreationOptions.LongRunning);
            }
        }
    }
}
