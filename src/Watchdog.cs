/*
 * Watches the jobs of a local job runner and steps in when one goes silent. Main loads the saved
 * config and kick ledger, then loops every TickSec seconds under the Gate lock. Each pass, Look
 * reads job state from the runner's HTTP API, takes a WMI snapshot of every process and reads file
 * timestamps, and Judge gives each running job a state; when Auto is on, Act then kicks the jobs
 * marked stuck. Act either ends a hung command tree or stops the job and sends it a follow-up. A
 * background HttpListener serves status and manual actions, and those take the same Gate lock, so
 * they never interleave with a tick.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

/*
  The Dog Pack watchdog.

  This is a guard around Dispatch. It waits for a job to say nothing for a
  while, then either ends the one command the job is stuck on or restarts just
  that job with a message that tells it to carry on from what is already there.

  Every tick it reads files and looks at the list of processes. Its own notes
  are a file, its ledger is a file, and its config is a file it alone keeps.
*/
static class Watchdog
{
    /// <summary>
    /// Kicks within the last hour (Tries drops older ones) after which Stuck reports "needs"
    /// instead of "stuck"; /wake checks the same limit before forcing a kick.
    /// </summary>
    const int MaxTries = 3;
    /// <summary>
    /// Ceiling for parallel workers: /slots clamps to it, StartNow never raises the count past it,
    /// and StatusObj reports it.
    /// </summary>
    const int HardMax = 8;

    /// <summary>
    /// Base URL that Get and Post prefix to every API path.
    /// </summary>
    static string Api = "http://localhost:4747";
    /// <summary>
    /// The only page origin Handle accepts, and the value it echoes in Access-Control-Allow-Origin.
    /// </summary>
    static string Origin = "http://localhost:4747";
    /// <summary>
    /// When ParentPid is 0, Look finds the parent by this process name, and workers must be its
    /// direct children.
    /// </summary>
    static string ParentName = "TheDogPack.exe";
    /// <summary>
    /// Used three ways: the listener port, the Host header Handle requires, and part of the mutex
    /// name, so one instance runs per port.
    /// </summary>
    static int    Port = 4757;
    static int    ParentPid = 0;
    /// <summary>
    /// Seconds between looks; also the gap in --once mode and the base of the sleep check, which is
    /// max(4 × TickSec, 180) seconds.
    /// </summary>
    static int    TickSec = 20;
    static double Cooldown = 300;   // a quiet job is left alone this long after a kick
    static double Warmup = 30;      // a worker's first seconds, whose children are not counted as its commands
    /// <summary>
    /// Seconds without any written output after which a job whose commands still use CPU or disk is
    /// shown as a long command instead of simply moving.
    /// </summary>
    static double LongSilent = 900;

    /// <summary>
    /// Set in Main from USERPROFILE unless overridden by --data, --claude-home or --temp.
    /// </summary>
    static string DataDir;
    static string ClaudeHome;
    static string TempDir;

    /// <summary>
    /// Serializes the main loop and the HTTP handlers that read or change the shared state below;
    /// Log has its own lock because Note is also called outside Gate.
    /// </summary>
    static readonly object Gate = new object();
    /// <summary>
    /// Per job id: when it last showed activity, its event total and its command pid set. Look
    /// drops the entry once the job is no longer running.
    /// </summary>
    static readonly Dictionary<int, JobMemory> Mems = new Dictionary<int, JobMemory>();
    /// <summary>
    /// Kicks per job id. Persisted in ledger.json so MaxTries survives a restart of the watchdog.
    /// </summary>
    static readonly Dictionary<int, List<Kick>> Ledger = new Dictionary<int, List<Kick>>();
    /// <summary>
    /// The whole process snapshot from the previous look; Judge compares CPU time and I/O against
    /// it to see what each command did in between.
    /// </summary>
    static readonly Dictionary<int, Proc> Prev = new Dictionary<int, Proc>();
    static readonly List<string> Log = new List<string>();
    /// <summary>
    /// Replaced as a whole by each Look; StatusObj and Act read it.
    /// </summary>
    static List<View> Views = new List<View>();
    /// <summary>
    /// Empty when the API last answered. Any text here makes Act return without acting.
    /// </summary>
    static string Offline = "";
    /// <summary>
    /// The "health" field from the API state; any value other than "ok" also stops Act.
    /// </summary>
    static string Health = "ok";
    static string Summary = "Not looked yet.";
    static bool Auto = true;
    /// <summary>
    /// Minutes an idle command may sit before its job is stuck; WorkerMinutes is the allowance when
    /// no command runs at all.
    /// </summary>
    static double Minutes = 5;
    static double WorkerMinutes = 10;   // a real worker thinks longer before a tool, often to 7 minutes
    /// <summary>
    /// Time of the last look; used to spot a machine that slept and shown as "at" in the status.
    /// </summary>
    static DateTime LastLook = DateTime.MinValue;
    /// <summary>
    /// Throttles ReadSids to one read of state.json per 60 seconds.
    /// </summary>
    static DateTime StateRead = DateTime.MinValue;
    /// <summary>
    /// Slots comes from the settings' maxParallel and Busy counts running jobs; both are only
    /// reported.
    /// </summary>
    static int Slots = 0, Busy = 0;
    /// <summary>
    /// Job id to session id, read from state.json and replaced as a whole on each successful read.
    /// </summary>
    static Dictionary<int, string> Sids = new Dictionary<int, string>();
    /// <summary>
    /// Owner pid per process, keyed "pid@startTicks", so ReadOwner runs once per process rather
    /// than once per look.
    /// </summary>
    static readonly Dictionary<string, int> Owners = new Dictionary<string, int>();
    /// <summary>
    /// The variable name as UTF-16 little-endian bytes, two per character, because ReadOwner scans
    /// the environment block in that form.
    /// </summary>
    static readonly byte[] Mark = Encoding.Unicode.GetBytes("CLAUDE_PID=");
    /// <summary>
    /// Matches a process named sleep or waitfor, with or without ".exe", in any case; Judge treats
    /// such a command as a timer that ends by itself.
    /// </summary>
    static readonly Regex RxWait = new Regex(@"^(sleep|waitfor)(\.exe)?$", RegexOptions.IgnoreCase);

    // Messages the Dog Pack had received on a job since the job last spoke, oldest first.
    static readonly Dictionary<int, List<string>> Unsent = new Dictionary<int, List<string>>();

    /// <summary>
    /// A new serializer per call, with the length and depth limits raised so that large task
    /// replies still deserialize.
    /// </summary>
    static JavaScriptSerializer Js()
    {
        return new JavaScriptSerializer { MaxJsonLength = int.MaxValue, RecursionLimit = 200 };
    }

