using System.IO;
using System.Windows.Forms;

namespace BlockStarPlanet_Launcher
{
    public static class ExceptionLogger
    {
        // Writes the run's log beside the launcher, in place of the last run's
        public static void Log(string text)
        {
            File.WriteAllText(Path.Combine(Application.StartupPath, "Launcher.log"), text);
        }
    }
}
