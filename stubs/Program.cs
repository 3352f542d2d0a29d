// Starts both stand-ins until it is stopped:
// Stubs.exe <SQL port> <SQLite file> <DND port> <DND e-mail> <DND API key> <DND register> [SQL files to run first]
using System;
using System.Linq;
using System.Threading;

namespace ValroVia.Stubs
{
    static class Program
    {
        static void Main(string[] args)
        {
            TdsServer sqlServer = new TdsServer(args[1]);
            foreach (string file in args.Skip(6)) sqlServer.RunFile(file);
            sqlServer.Start(int.Parse(args[0]));
            DndApi.Start(int.Parse(args[2]), args[3], args[4], args[5]);
            Console.WriteLine("SQL Server stand-in on 127.0.0.1:" + args[0] + ", DND API stand-in on 127.0.0.1:" + args[2]);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
