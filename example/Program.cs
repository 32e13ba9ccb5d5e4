using System.IO;

namespace Marketplace.Example
{
    // Reads one command a line from standard input and prints what the game would show.
    public static class Program
    {
        public static void Main(string[] args)
        {
            string dir = args.Length > 0 ? args[0] : Path.Combine("BepInEx", "config");
            using (Host host = new Host(dir))
            {
                string line;
                while ((line = System.Console.ReadLine()) != null && line.Trim() != "quit")
                {
                    if (line.Trim().Length == 0) continue;
                    if (System.Console.IsInputRedirected) System.Console.WriteLine("> " + line);
                    System.Console.WriteLine(host.Run(line));
                }
            }
        }
    }
}
