// The start of the stand-in phone: launches the app (or activates it with --activate), then reads
// the user's touches from standard input, one command a line; the end of the input is quit.
using System;
using System.Linq;

namespace StandIn
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var host = new Host();
            host.Start(args.Contains("--activate"));
            string line;
            do
            {
                line = Console.ReadLine();
                if (line != null)
                    Screen.Print("> " + line);
            }
            while (line != null && host.Execute(line));
        }
    }
}
