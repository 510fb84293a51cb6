// Stand-in for SQL Server: starts TdsServer on 127.0.0.1 for the migration program to connect to.
namespace SqlServerStandIn
{
    public static class Program
    {
        /// <summary>Usage: &lt;port&gt; &lt;database file&gt; [script.sql ...]; serves until stopped.</summary>
        public static void Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: <port> <database file> [script.sql ...]");
                Environment.Exit(2);
            }
            using var server = new TdsServer(int.Parse(args[0]), args[1], args.Skip(2).Select(File.ReadAllText).ToArray());
            Console.WriteLine($"SQL Server stand-in listening on 127.0.0.1:{server.Port}, database {args[1]}");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
