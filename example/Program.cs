// The example: starts the app as Android would, then reads commands, one a line, and prints the screen after each.
using System;
using System.IO;
using System.Text;

namespace PriteTro.Example
{
    static class Program
    {
        static int Main(string[] args)
        {
            Console.OutputEncoding = Encoding.UTF8;
            var folder = args.Length > 0 ? args[0]
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".pritetro-example");
            using (var host = new Host(folder, e => Console.Error.WriteLine(e)))
            {
                Console.Write(host.Show());
                string line;
                while ((line = Console.ReadLine()) != null)
                {
                    line = line.Trim();
                    if (line.Length == 0 || line.StartsWith("#")) continue;
                    if (line == "quit") break;
                    Console.WriteLine("> " + line);
                    Console.Write(host.Run(line));
                }
            }
            return 0;
        }
    }
}
