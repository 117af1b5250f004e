using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace OutlookProtection.DatabaseManagement
{
    /// <summary>
    /// The Database blocklists: one entry a line in ip.txt, domain.txt, server.txt and folder.txt in the temp
    /// folder, read each time they are asked for; a missing file is an empty list.
    /// </summary>
    public static class Entry
    {
        public static List<string> IPs => Read("ip.txt");
        public static List<string> Domains => Read("domain.txt");
        public static List<string> Servers => Read("server.txt");
        public static List<string> Folders => Read("folder.txt");

        private static List<string> Read(string fileName)
        {
            string path = Path.Combine(Path.GetTempPath(), fileName);
            if (!File.Exists(path)) return new List<string>();
            return File.ReadAllLines(path).Select(line => line.Trim()).Where(line => line.Length > 0).ToList();
        }
    }
}
