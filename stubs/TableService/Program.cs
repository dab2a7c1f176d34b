// Starts the stand-in table service (see TableServiceHost.cs) on 127.0.0.1 at the port given, until it is ended.
using System;
using System.Threading;

namespace TableService
{
    internal static class Program
    {
        private static void Main(string[] args)
        {
            int port = int.Parse(args[0]);
            using (new TableServiceHost(port))
            {
                Console.WriteLine("Table service at http://127.0.0.1:" + port + "/<account>");
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
