// Starts the game's world with GroupBoard loaded, then takes one player action a line.
using System;

namespace GroupBoard.Example
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            using (var world = new World(args.Length > 0 ? args[0] : "game", Console.WriteLine))
            {
                string line;
                while ((line = Console.ReadLine()) != null)
                {
                    if (line.Trim().Length == 0) continue;
                    Console.WriteLine("> " + line.Trim());
                    world.Do(line);
                }
            }
        }
    }
}
