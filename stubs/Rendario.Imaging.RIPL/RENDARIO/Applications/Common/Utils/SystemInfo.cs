// Stands in for the maker's system information helper (RENDARIO.Applications.Common.Utils.SystemInfo).
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace RENDARIO.Applications.Common.Utils
{
    /// <summary>Memory figures of this machine in GB (2^30 bytes); NaN where they cannot be read.</summary>
    public static class SystemInfo
    {
        private const double BytesPerGB = 1024.0 * 1024.0 * 1024.0;

        public static double GetPhysicalMemoryGB()
        {
            MemoryStatus status;
            if (TryGetWindowsStatus(out status))
                return status.TotalPhys / BytesPerGB;
            return ReadMemInfoKB("MemTotal:") * 1024 / BytesPerGB;
        }

        /// <summary>The largest size the page file (swap) may reach.</summary>
        public static double GetPagingFileSizeMaxGB()
        {
            MemoryStatus status;
            if (TryGetWindowsStatus(out status))
                return (status.TotalPageFile - status.TotalPhys) / BytesPerGB;
            return ReadMemInfoKB("SwapTotal:") * 1024 / BytesPerGB;
        }

        private static double ReadMemInfoKB(string key)
        {
            try
            {
                foreach (var line in File.ReadAllLines("/proc/meminfo"))
                {
                    if (line.StartsWith(key, StringComparison.Ordinal))
                        return double.Parse(line.Substring(key.Length).Trim().Split(' ')[0], System.Globalization.CultureInfo.InvariantCulture);
                }
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
            return double.NaN;
        }

        private static bool TryGetWindowsStatus(out MemoryStatus status)
        {
            status = new MemoryStatus { Length = (uint)Marshal.SizeOf(typeof(MemoryStatus)) };
            return Environment.OSVersion.Platform == PlatformID.Win32NT && GlobalMemoryStatusEx(ref status);
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct MemoryStatus
        {
            public uint Length;
            public uint MemoryLoad;
            public ulong TotalPhys;
            public ulong AvailPhys;
            public ulong TotalPageFile;
            public ulong AvailPageFile;
            public ulong TotalVirtual;
            public ulong AvailVirtual;
            public ulong AvailExtendedVirtual;
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool GlobalMemoryStatusEx(ref MemoryStatus status);
    }
}