    /// <summary>
    /// Main reads its arguments, loads saved state, and either runs a one-off check or becomes the
    /// single running watchdog for its port.
    /// </summary>
    [STAThread]
    static int Main(string[] a)
    {
        bool once = false;
        string home = Environment.GetEnvironmentVariable("USERPROFILE");
        DataDir = Path.Combine(home, ".dogpack", "watchdog");
        ClaudeHome = Path.Combine(home, ".claude");
        TempDir = Path.GetTempPath();
        bool watchOnly = false;
        for (int i = 0; i < a.Length; i++)
        {
            // v is the following argument, or "" at the end; options that take a value skip it
            // with i++. A malformed number makes int.Parse or double.Parse throw, and nothing in
            // Main catches that.
            string k = a[i], v = (i + 1 < a.Length) ? a[i + 1] : "";
            if      (k == "--once")         once = true;
            else if (k == "--watch-only")   watchOnly = true;
            else if (k == "--api")          { Api = v; i++; }
            else if (k == "--origin")       { Origin = v; i++; }
            else if (k == "--port")         { Port = int.Parse(v); i++; }
            else if (k == "--data")         { DataDir = v; i++; }
            else if (k == "--claude-home")  { ClaudeHome = v; i++; }
            else if (k == "--temp")         { TempDir = v; i++; }
            else if (k == "--parent-name")  { ParentName = v; i++; }
            else if (k == "--parent-pid")   { ParentPid = int.Parse(v); i++; }
            else if (k == "--tick")         { TickSec = int.Parse(v); i++; }
            else if (k == "--cooldown")     { Cooldown = double.Parse(v); i++; }
            else if (k == "--warmup")       { Warmup = double.Parse(v); i++; }
            else if (k == "--long-silent")  { LongSilent = double.Parse(v); i++; }
            else if (k == "--mic-engine")   { DictationMic.Engine = v; i++; }
            else if (k == "--mic-args")     { DictationMic.EngineArgs = v; i++; }
        }
        // The folder must exist before Note and the Save methods write into it.
        Directory.CreateDirectory(DataDir);
        DictationMic.Note = Note;
        // Loaded before --watch-only is applied, so that flag turns Auto off for this run only; it
        // is written to config.json only if a later /config call saves it.
        LoadAll();
        if (watchOnly) Auto = false;

        // Two looks TickSec apart, because new-pid and CPU/IO detection compare against the Prev
        // snapshot left by the first look. Only the status JSON is printed. No mutex is taken, no
        // listener starts and Act never runs.
        if (once)
        {
            Look();
            Thread.Sleep(TickSec * 1000);
            Look();
            Console.Out.Write(Js().Serialize(StatusObj(null)));
            return 0;
        }

        bool fresh;
        // Named per port: when another instance already owns it, fresh is false and this one exits
        // with 0. KeepAlive keeps the mutex object reachable, so it stays held for the life of the
        // loop.
        Mutex m = new Mutex(true, "Local\\TheDogPackWatchdog" + Port, out fresh);
        if (!fresh) return 0;
        GC.KeepAlive(m);

        // A background thread, so it does not keep the process alive on its own.
        Thread srv = new Thread(Serve);
        srv.IsBackground = true;
        srv.Start();
        // Runs before the first look, so jobs a previous Start now left stopped go back in line
        // first.
        RestoreHeld();
        Note("Watchdog started. Automatic is " + (Auto ? "on." : "off."));

        while (true)
        {
            // Read before the lock; it is compared with now to see how long it has been since the
            // last look.
            DateTime before = LastLook;
            try
            {
                lock (Gate)
                {
                    // With TickSec 20 the limit is max(80, 180) = 180 s. A longer gap means the
                    // loop itself was paused, so the silence is not the jobs' fault.
                    if (before != DateTime.MinValue &&
                        (DateTime.Now - before).TotalSeconds > Math.Max(TickSec * 4, 180))
                        WokeUp();
                    Look();
                    // Look always runs; kicking happens only in automatic mode.
                    if (Auto) Act();
                }
            }
            catch (Exception e) { Note("Could not look at the jobs: " + e.Message); }
            // Sleeps outside the lock, so HTTP handlers can take Gate between ticks.
            Thread.Sleep(TickSec * 1000);
        }
    }

    // After the machine slept, every job would look silent for the whole sleep,
    // so each one gets a fresh start instead.
    static void WokeUp()
    {
        // Only lastActive is reset. Judge takes the newer of this and the file times, so the quiet
        // time starts again from zero.
        foreach (JobMemory x in Mems.Values) x.lastActive = DateTime.Now;
    }

    // ---------- the Dog Pack itself, over its own front door -----------------

    static string Get(string path)
    {
        // Any network or HTTP error propagates. Look turns it into the Offline state, and Act and
        // the handlers report it.
        using (WebClient c = Web())
            return c.DownloadString(Api + path);
    }

    /// <summary>
    /// Sends the same X-Dispatch header that Handle here demands on POSTs.
    /// </summary>
    static string Post(string path, string body)
    {
        using (WebClient c = Web())
        {
            c.Headers["Content-Type"] = "application/json";
            c.Headers["X-Dispatch"] = "1";
            return c.UploadString(Api + path, body);
        }
    }

    /// <summary>
    /// UTF-8 both ways, with Proxy null so the local requests go out directly.
    /// </summary>
    static WebClient Web()
    {
        WebClient c = new WebClient();
        c.Encoding = Encoding.UTF8;
        c.Proxy = null;
        return c;
    }

    // ---------- reading JSON that could be anything --------------------------

    static Dictionary<string, object> Parse(string s)
    {
        return Js().Deserialize<Dictionary<string, object>>(s);
    }

    /// <summary>
    /// "" for a non-dictionary, a missing key or a null value; anything else is read through
    /// ToString, so a number 7 becomes "7".
    /// </summary>
    static string S(object o, string k)
    {
        Dictionary<string, object> d = o as Dictionary<string, object>;
        object v;
        if (d == null || !d.TryGetValue(k, out v) || v == null) return "";
        return v.ToString();
    }

    /// <summary>
    /// A deserialized bool prints as "True", so the lower-casing lets both it and a "true" string
    /// count; everything else is false.
    /// </summary>
    static bool B(object o, string k)
    {
        return S(o, k).ToLowerInvariant() == "true";
    }

    /// <summary>
    /// A string is excluded because it would otherwise be enumerated as characters; anything that
    /// is not a list gives an empty sequence.
    /// </summary>
    static IEnumerable<object> L(object o, string k)
    {
        Dictionary<string, object> d = o as Dictionary<string, object>;
        object v;
        if (d == null || !d.TryGetValue(k, out v) || !(v is System.Collections.IEnumerable) || v is string)
            return new object[0];
        return ((System.Collections.IEnumerable)v).Cast<object>();
    }

    /// <summary>
    /// 0 when the key is missing or the value is not a whole number; "12.5" and "" both give 0.
    /// </summary>
    static int I(object o, string k)
    {
        int n; int.TryParse(S(o, k), out n); return n;
    }

    static string Plural(int n, string w) { return n + " " + w + (n == 1 ? "" : "s"); }

    /// <summary>
    /// Rounds to whole minutes: 45 s gives "under a minute", 80 s gives "1 minute", 150 s is 2.5
    /// minutes, and Math.Round rounds half to even, so it gives "2 minutes".
    /// </summary>
    static string Mins(double s)
    {
        double m = s / 60.0;
        if (m < 1) return "under a minute";
        if (m < 1.5) return "1 minute";
        return Math.Round(m) + " minutes";
    }

    /// <summary>
    /// Keeps the newest 200 lines in memory for StatusObj and appends each line to
    /// watchdog-log.txt. Any file error is swallowed, so logging never stops a tick.
    /// </summary>
    static void Note(string text)
    {
        string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + text;
        lock (Log) { Log.Add(line); if (Log.Count > 200) Log.RemoveAt(0); }
        try
        {
            string file = Path.Combine(DataDir, "watchdog-log.txt");
            // Once the log passes 2,000,000 bytes it is copied over any earlier .old file, then
            // deleted, so the next append starts a new file.
            if (File.Exists(file) && new FileInfo(file).Length > 2000000)
                File.Copy(file, file + ".old", true);
            if (File.Exists(file) && new FileInfo(file).Length > 2000000) File.Delete(file);
            File.AppendAllText(file, line + "\r\n", new UTF8Encoding(false));
        }
        catch { }
    }

    // ---------- the files the watchdog keeps for itself ----------------------

    static void LoadAll()
    {
        // Config and ledger load in separate try blocks, so a missing or broken config.json leaves
        // the defaults and still lets the ledger load.
        try
        {
            Dictionary<string, object> c = Parse(File.ReadAllText(Path.Combine(DataDir, "config.json")));
            if (c.ContainsKey("auto")) Auto = B(c, "auto");
            double n;
            if (c.ContainsKey("minutes") && double.TryParse(S(c, "minutes"), out n)) Minutes = n;
            if (c.ContainsKey("workerMinutes") && double.TryParse(S(c, "workerMinutes"), out n)) WorkerMinutes = n;
        }
        catch { }

        try
        {
            foreach (KeyValuePair<string, object> kv in Parse(File.ReadAllText(Path.Combine(DataDir, "ledger.json"))))
            {
                // The keys are job ids as strings. An entry that does not parse throws, and the
                // catch ends the load, so entries after it are not read.
                Ledger[int.Parse(kv.Key)] = ((System.Collections.IEnumerable)kv.Value)
                    .Cast<object>()
                    .Select(o => new Kick { at = DateTime.Parse(S(o, "at")), kind = S(o, "kind") })
                    .ToList();
            }
        }
        catch { }
    }

    /// <summary>
    /// Writes all three settings at once, overwriting config.json.
    /// </summary>
    static void SaveConfig()
    {
        try
        {
            File.WriteAllText(Path.Combine(DataDir, "config.json"),
                Js().Serialize(new Dictionary<string, object> { { "auto", Auto }, { "minutes", Minutes }, { "workerMinutes", WorkerMinutes } }));
        }
        catch { }
    }

