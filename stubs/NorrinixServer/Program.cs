// Stand-in for the Norrinix access control server: the console program around StandInServer.
using System;
using System.IO;
using System.Threading;

namespace NorrinixServer
{
    static class Program
    {
        /// <summary>
        /// Takes the port as its one argument (3308 when none) and typed lines on standard input;
        /// once input ends it goes on serving until stopped.
        /// </summary>
        static void Main(string[] args)
        {
            var server = new StandInServer(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "norrinix-data.txt"));
            server.Start(args.Length > 0 ? int.Parse(args[0]) : 3308);
            Console.WriteLine("Norrinix server stand-in listening on 127.0.0.1:" + server.Port);
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                try
                {
                    Console.WriteLine(server.Handle(line));
                }
                catch (FormatException)
                {
                    Console.WriteLine("numbers expected: " + line);
                }
            }
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
