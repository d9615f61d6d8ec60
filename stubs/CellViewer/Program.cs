// Stand-in for the outside 3D cell viewer (CellViewer\CellViewer.exe), which can't be had here.
// It renders nothing: it prints the options that AppManager.LaunchViewer passes and the lines of
// the cell file it was handed, then waits for Enter.
using System;
using System.Collections.Generic;
using System.IO;

namespace CellViewer
{
    internal class Program
    {
        static int Main(string[] args)
        {
            Dictionary<String, String> options = new Dictionary<String, String>();
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                options[args[i]] = args[i + 1];
            }
            String bgcolour, filefullpath, pathout, texturepath;
            options.TryGetValue("-bgcolour", out bgcolour);
            options.TryGetValue("-filefullpath", out filefullpath);
            options.TryGetValue("-pathout", out pathout);
            options.TryGetValue("-texturepath", out texturepath);
            Console.WriteLine("Background colour: " + bgcolour);
            Console.WriteLine("Output folder: " + pathout);
            Console.WriteLine("Texture: " + texturepath);

            int exitcode = 0;
            if (File.Exists(filefullpath))
            {
                Console.WriteLine("Cell file: " + filefullpath);
                foreach (String line in File.ReadAllLines(filefullpath))
                {
                    Console.WriteLine(line);
                }
            }
            else
            {
                Console.WriteLine("Cell file not found: " + filefullpath);
                exitcode = 1;
            }
            Console.WriteLine("Press Enter to close.");
            Console.ReadLine();
            return exitcode;
        }
    }
}