    /// <summary>
    /// Rewrites the whole ledger. Times use the round-trip "o" format so that DateTime.Parse in
    /// LoadAll reads them back exactly.
    /// </summary>
    static void SaveLedger()
    {
        try
        {
            Dictionary<string, object> all = new Dictionary<string, object>();
            foreach (KeyValuePair<int, List<Kick>> kv in Ledger)
            {
                all[kv.Key.ToString()] = kv.Value.Select(k => new Dictionary<string, object>
                    { { "at", k.at.ToString("o") }, { "kind", k.kind } }).ToList();
            }
            File.WriteAllText(Path.Combine(DataDir, "ledger.json"), Js().Serialize(all));
        }
        catch { }
    }

    // A kick older than an hour stops counting, so a job the watchdog once had
    // to help is not punished forever.
    static List<Kick> Tries(int id)
    {
        List<Kick> k;
        // A new id gets an empty list stored in Ledger, so callers that Add to the returned list
        // change the ledger itself.
        if (!Ledger.TryGetValue(id, out k)) { k = new List<Kick>(); Ledger[id] = k; }
        // Pruning happens here, in place, so old kicks leave the saved ledger only for ids that
        // have been passed through Tries.
        k.RemoveAll(x => (DateTime.Now - x.at).TotalHours > 1);
        return k;
    }

    // ---------- processes ----------------------------------------------------

    static Dictionary<int, Proc> Procs()
    {
        // One WMI query covers every process; the result is keyed by pid.
        Dictionary<int, Proc> map = new Dictionary<int, Proc>();
        using (ManagementObjectSearcher s = new ManagementObjectSearcher(
            "SELECT ProcessId,ParentProcessId,Name,CommandLine,CreationDate,KernelModeTime,UserModeTime,ReadTransferCount,WriteTransferCount,OtherTransferCount FROM Win32_Process"))
        {
            foreach (ManagementObject o in s.Get())
            {
                using (o)
                {
                    Proc p = new Proc();
                    // WMI reports these ids as unsigned, so they are unboxed as uint before being
                    // cast.
                    p.pid = (int)(uint)o["ProcessId"];
                    p.parent = (int)(uint)o["ParentProcessId"];
                    p.name = (string)o["Name"] ?? "";
                    p.cmd = (string)o["CommandLine"] ?? "";
                    // A creation date that cannot be read becomes MinValue, which is earlier than
                    // any worker's warm-up end, so Commands never counts that process.
                    try { p.start = ManagementDateTimeConverter.ToDateTime((string)o["CreationDate"]); }
                    catch { p.start = DateTime.MinValue; }
                    // The counters are in hundreds of nanoseconds.
                    p.cpu = (((ulong)o["KernelModeTime"]) + ((ulong)o["UserModeTime"])) / 1e7;
                    // Bytes read, written and otherwise transferred, summed; Judge only asks
                    // whether this changed.
                    p.io = (long)(((ulong)o["ReadTransferCount"]) + ((ulong)o["WriteTransferCount"]) + ((ulong)o["OtherTransferCount"]));
                    map[p.pid] = p;
                }
            }
        }
        return map;
    }

    // A process does not tell you who started it, but it can hand you the
    // environment it was started with, and CLAUDE_PID there names the Claude
    // process that owns it.
    [DllImport("ntdll.dll")] static extern int NtQueryInformationProcess(IntPtr h, int cls, ref ProcessBasicInformation p, int size, out int ret);
    /// <summary>
    /// The pointer-sized fields of the basic information record that NtQueryInformationProcess
    /// fills for class 0; only Peb is used.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct ProcessBasicInformation { public IntPtr ExitStatus, Peb, AffinityMask, BasePriority, Id, ParentId; }
    [DllImport("kernel32.dll", SetLastError = true)] static extern IntPtr OpenProcess(uint access, bool inherit, int pid);
    [DllImport("kernel32.dll")] static extern bool CloseHandle(IntPtr h);
    [DllImport("kernel32.dll")] static extern bool ReadProcessMemory(IntPtr h, IntPtr at, byte[] buf, IntPtr n, out IntPtr got);

    /// <summary>
    /// Reads eight bytes as an address. A failed read gives IntPtr.Zero, which every caller treats
    /// as "not there".
    /// </summary>
    static IntPtr ReadPtr(IntPtr h, long at)
    {
        byte[] b = new byte[8]; IntPtr n;
        if (!ReadProcessMemory(h, new IntPtr(at), b, new IntPtr(8), out n)) return IntPtr.Zero;
        return new IntPtr(BitConverter.ToInt64(b, 0));
    }

    // The number after CLAUDE_PID= in the process's environment; 0 if it is not
    // there or cannot be read.
    static int ReadOwner(int pid)
    {
        // If the process cannot be opened, because it is gone or access is refused, the owner is
        // 0.
        IntPtr h = OpenProcess(0x400 | 0x10, false, pid);
        if (h == IntPtr.Zero) return 0;
        try
        {
            ProcessBasicInformation i = new ProcessBasicInformation(); int ret;
            // A nonzero status from the query is a failure, and so is a missing Peb.
            if (NtQueryInformationProcess(h, 0, ref i, Marshal.SizeOf(typeof(ProcessBasicInformation)), out ret) != 0 || i.Peb == IntPtr.Zero) return 0;
            IntPtr param = ReadPtr(h, i.Peb.ToInt64() + 0x20);        // peb.ProcessParameters
            if (param == IntPtr.Zero) return 0;
            IntPtr envAt = ReadPtr(h, param.ToInt64() + 0x80);        // Environment: where the variables sit
            if (envAt == IntPtr.Zero) return 0;
            // A size of zero or less, or over 4,000,000 bytes, is replaced by 0x10000 bytes, which
            // keeps the buffer bounded.
            long block = ReadPtr(h, param.ToInt64() + 0x3F0).ToInt64(); // EnvironmentSize
            if (block <= 0 || block > 4000000) block = 0x10000;
            byte[] env = new byte[block];
            IntPtr got;
            // A partial read still goes ahead with the bytes that did arrive, and got says how
            // many those are; only a failure with nothing read gives up.
            if (!ReadProcessMemory(h, envAt, env, new IntPtr(block), out got) && got == IntPtr.Zero) return 0;
            int size = got.ToInt32();
            // Steps two bytes at a time, one UTF-16 unit, and stops where the whole mark would no
            // longer fit in the bytes read.
            for (int s = 0; s + Mark.Length < size; s += 2)
            {
                // Variables are separated by a two-byte zero, so a match counts only at the very
                // start or right after a terminator. A name that merely ends in CLAUDE_PID= is not
                // taken.
                if (s >= 2 && (env[s - 2] != 0 || env[s - 1] != 0)) continue; // a variable starts where the one before it ended
                if (env[s] != Mark[0]) continue;
                int k = 0; while (k < Mark.Length && env[s + k] == Mark[k]) k++;
                if (k < Mark.Length) continue;
                int n = 0;
                // Takes digits while each unit's high byte is zero: "CLAUDE_PID=4321" followed by
                // a zero unit gives 4, 43, 432, 4321, and the first non-digit ends it.
                for (int e = s + k; e + 1 < size && env[e + 1] == 0 && env[e] >= '0' && env[e] <= '9'; e += 2) n = n * 10 + (env[e] - '0');
                // The copied environment is wiped before returning, on both the found and the
                // not-found paths.
                Array.Clear(env, 0, env.Length);
                return n;
            }
            Array.Clear(env, 0, env.Length);
            return 0;
        }
        catch { return 0; }
        finally { CloseHandle(h); }
    }

    static int Owner(Proc p)
    {
        // A pid can be reused, and its environment does not change, so the key
        // has to be the process as well as the number.
        string key = p.pid + "@" + p.start.Ticks;
        int owner;
        // A cache hit returns at once, without touching the other process again.
        if (!Owners.TryGetValue(key, out owner))
        {
            owner = ReadOwner(p.pid);
            // A process just started may not show its environment yet, so a zero is only kept once it is older than 15 seconds.
            if (owner != 0 || (DateTime.Now - p.start).TotalSeconds > 15)
                Owners[key] = owner;
        }
        return owner;
    }

