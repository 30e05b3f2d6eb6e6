// Stand-in for Microsoft SQL Server (see TdsServer.cs): runs the given scripts, then listens.
using System;
using System.Linq;
using System.Threading;

namespace SqlServerStandIn
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: SqlServer <port> <script.sql> ...");
                return 2;
            }
            using (TdsServer server = new TdsServer(int.Parse(args[0]), args.Skip(1).ToArray()))
            {
                Console.WriteLine("SQL Server stand-in listening on 127.0.0.1:{0}", server.Port);
                Thread.Sleep(Timeout.Infinite);
            }
            return 0;
        }
    }
}
