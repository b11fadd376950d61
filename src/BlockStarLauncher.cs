using System;
using System.Linq;
using System.Windows.Forms;

namespace BlockStarPlanet_Launcher
{
    static class BlockStarLauncher
    {
        // Set by the "debug" argument; handed on to the Updater
        public static bool Debug;

        [STAThread]
        static void Main(string[] args)
        {
            Debug = args.Contains("debug");
            Application.Run(new SplashScreen(args));
        }
    }
}