    // The processes that belong to a worker: those whose owner, followed up
    // through owners started since the worker, is the worker itself, and that
    // were not started during its warm-up or reached through a parent that was.
    static List<Proc> Commands(Proc w, Dictionary<int, Proc> ps)
    {
        List<Proc> found = new List<Proc>();
        // With a worker started at 10:00:00 and Warmup 30, anything started before 10:00:30 is
        // skipped.
        DateTime early = w.start.AddSeconds(Warmup);
        foreach (Proc c in ps.Values)
        {
            // Skips the worker itself and any process started before the warm-up ended, which also
            // rules out every process that is older than the worker.
            if (c.pid == w.pid || c.start < early) continue;
            // Console hosts are skipped; they are never reported or ended as commands.
            if (c.name.Equals("conhost.exe", StringComparison.OrdinalIgnoreCase)) continue;
            int src = Owner(c);
            Proc up;
            // Climbs up to five owner links while the owner is still in the snapshot and started
            // no earlier than the worker. It stops at 0, at the worker, at a vanished owner or at
            // an older one, and only an exact hit on the worker keeps the process.
            for (int d = 0; d < 5 && src != 0 && src != w.pid && ps.TryGetValue(src, out up) && up.start >= w.start; d++)
                src = Owner(up);
            if (src != w.pid) continue;
            bool inherited = false;
            Proc cur = c;
            // Walks up to 30 parents while each is in the snapshot, is not the worker and started
            // after it. A parent started during the warm-up marks the process as inherited from
            // that early child.
            for (int d = 0; d < 30 && ps.TryGetValue(cur.parent, out cur) && cur.pid != w.pid && cur.start >= w.start; d++)
                if (cur.start < early) { inherited = true; break; }
            if (!inherited) found.Add(c);
        }
        return found;
    }

    // ---------- when a job last WROTE something ------------------------------

    static string Encoded(string cwd)
    {
        // Each character other than an ASCII letter or digit becomes a dash: "C:\work\app" gives
        // "C--work-app", and null gives "".
        return Regex.Replace(cwd ?? "", "[^A-Za-z0-9]", "-");
    }

    /// <summary>
    /// MinValue when the folder is missing or cannot be read; deep also searches every subfolder.
    /// </summary>
    static DateTime Newest(string dir, bool deep)
    {
        DateTime t = DateTime.MinValue;
        try
        {
            if (Directory.Exists(dir))
                foreach (FileInfo f in new DirectoryInfo(dir).GetFiles("*", deep ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly))
                    if (f.LastWriteTime > t) t = f.LastWriteTime;
        }
        catch { }
        return t;
    }

    /// <summary>
    /// Tries the project folder derived from cwd first, then every folder under projects. An empty
    /// session id gives null at once.
    /// </summary>
    static string Transcript(string cwd, string sid)
    {
        if (String.IsNullOrEmpty(sid)) return null;
        string root = Path.Combine(ClaudeHome, "projects");
        string file = Path.Combine(root, Encoded(cwd), sid + ".jsonl");
        if (File.Exists(file)) return file;
        try
        {
            foreach (string dir in Directory.GetDirectories(root))
            {
                file = Path.Combine(dir, sid + ".jsonl");
                if (File.Exists(file)) return file;
            }
        }
        catch { }
        return null;
    }

    // The newest write among the job's transcript, its session folder and its
    // task files in the temp folder.
    static DateTime DiskLife(string cwd, string sid)
    {
        DateTime last = DateTime.MinValue;
        string t = Transcript(cwd, sid);
        if (t != null)
        {
            last = File.GetLastWriteTime(t);
            // A tool's own output, written to disk, can be newer than the transcript.
            DateTime inTool = Newest(Path.Combine(Path.GetDirectoryName(t), sid), true);
            if (inTool > last) last = inTool;
        }
        try
        {
            // Each subfolder of the temp "claude" folder may hold this session's task files; only
            // their top level is checked.
            string root = Path.Combine(TempDir, "claude");
            if (Directory.Exists(root))
                foreach (string dir in Directory.GetDirectories(root))
                {
                    DateTime x = Newest(Path.Combine(dir, sid, "tasks"), false);
                    if (x > last) last = x;
                }
        }
        catch { }
        return last;
    }

    // ---------- which session is which job -----------------------------------

    static void ReadSids()
    {
        // StateRead is set before the read, so a failed read also waits 60 seconds before the next
        // try.
        if ((DateTime.Now - StateRead).TotalSeconds < 60) return;
        StateRead = DateTime.Now;
        try
        {
            // state.json sits one level above DataDir: for ...\.dogpack\watchdog it is
            // ...\.dogpack\state.json.
            string f = Path.Combine(Path.GetDirectoryName(DataDir.TrimEnd('\\')) ?? "", "state.json");
            // Opened with ReadWrite and Delete sharing, so the read still works while another
            // process has the file open for writing.
            string json; using (FileStream fs = new FileStream(f, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)) using (StreamReader r = new StreamReader(fs, Encoding.UTF8)) json = r.ReadToEnd();
            Dictionary<int, string> map = new Dictionary<int, string>();
            foreach (object job in L(Parse(json), "jobs"))
            {
                map[I(job, "id")] = S(job, "sid");
            }
            // Swapped in only after a full parse, so a broken file leaves the previous map in
            // place.
            Sids = map;
        }
        catch { }
    }

    // ---------- looking ------------------------------------------------------

    // An event carries only a time of day, so it is read against now; one more
    // than five minutes ahead is from the day before.
    static DateTime Clock(string hms, DateTime now)
    {
        DateTime t;
        // At 00:02, an event stamped "23:58:10" parses as today 23:58, which is more than five
        // minutes ahead, so it moves back a day. A stamp that does not parse gives MinValue, as if
        // there were no event.
        if (!DateTime.TryParse(now.ToString("yyyy-MM-dd ") + hms, out t)) return DateTime.MinValue;
        if (t > now.AddMinutes(5)) t = t.AddDays(-1);
        return t;
    }

