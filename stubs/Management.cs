// STAND-IN for Windows' WMI (System.Management), compiled into watchdog.exe off
// Windows only, where Mono's copy throws NotImplementedException. It answers the
// one Win32_Process query that Watchdog.Procs() makes, from Linux's /proc, with
// only the members that the watchdog calls.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace System.Management
{
    class ManagementObject : IDisposable
    {
        readonly Dictionary<string, object> values;
        public ManagementObject(Dictionary<string, object> v) { values = v; }
        public object this[string name] { get { return values[name]; } }
        public void Dispose() { }
    }

    class ManagementObjectSearcher : IDisposable
    {
        const double Tick = 100;   // the kernel's clock ticks a second (USER_HZ)

        readonly string query;
        public ManagementObjectSearcher(string query) { this.query = query; }
        public void Dispose() { }

        // One object per live process; a process that ends while it is read is left out.
        public IEnumerable<ManagementObject> Get()
        {
            if (!query.EndsWith("FROM Win32_Process", StringComparison.OrdinalIgnoreCase))
                throw new NotSupportedException("The WMI stand-in answers only Win32_Process: " + query);
            DateTime boot = Boot();
            List<ManagementObject> all = new List<ManagementObject>();
            foreach (string dir in Directory.GetDirectories("/proc"))
            {
                uint pid;
                if (!uint.TryParse(Path.GetFileName(dir), out pid)) continue;
                try { all.Add(Read(dir, pid, boot)); }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
            return all;
        }

        static DateTime Boot()
        {
            string line = File.ReadAllLines("/proc/stat").First(l => l.StartsWith("btime "));
            return new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(long.Parse(line.Substring(6)));
        }

        static ManagementObject Read(string dir, uint pid, DateTime boot)
        {
            // The fields after the name in parentheses, which may itself hold spaces.
            string stat = File.ReadAllText(dir + "/stat");
            string[] f = stat.Substring(stat.LastIndexOf(')') + 2).Split(' ');
            string[] argv = File.ReadAllText(dir + "/cmdline").Split(new[] { '\0' }, StringSplitOptions.RemoveEmptyEntries);
            Dictionary<string, ulong> io = File.ReadAllLines(dir + "/io").Select(l => l.Split(':'))
                .ToDictionary(p => p[0], p => ulong.Parse(p[1].Trim()));
            // A Mono program is named by the .exe it runs, as Windows names it.
            string exe = argv.Length > 0 && Path.GetFileName(argv[0]).StartsWith("mono")
                ? argv.Skip(1).FirstOrDefault(a => a.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) : null;
            DateTime start = boot.AddSeconds(ulong.Parse(f[19]) / Tick);
            return new ManagementObject(new Dictionary<string, object>
            {
                { "ProcessId", pid },
                { "ParentProcessId", uint.Parse(f[1]) },
                { "Name", exe != null ? Path.GetFileName(exe) : File.ReadAllText(dir + "/comm").TrimEnd('\n') },
                { "CommandLine", string.Join(" ", argv) },
                { "CreationDate", ManagementDateTimeConverter.ToDmtfDateTime(start) },
                { "UserModeTime", (ulong)(ulong.Parse(f[11]) * 1e7 / Tick) },
                { "KernelModeTime", (ulong)(ulong.Parse(f[12]) * 1e7 / Tick) },
                { "ReadTransferCount", io["rchar"] },
                { "WriteTransferCount", io["wchar"] },
                { "OtherTransferCount", 0UL },   // Linux keeps no count of other I/O
            });
        }
    }

    static class ManagementDateTimeConverter
    {
        // DMTF: yyyymmddHHMMSS.mmmmmm, then the offset from UTC in minutes with its sign.
        public static string ToDmtfDateTime(DateTime t)
        {
            DateTime local = t.ToLocalTime();
            int offset = (int)TimeZoneInfo.Local.GetUtcOffset(local).TotalMinutes;
            return local.ToString("yyyyMMddHHmmss.ffffff", CultureInfo.InvariantCulture) + (offset < 0 ? "-" : "+") + Math.Abs(offset).ToString("000");
        }

        public static DateTime ToDateTime(string dmtf)
        {
            DateTime local = DateTime.ParseExact(dmtf.Substring(0, 21), "yyyyMMddHHmmss.ffffff", CultureInfo.InvariantCulture);
            int offset = int.Parse(dmtf.Substring(21), CultureInfo.InvariantCulture);
            return DateTime.SpecifyKind(local.AddMinutes(-offset), DateTimeKind.Utc).ToLocalTime();
        }
    }
}
