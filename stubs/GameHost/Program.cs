// Stand-in for the game's executable: opens (or creates) a world with the mod loaded and reads the
// player's commands from standard input, one a line, until `quit` or the end of input.
namespace GameHost
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string save = "save", world = "world";
            for (int i = 0; i + 1 < args.Length; i++)
            {
                if (args[i] == "--save") save = args[++i];
                else if (args[i] == "--world") world = args[++i];
            }
            System.Console.OutputEncoding = System.Text.Encoding.UTF8;
            using (Host host = Host.Start(save, world))
            {
                string line;
                while (!host.Quitted && (line = System.Console.In.ReadLine()) != null) host.Run(line);
                host.Quit();
            }
            return 0;
        }
    }
}