    /// <summary>
    /// Look rebuilds Views from scratch. It reads the API state, snapshots processes, pairs running
    /// jobs with worker processes, runs Judge on each running one, labels the rest, then stores
    /// this snapshot as Prev and writes the summary.
    /// </summary>
    static void Look()
    {
        DateTime now = DateTime.Now;
        Dictionary<string, object> state;
        try
        {
            // If the API fails, Views is emptied and Offline set, and Act will not act; Mems and
            // Prev keep what the last good look left.
            state = Parse(Get("/api/state"));
            Offline = "";
        }
        catch (Exception e)
        {
            Offline = "The Dog Pack is not answering, so nothing was checked. (" + e.Message + ")";
            Views = new List<View>();
            Summary = Offline;
            LastLook = now;
            return;
        }
        Health = S(state, "health"); if (Health == "") Health = "ok";

        Dictionary<int, Proc> ps = Procs();
        // With no pid given, the first process with ParentName is the parent. If none is found,
        // parent stays 0.
        int parent = ParentPid;
        if (parent == 0)
        {
            Proc dp = ps.Values.FirstOrDefault(x => x.name.Equals(ParentName, StringComparison.OrdinalIgnoreCase));
            if (dp != null) parent = dp.pid;
        }
        // Workers are the parent's direct children whose command line mentions "worker.md"; any
        // with "--disallowedTools" on the command line are left out of matching.
        List<Proc> workers = ps.Values
            .Where(p => p.parent == parent && p.cmd.Contains("worker.md") && !p.cmd.Contains("--disallowedTools"))
            .ToList();

        List<object> tasks = L(state, "tasks").ToList();
        // Slots stays 0 when settings or maxParallel are missing.
        Int32.TryParse(S(Settings(state), "maxParallel"), out Slots);
        Busy = tasks.Count(t => S(t, "status") == "running");
        // Session ids are only needed when some job is running.
        if (tasks.Any(t => S(t, "status") == "running")) ReadSids();
        List<View> views = new List<View>();
        HashSet<int> taken = new HashSet<int>(); // each worker belongs to one job
        Dictionary<int, Proc> mine = new Dictionary<int, Proc>();
        // Jobs under a check are never paired with a worker, so the check's own worker is never
        // taken for the job's.
        List<object> active = tasks.Where(t => S(t, "status") == "running" && !B(t, "checking")).ToList();

        // A worker whose command line holds the job's session id is that job's.
        // The rest are matched by when the worker began against when the job's
        // transcript was made.
        foreach (object t in active)
        {
            string sid;
            if (Sids.TryGetValue(I(t, "id"), out sid) && sid != "")
            {
                Proc hit = workers.FirstOrDefault(x => x.cmd.Contains(sid));
                if (hit != null) { taken.Add(hit.pid); mine[I(t, "id")] = hit; }
            }
        }
        foreach (object t in active)
        {
            int id = I(t, "id");
            if (mine.ContainsKey(id)) continue;
            string sid; Sids.TryGetValue(id, out sid);
            if (String.IsNullOrEmpty(sid)) continue;
            string born = Transcript("", sid);
            if (born == null) continue;
            DateTime start = File.GetCreationTime(born);
            Proc hit = workers
                .Where(x => !taken.Contains(x.pid))
                .OrderBy(x => Math.Abs((x.start - start).TotalSeconds)).FirstOrDefault();
            // The nearest untaken worker by start time wins, but only within 90 s. With a
            // transcript created at 10:00:00 and workers started at 09:59:20 and 10:03:00, the 40
            // s one is taken; 180 s away would leave the job unmatched.
            if (hit != null && Math.Abs((hit.start - start).TotalSeconds) < 90) { taken.Add(hit.pid); mine[id] = hit; }
        }
        // True also when there are no workers at all; Judge only calls a job with no worker
        // stalled when this holds.
        bool allMatched = workers.All(x => taken.Contains(x.pid));

        foreach (object t in tasks)
        {
            int id = I(t, "id");
            string status = S(t, "status"), check = S(t, "check");
            View v = new View { id = id, title = S(t, "title") };

            // Running is tested first, so a running job whose check is "failed" is still judged,
            // not shown as failed.
            if (status == "running")
            {
                Proc w;
                mine.TryGetValue(id, out w);
                Judge(v, t, ps, w, allMatched, now);
            }
            else if (status == "queued")
            {
                // canStart lets the page offer Start now, which is handled by /start.
                v.state = "waiting"; v.canStart = true;
                v.label = "Waiting for a free worker"; v.detail = "In the line. It starts by itself when a slot opens.";
            }
            else if (status == "paused")
            {
                v.state = "waiting"; v.label = "Waiting for Claude"; v.detail = "Paused until Claude is back. It restarts by itself.";
            }
            else if (status == "stopped")
            {
                v.state = "held"; v.label = "Stopped, left alone";
                v.detail = "Stopped on purpose by you or Dispatch. Press Continue on it when you want it back.";
            }
            else if (status == "failed" || check == "failed")
            {
                v.state = "failed"; v.label = status == "failed" ? "Failed, left alone" : "Failed its check, left alone";
                v.detail = "This did not stall. Dispatch or you decide what happens next.";
            }
            else continue;

            views.Add(v);
        }

        // A job that stops running loses its memory, so if it runs again it starts with a fresh
        // lastActive and event total.
        foreach (int id in Mems.Keys.Where(x => !tasks.Any(t => I(t, "id") == x && S(t, "status") == "running")).ToList())
            Mems.Remove(id);
        // The baseline is this look's, so the next look can tell what a process has done since.
        Prev.Clear();
        foreach (KeyValuePair<int, Proc> kv in ps) Prev[kv.Key] = kv.Value;

        Views = views;
        LastLook = now;

        // stuck is counted by the flag, which only Stuck sets, together with the "stuck" state.
        int moving = views.Count(v => v.state == "moving");
        int quiet = views.Count(v => v.state == "quiet");
        int stuck = views.Count(v => v.stuck);
        int needs = views.Count(v => v.state == "needs");
        int recovering = views.Count(v => v.state == "recovering");
        // For example 2 moving, 1 quiet and no others gives "2 jobs moving, 1 quiet, 0 stuck."
        Summary = moving + quiet + stuck + needs + recovering == 0 ? "No job is running."
            : Plural(moving, "job") + " moving, " + (quiet > 0 ? quiet + " quiet, " : "") + stuck + " stuck"
              + (recovering > 0 ? ", " + recovering + " just kicked" : "")
              + (needs > 0 ? ", " + needs + " that need you" : "") + ".";
        if (Health != "ok") Summary += " Claude is away right now, so nothing will be kicked until it is back.";
    }

