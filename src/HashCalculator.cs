using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace BlockStarPlanet_Launcher
{
    public static class HashCalculator
    {
        // MD5 of a file as 32 lowercase hex digits; "" (equal to no hash) when it can't be read
        public static string CalculateMD5(string path, StringBuilder log)
        {
            try
            {
                using (var md5 = MD5.Create())
                using (var stream = File.OpenRead(path))
                {
                    return BitConverter.ToString(md5.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
                }
            }
            catch(Exception ex)
            {
                log.AppendLine("Could not hash " + path + ": " + ex.Message);
                return "";
            }
        }
    }
}
