// Stand-in (see Microsoft.VisualBasic.csproj): the three ComputerInfo members that JaldeLia's host telemetry reads,
// taken from the Linux kernel's /proc/meminfo and from /etc/os-release.
using System;
using System.IO;

namespace Microsoft.VisualBasic.Devices
{
    public class ComputerInfo
    {
        public ulong TotalPhysicalMemory
        {
            get { return MemInfoBytes("MemTotal:"); }
        }

        public ulong AvailablePhysicalMemory
        {
            get { return MemInfoBytes("MemAvailable:"); }
        }

        public string OSFullName
        {
            get
            {
                foreach (string line in File.ReadAllLines("/etc/os-release"))
                {
                    if (line.StartsWith("PRETTY_NAME=", StringComparison.Ordinal)) return line.Substring(12).Trim('"');
                }
                return Environment.OSVersion.VersionString;
            }
        }

        private static ulong MemInfoBytes(string key)
        {
            foreach (string line in File.ReadAllLines("/proc/meminfo"))
            {
                if (!line.StartsWith(key, StringComparison.Ordinal)) continue;
                string[] parts = line.Substring(key.Length).Trim().Split(' ');
                return ulong.Parse(parts[0]) * 1024UL;
            }
            throw new InvalidOperationException(key + " fehlt in /proc/meminfo.");
        }
    }
}