    /// <summary>
    /// The checks run in a fixed order: being checked, still in cooldown, no worker, recent
    /// activity, a long busy command, a timer, then idle command or no command. The first that fits
    /// sets the state and returns.
    /// </summary>
    static void Judge(View v, object t, Dictionary<int, Proc> ps, Proc w, bool allMatched, DateTime now)
    {
        int id = v.id;
        JobMemory m;
        // A job seen for the first time counts as active now, so it gets the full allowance before
        // it can be called quiet.
        if (!Mems.TryGetValue(id, out m)) { m = new JobMemory { lastActive = now }; Mems[id] = m; }

        if (B(t, "checking"))
        {
            // An independent check is a second worker with its own session, and
            // it is never judged or kicked.
            v.state = "checking";
            v.label = "Being checked";
            v.detail = "A second worker is checking it. The check is never touched.";
            return;
        }

        // Only the task's fields (total and cwd) are read from this reply.
        Dictionary<string, object> task = Parse(Get("/api/task?id=" + id + "&from=99999999"));

        int total = I(task, "total");
        // The job's own folder fixes which folder's transcripts are watched.
        string cwd = S(task, "cwd");
        List<string> kept;
        // A changed total means new events arrived, so the tail is read again and lastEvent
        // recomputed.
        if (total != m.total)
        {
            m.total = total;
            m.lastEvent = DateTime.MinValue; // a new stretch, until one of its own events is seen
            // The messages sent to the job since its last event of its own are kept, so a restart can pass them on.
            List<object> recent = L(Parse(Get("/api/task?id=" + id + "&from=" + Math.Max(0, total - 40))), "events").ToList();
            List<string> got = new List<string>();
            // Walks back from the newest of up to 40 events. Trailing "you" events are gathered
            // oldest first, and the first other event sets lastEvent; if all are "you", lastEvent
            // stays MinValue.
            for (int i = recent.Count - 1; i >= 0; i--)
            {
                if (S(recent[i], "kind") == "you") got.Insert(0, S(recent[i], "text"));
                else { m.lastEvent = Clock(S(recent[i], "time"), now); break; }
            }
            v.unsent = got;
            Unsent[id] = got;
        }
        else if (Unsent.TryGetValue(id, out kept)) v.unsent = kept;
        string sid; Sids.TryGetValue(id, out sid);
        m.sid = sid;

        // Without a matched worker there are no commands to look at.
        List<Proc> cmds = w != null ? Commands(w, ps) : new List<Proc>();

        // A command the watchdog never saw before, or one that used CPU or disk
        // since the last look, is proof the job is alive.
        string shown = string.Join(",", cmds.Select(c => c.pid).OrderBy(n => n));

        bool fresh = shown != m.pids;
        List<string> working = new List<string>();
        foreach (Proc c in cmds)
        {
            Proc was;
            // A pid missing from the last snapshot started since the last look.
            if (!Prev.TryGetValue(c.pid, out was)) { fresh = true; continue; }
            // At least 0.02 s of CPU or any change in transferred bytes since the last look counts
            // as working.
            if (c.cpu - was.cpu >= 0.02 || c.io != was.io) { fresh = true; working.Add(c.name); }
        }
        // Names the working commands, or every command when none worked, without repeats and at
        // most four.
        v.running = string.Join(", ", (working.Count > 0 ? working.Distinct() : cmds.Select(c => c.name).Distinct()).Take(4));
        m.pids = shown;
        if (fresh) m.lastActive = now;

        // The newest of: its last event, what its files say, and when its commands last did anything.
        DateTime life = new[] { m.lastEvent, DiskLife(cwd, sid) }.Max();
        DateTime last = new[] { m.lastActive, life }.Max();
        double quiet = Math.Max(0, (now - last).TotalSeconds);
        v.quiet = quiet;

        List<Kick> tries = Tries(id);
        // The last kick that is still under an hour old; older kicks were pruned by Tries.
        Kick lastKick = tries.LastOrDefault();
        // The cooldown only holds while the job has written nothing since its
        // last kick.
        if (lastKick != null && (now - lastKick.at).TotalSeconds < Cooldown && life < lastKick.at)
        {
            v.state = "recovering"; v.label = "Kicked, giving it time";
            v.detail = "Kicked " + Mins((now - lastKick.at).TotalSeconds) + " ago (" + lastKick.kind + "). It gets " + Mins(Cooldown) + " to move before anything else is tried.";
            return;
        }

        if (w == null)
        {
            // A job with no matched worker is only treated as stalled once every worker is matched to some job.
            if (allMatched && quiet >= WorkerMinutes * 60) { Stuck(v, tries, lastKick, now, life, "No output for " + Mins(quiet) + ", and its worker process is gone."); return; }
            v.state = "moving"; v.label = "Could not match it to a process";
            v.detail = "Left alone, because the watchdog is not sure which process is this job.";
            return;
        }

        // The threshold is min(120, Minutes × 30) seconds: 120 s at Minutes 5, 60 s at Minutes 2.
        // The exception sends busy commands with no output for LongSilent seconds on to the
        // long-command branch.
        if (quiet < Math.Min(120, Minutes * 30) && !(fresh && cmds.Count > 0 && (now - life).TotalSeconds >= LongSilent))
        { v.state = "moving"; v.label = "Moving";
            v.detail = cmds.Count > 0 ? "Running a command right now, or just did." : "Doing its work."; return; }

        if (cmds.Count > 0)
        {
            // Measured from output alone, so CPU or disk use by a command does not reset it.
            double silent = Math.Max(0, (now - life).TotalSeconds);
            if (fresh && silent >= LongSilent)
            {
                // The outermost commands are stored even though the job is left running, so a
                // manual wake can end just them.
                v.hung = cmds.Where(c => { Proc p; return !ps.TryGetValue(c.parent, out p) || !cmds.Any(x => x.pid == p.pid); }).ToList();
                // True when never kicked or when output appeared since the last kick. Act ends
                // commands only then, so a second kick with no progress restarts the job.
                v.moved = lastKick == null || life > lastKick.at;
                v.state = "moving"; v.wake = true; v.label = "Long command, no output";
                v.detail = "No output for " + Mins(silent) + ", but its command is using CPU or disk, so it is left running. If you think it is stuck, wake it.";
                return;
            }
            // Any sleep or waitfor among the commands keeps the job moving, however long it has
            // been quiet.
            if (cmds.Any(c => RxWait.IsMatch(c.name)))
            {
                v.state = "moving"; v.label = "Waiting on a timer";
                v.detail = "Its command is waiting on a timer it set itself, which ends by itself.";
                return;
            }
            // Only the outermost of the commands is ended: its tree goes with it.
            v.hung = cmds.Where(c => { Proc p; return !ps.TryGetValue(c.parent, out p) || !cmds.Any(x => x.pid == p.pid); }).ToList();
            v.moved = lastKick == null || life > lastKick.at;
            // Between the short threshold and Minutes × 60 seconds, an idle command makes the job
            // quiet, and it can be woken.
            if (quiet < Minutes * 60)
            {
                v.state = "quiet"; v.wake = true; v.label = "Quiet, being watched";
                v.detail = "Nothing new for " + Mins(quiet) + ", and its command is idle. It may be waiting on something slow. It is kicked at " + Mins(Minutes * 60) + ".";
                return;
            }
            Stuck(v, tries, lastKick, now, life, "No output for " + Mins(quiet) + ", and its command is doing nothing: no CPU, no disk, no network.");
            return;
        }
        // With no command running, the job gets WorkerMinutes before it is stuck; at 10 minutes, 9
        // minutes of quiet is still moving.
        if (quiet < WorkerMinutes * 60) { v.state = "moving"; v.label = "Quiet, probably thinking";
            v.detail = "Nothing new for " + Mins(quiet) + ", and nothing is running. A real worker can think for up to 7 minutes, so it gets " + Mins(WorkerMinutes * 60) + "."; return; }

        Stuck(v, tries, lastKick, now, life, "No output for " + Mins(quiet) + ", and no command is running.");
    }

    /// <summary>
    /// Turns a stalled job into "needs", "recovering" or "stuck". Only "stuck" sets the flag that
    /// Act acts on.
    /// </summary>
    static void Stuck(View v, List<Kick> tries, Kick last, DateTime now, DateTime life, string why)
    {
        v.detail = why;
        v.moved = last == null || life > last.at;
        // With MaxTries 3, a third kick inside the hour means the watchdog stops and asks for a
        // person.
        if (tries.Count >= MaxTries)
        {
            v.state = "needs"; v.label = "Needs you";
            v.detail = why + " The watchdog tried " + Plural(tries.Count, "time") + " this hour and has stopped trying. Open the job and look.";
            return;
        }
        // Here the cooldown holds whether or not the job has written since the kick.
        if (last != null && (now - last.at).TotalSeconds < Cooldown)
        {
            v.state = "recovering"; v.label = "Kicked, giving it time";
            v.detail = "Kicked " + Mins((now - last.at).TotalSeconds) + " ago (" + last.kind + "). It gets " + Mins(Cooldown) + " to move before anything else is tried.";
            return;
        }
        v.state = "stuck"; v.stuck = true; v.label = "Stuck";
    }

    // ---------- acting -------------------------------------------------------

    static List<string> Act()
    {
        // Returns one message per job acted on. It does nothing while the API is offline or health
        // is not "ok", whatever the caller.
        List<string> did = new List<string>();
        if (Offline != "" || Health != "ok") return did;
        List<Kick> tries;
        // Copied to a list first, so the loop works from the views as Look left them.
        foreach (View v in Views.Where(x => x.stuck).ToList())
        {
            tries = Tries(v.id);
            try
            {
                // Looked at once more: a job that finished, went to its check or wrote something since the look is left alone.
                Dictionary<string, object> task = Parse(Get("/api/task?id=" + v.id + "&from=99999999"));
                // The job is fetched again right before acting, because time has passed since the
                // look.
                if (S(task, "status") != "running") continue;
                if (B(task, "checking")) continue;   // an independent check is a second worker, and its session is its own
                JobMemory seen;
                // A different event total means the job produced something after the look, so it
                // is skipped.
                if (Mems.TryGetValue(v.id, out seen) && I(task, "total") != seen.total) continue;
                // Ending only the outermost commands is tried when the job has moved since its
                // last kick; otherwise the job is restarted.
                if (v.hung.Count > 0 && v.moved)
                {
                    // Ending just the command frees the job without restarting its worker.
                    string names = string.Join(", ", v.hung.Select(c => c.name + " " + c.pid));
                    foreach (Proc c in v.hung) TaskKill(c.pid);
                    // The kick is recorded and saved before anything else can fail, so it counts
                    // toward MaxTries either way.
                    tries.Add(new Kick { at = DateTime.Now, kind = "stopped the hung command" });
                    SaveLedger();
                    did.Add(Say("Job #" + v.id + " \"" + v.title + "\": " + v.detail + " Stopped only that command (" + names + "). The worker stays up and is told, so it carries on."));
                }
                else
                {
                    // Saved before Restart, so a restart that throws still counts as a try.
                    tries.Add(new Kick { at = DateTime.Now, kind = "restarted it" });
                    SaveLedger();
                    did.Add(Say(Restart(v)));
                }
            }
            catch (Exception e) { did.Add(Say("Job #" + v.id + ": could not kick it: " + e.Message)); }
        }
        return did;
    }

    // Writes straight to the watchdog's own log as well as reporting it.
    static string Say(string s) { Note(s); return s; }

    static void TaskKill(int pid)
    {
        // /T ends the child tree with the process and /F forces it.
        ProcessStartInfo si = new ProcessStartInfo("taskkill", "/PID " + pid + " /T /F");
        si.CreateNoWindow = true; si.UseShellExecute = false;
        // Waits up to 15 s for taskkill; its exit code is not read.
        using (Process p = Process.Start(si)) p.WaitForExit(15000);
    }

    // Gives the job back clean: it is stopped, and then told to carry on, with
    // any messages it may have missed while it was silent.
    static string Restart(View v)
    {
        // Polls the status once a second, up to 90 times, after asking the job to stop.
        Post("/api/stop", Js().Serialize(new Dictionary<string, object> { { "id", v.id } }));
        string status = "";
        for (int i = 0; i < 90; i++)
        {
            Thread.Sleep(1000);
            status = S(Parse(Get("/api/task?id=" + v.id + "&from=99999999")), "status");
            if (status != "running") break;
        }
        // Still running after 90 s: nothing is sent, and the message explains it.
        if (status == "running")
            return "Job #" + v.id + " \"" + v.title + "\": asked it to stop, but it did not stop within 90 seconds. Left it. If it never ends, only closing The Dog Pack frees it, and that stops every job.";
        // Any status other than "stopped", such as done or failed, means it ended by itself and is
        // not restarted.
        if (status != "stopped")
            return "Job #" + v.id + " \"" + v.title + "\": it finished by itself (" + status + "), so it was not restarted.";

        // v.detail supplies the reason the job was judged stuck.
        string msg = "The Dog Pack watchdog restarted you because you went silent. " + v.detail
            + " A command you were waiting on may have been lost: check its state before you rely on it, and do not start the same hang again. Continue from where you left off and finish the job.";
        if (v.unsent.Count > 0)
            msg += "\n\nThese messages were sent to you while you were silent and may never have reached you:\n" + string.Join("\n", v.unsent);
        // The same follow-up call PutBack uses to put a stopped job back in line.
        Post("/api/followup", Js().Serialize(new Dictionary<string, object> { { "id", v.id }, { "text", msg } }));
        return "Job #" + v.id + " \"" + v.title + "\": " + v.detail + " Restarted just this job on its own session.";
    }

    // ---------- the settings Dog Pack already keeps, read and changed --------

    static object Settings(Dictionary<string, object> st)
    {
        object s;
        st.TryGetValue("settings", out s);
        return s;
    }

    // /api/settings replaces the whole set at once, so a change to one has to be
    // sent with the rest: read from the server, altered, and sent back.
    static void SaveSlots(int n)
    {
        // Reads the current settings fresh, so only maxParallel changes.
        object s = Settings(Parse(Get("/api/state")));
        // on is true for anything but "off", so a missing key counts as on. verify, startBk,
        // bkLink and memory are true only for "on".
        Func<string, bool> on = k => S(s, k) != "off";
        Dictionary<string, object> b = new Dictionary<string, object>
        {
            { "mode", S(s, "mode") }, { "workspace", S(s, "workspace") },
            { "workerModel", S(s, "workerModel") }, { "dispatcherModel", S(s, "dispatcherModel") }, { "checkerModel", S(s, "checkerModel") },
            { "maxParallel", n }, { "claudePath", S(s, "claudePath") }, { "verify", S(s, "verify") == "on" }, { "startBk", S(s, "startBk") == "on" }, { "bkLink", S(s, "bkLink") == "on" }, { "memory", S(s, "memory") == "on" }, { "apiMode", S(s, "apiMode") }, { "autoUpdate", on("autoUpdate") }, { "keepAwake", on("keepAwake") },
            { "notify", on("notify") }, { "quinnDone", on("quinnDone") }, { "quinnVoice", S(s, "quinnVoice") }
        };
        Post("/api/settings", Js().Serialize(b));
    }

    // Starting a queued job now raises the count for a moment, so the job that
    // was waiting gets a slot at once. The queued jobs ahead of it are stopped
    // meanwhile, with their newest messages written to a file, and put back in
    // line afterwards. If that is interrupted, the next start of the watchdog
    // puts any job still stopped back in line from the file.
    static string Holding { get { return Path.Combine(DataDir, "holding.json"); } }

    /// <summary>
    /// Sends the saved text as a follow-up to a stopped job, which puts it back in line.
    /// </summary>
    static void PutBack(int id, string text)
    {
        Post("/api/followup", Js().Serialize(new Dictionary<string, object> { { "id", id }, { "text", text } }));
    }

    // Puts back in the line any job a previous Start Now left stopped. A clean
    // finish deletes the file, so anything still in it was interrupted.
    static void RestoreHeld()
    {
        if (!File.Exists(Holding)) return;
        try
        {
            foreach (KeyValuePair<string, object> kv in Parse(File.ReadAllText(Holding)))
            {
                int id = int.Parse(kv.Key);
                // Only jobs still stopped are put back; any that moved on are left as they are.
                string status = S(Parse(Get("/api/task?id=" + id + "&from=99999999")), "status");
                if (status != "stopped") continue;
                PutBack(id, kv.Value.ToString());
                Note("Job #" + id + " put back in line after an interrupted Start now.");
            }
            // The file is deleted only after every entry was handled. If anything throws, it stays
            // for the next start.
            File.Delete(Holding);
        }
        catch { }
    }

    /// <summary>
    /// Starts one queued job at once by briefly raising maxParallel and stopping the queued jobs
    /// ahead of it. Those jobs are put back afterwards with their latest messages, and the outcome
    /// is returned as text.
    /// </summary>
    static string StartNow(int id)
    {
        Dictionary<string, object> state = Parse(Get("/api/state"));
        List<object> tasks = L(state, "tasks").ToList();
        object job = tasks.FirstOrDefault(t => I(t, "id") == id);
        // Only a job that exists and is "queued" can be started.
        if (job == null || S(job, "status") != "queued")
            return "Job #" + id + " is not waiting in line, so nothing changed.";
        if (S(state, "health") != "ok")
            return "Claude is away right now, so job #" + id + " stays in line.";

        int running = tasks.Count(t => S(t, "status") == "running");
        // limit is 0 when settings or maxParallel are missing.
        int limit; Int32.TryParse(S(Settings(state), "maxParallel"), out limit);
        if (running >= HardMax)
            return "All " + HardMax + " slots are in use, and that is the most The Dog Pack allows. Job #" + id + " stays in line.";

        // Queued jobs listed before this one in the tasks order; they could otherwise take the
        // freed slot first.
        List<int> jumped = tasks.TakeWhile(t => I(t, "id") != id)
            .Where(t => S(t, "status") == "queued").Select(t => I(t, "id")).ToList();

        // The newest messages each one was sent, so it is whole when the job starts again.
        Dictionary<string, string> asked = new Dictionary<string, string>();
        foreach (int jid in jumped)
        {
            int at = I(Parse(Get("/api/task?id=" + jid + "&from=99999999")), "total");
            List<object> events = L(Parse(Get("/api/task?id=" + jid + "&from=" + Math.Max(0, at - 10))), "events").ToList();
            List<string> mine = new List<string>();
            // Collects the trailing "you" events of up to the last 10, oldest first, with a
            // leading "You: " or "Dispatch: " stripped.
            for (int i = events.Count - 1; i >= 0 && S(events[i], "kind") == "you"; i--)
                mine.Insert(0, Regex.Replace(S(events[i], "text"), @"^(You|Dispatch): ", ""));
            // A job with no such messages gets a plain instruction instead.
            asked[jid.ToString()] = mine.Count > 0 ? string.Join("\n\n", mine) : "Start this job now.";
        }
        // Written before anything is stopped, so if the watchdog dies mid-way, RestoreHeld can
        // still put these jobs back.
        File.WriteAllText(Holding, Js().Serialize(asked));

        int next = Math.Min(HardMax, Math.Max(limit, running + 1));
        string cleared = "";
        try
        {
            foreach (int jid in jumped) Post("/api/stop", Js().Serialize(new Dictionary<string, object> { { "id", jid } }));
            SaveSlots(next);
            // Polls every 250 ms, up to 20 times, which is about five seconds, for the job to
            // leave the queue.
            for (int i = 0; i < 20; i++)
            {
                cleared = S(Parse(Get("/api/task?id=" + id + "&from=99999999")), "status");
                if (cleared != "queued") break;
                Thread.Sleep(250);
            }
            // The user's limit is restored as soon as the job is seen to move, or the polling runs
            // out.
            if (next != limit) SaveSlots(limit);
        }
        finally
        {
            // In finally, so the jumped jobs return to the line even when a stop or settings call
            // threw.
            foreach (KeyValuePair<string, string> kv in asked) PutBack(int.Parse(kv.Key), kv.Value);
            File.Delete(Holding);
        }

        // Measured before the start: with limit 3 and 3 already running, the new job is one over.
        bool overCap = running >= limit;
        if (cleared != "running")
            return "Job #" + id + " did not start. It is still in line, and the jobs ahead of it are back too.";
        return "Job #" + id + " started now" + (overCap ? ", as one job over your limit of " + limit + ". No new job starts until the count is back under it." : ".")
            + (jumped.Count > 0 ? " " + Plural(jumped.Count, "job") + " ahead of it went straight back in line." : "");
    }

    // ---------- status -------------------------------------------------------

    static Dictionary<string, object> StatusObj(List<string> did)
    {
        List<string> log;
        lock (Log) log = Log.Skip(Math.Max(0, Log.Count - 30)).ToList();
        return new Dictionary<string, object>
        {
            { "at", LastLook.ToString("HH:mm:ss") }, { "auto", Auto }, { "minutes", Minutes }, { "workerMinutes", WorkerMinutes }, { "offline", Offline },
            { "summary", Summary }, { "stuck", Views.Count(v => v.stuck || v.state == "needs") },
            { "slots", Slots }, { "busy", Busy }, { "hardMax", HardMax },
            { "jobs", Views.Select(v => new Dictionary<string, object> {
                { "id", v.id }, { "title", v.title }, { "state", v.state }, { "label", v.label },
                { "detail", v.detail }, { "quiet", Math.Round(v.quiet) }, { "wake", v.wake }, { "running", v.running }, { "canStart", v.canStart }
            }).ToList() },
            { "did", did ?? new List<string>() },
            { "log", log }
        };
    }

    /// <summary>
    /// Serves on localhost at Port, handling each request on the thread pool. An error from
    /// GetContext ends the loop, and the listener with it.
    /// </summary>
    static void Serve()
    {
        HttpListener l = new HttpListener();
        l.Prefixes.Add("http://localhost:" + Port + "/");
        l.Start();
        while (true)
        {
            HttpListenerContext c;
            try { c = l.GetContext(); } catch { return; }
            ThreadPool.QueueUserWorkItem(_ =>
            {
                // Any unhandled error aborts that response only.
                try { Handle(c); }
                catch { try { c.Response.Abort(); } catch { } }
            });
        }
    }

    static void Handle(HttpListenerContext c)
    {
        HttpListenerRequest req = c.Request;
        string origin = req.Headers["Origin"] ?? "";
        string path = req.Url.AbsolutePath;
        // Only requests addressed to this port on localhost, and from the pack's own page if from a page at all.
        bool realm = (req.Headers["Host"] ?? "") == ("localhost:" + Port);
        if (!realm || (origin != "" && origin != Origin))
        {
            Reply(c, 403, "{\"error\":\"no\"}");
            return;
        }
        c.Response.Headers["Access-Control-Allow-Origin"] = Origin;
        c.Response.Headers["Vary"] = "Origin";

        // Preflight answers allow the two headers and methods the page uses.
        if (req.HttpMethod == "OPTIONS")
        {
            c.Response.Headers["Access-Control-Allow-Headers"] = "Content-Type, X-Dispatch";
            c.Response.Headers["Access-Control-Allow-Methods"] = "GET, POST";
            Reply(c, 204, "");
            return;
        }

        // Under Gate, so the status never mixes two looks.
        if (req.HttpMethod == "GET" && path == "/status")
        {
            lock (Gate) { Reply(c, 200, Js().Serialize(StatusObj(null))); }
            return;
        }

        // Every other route needs POST and an X-Dispatch header; any value is accepted.
        if (req.HttpMethod != "POST" || req.Headers["X-Dispatch"] == null)
        {
            Reply(c, 404, "{\"error\":\"no\"}");
            return;
        }

        if (path.StartsWith("/mic/"))
        {
            string body; using (StreamReader r = new StreamReader(req.InputStream, Encoding.UTF8)) body = r.ReadToEnd();
            // The path after "/mic/" and an integer "from" from the body are handed to
            // DictationMic.Do; an empty body is read as "{}".
            Reply(c, 200, Js().Serialize(DictationMic.Do(path.Substring(5), I(Parse(body == "" ? "{}" : body), "from"))));
            return;
        }

        // Runs a full tick on demand, with the same sleep check, and acts even when Auto is off.
        // It looks again after acting, so the reply shows the result.
        if (path == "/kick")
        {
            lock (Gate)
            {
                DateTime before = LastLook;
                if (before != DateTime.MinValue && (DateTime.Now - before).TotalSeconds > Math.Max(TickSec * 4, 180))
                    WokeUp();
                Look();
                List<string> did = Act();
                if (did.Count > 0) Look();
                Reply(c, 200, Js().Serialize(StatusObj(did)));
            }
            return;
        }

        if (path == "/slots" || path == "/start")
        {
            string body; using (StreamReader r = new StreamReader(req.InputStream, Encoding.UTF8)) body = r.ReadToEnd();
            Dictionary<string, object> f = Parse(body);
            List<string> did = new List<string>();
            lock (Gate)
            {
                if (path == "/slots")
                {
                    // Clamped to 1..HardMax: 12 becomes 8 and 0 becomes 1.
                    int n = Math.Max(1, Math.Min(HardMax, I(f, "slots")));
                    SaveSlots(n);
                    did.Add(Say("Workers at once set to " + n + "."));
                }
                else did.Add(Say(StartNow(I(f, "id"))));
                Look();
                Reply(c, 200, Js().Serialize(StatusObj(did)));
            }
            return;
        }

        // Wakes the one job asked for, if it is quiet or stuck and the watchdog
        // may still try it; every other job is left alone.
        if (path == "/wake")
        {
            string body; using (StreamReader r = new StreamReader(req.InputStream, Encoding.UTF8)) body = r.ReadToEnd();
            int id = I(Parse(body), "id");
            List<string> did;
            lock (Gate)
            {
                Look();
                // Only a job that can be woken or is already stuck qualifies.
                View v = Views.FirstOrDefault(x => x.id == id && (x.wake || x.stuck));
                // Forced stuck only while under MaxTries and past the cooldown since its last
                // kick.
                if (v != null && Tries(id).Count < MaxTries &&
                    (Tries(id).Count == 0 || (DateTime.Now - Tries(id).Last().at).TotalSeconds >= Cooldown))
                    v.stuck = true;
                // Clears every other stuck flag so Act touches only this job; with no match, all
                // are cleared and nothing is done.
                foreach (View other in Views) if (other != v) other.stuck = false; // only the one being acted on
                // Act still does nothing while the API is offline or health is not "ok".
                did = Act();
                if (did.Count == 0)
                    did.Add("Job #" + id + " was not kicked: it is moving again, or it was kicked a moment ago.");
                else Look();
                Reply(c, 200, Js().Serialize(StatusObj(did)));
            }
            return;
        }

        if (path == "/config")
        {
            string body; using (StreamReader r = new StreamReader(req.InputStream, Encoding.UTF8)) body = r.ReadToEnd();
            Dictionary<string, object> f = Parse(body);
            lock (Gate)
            {
                double n;
                if (f.ContainsKey("auto"))
                {
                    bool a = B(f, "auto");
                    if (a != Auto) { Auto = a; Note("Automatic turned " + (a ? "on." : "off.")); }
                }
                // Accepts 1 to 60 minutes and notes only an actual change; workerMinutes cannot be
                // set here.
                if (f.ContainsKey("minutes") && double.TryParse(S(f, "minutes"), out n) && n >= 1 && n <= 60 && n != Minutes)
                { Minutes = n; Note("Limit for an idle command set to " + n + " minutes."); }
                // Saves even when nothing changed, which also writes a --watch-only Auto off to
                // config.json.
                SaveConfig();
                Reply(c, 200, Js().Serialize(StatusObj(null)));
            }
            return;
        }

        Reply(c, 404, "{\"error\":\"no\"}");
    }

    /// <summary>
    /// A 204 is closed without a body; every other reply sends the UTF-8 bytes with their length.
    /// </summary>
    static void Reply(HttpListenerContext c, int code, string json)
    {
        byte[] b = Encoding.UTF8.GetBytes(json);
        c.Response.StatusCode = code;
        c.Response.ContentType = "application/json; charset=utf-8";
        c.Response.Headers["Cache-Control"] = "no-store";
        if (code != 204) { c.Response.ContentLength64 = b.Length; c.Response.OutputStream.Write(b, 0, b.Length); }
        c.Response.Close();
    }
}
