/*
 * Starts the built programs under mono in a throwaway home folder, talks to them over HTTP and
 * ends them when the test is over. Each Run gets its own Home, used as USERPROFILE and as the
 * working directory, and its own free ports. Start records each process it launches so that
 * Dispose can end it. Call is the one HTTP path the other helpers use; it turns a refused
 * connection into code 0, which Until treats as a plain not-yet while it polls.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using Xunit;

// The programs start as processes, one watchdog or Dog Pack at a time, so they
// never see each other's jobs.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Runs the built programs under Mono as their users do, in a home folder of its
// own, and ends every process it started, with all under it, by its id.
sealed class Run : IDisposable
{
    /// <summary>
    /// This is three folders above the test's base directory; the built programs are read from its
    /// out folder and the stub tools from stubs.
    /// </summary>
    public static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../.."));
    static readonly string Out = Path.Combine(Root, "out");
    static readonly string Stubs = Path.Combine(Root, "stubs");

    /// <summary>
    /// A new folder for every Run, so programs that keep their data under USERPROFILE never share
    /// it between tests.
    /// </summary>
    public readonly string Home = Path.Combine(Path.GetTempPath(), "dogpack-test-" + Guid.NewGuid().ToString("N"));
    public string Data { get { return Path.Combine(Home, ".dogpack", "watchdog"); } }
    public int Port, PackPort;
    readonly List<Process> started = new List<Process>();

    /// <summary>
    /// Data is created up front so tests can write config.json or holding.json before the watchdog
    /// starts.
    /// </summary>
    public Run() { Directory.CreateDirectory(Data); }

    /// <summary>
    /// Port 0 makes the OS choose a free port, and the listener is stopped again so the program
    /// being started can take that port.
    /// </summary>
    public static int FreePort()
    {
        TcpListener l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    public Process Start(string exe, string args, bool capture = false)
    {
        ProcessStartInfo si = new ProcessStartInfo("mono", "\"" + Path.Combine(Out, exe) + "\" " + args);
        si.UseShellExecute = false;
        si.RedirectStandardOutput = capture;
        si.WorkingDirectory = Home;
        si.EnvironmentVariables["USERPROFILE"] = Home;
        // The stubs folder comes first on PATH, so a program that starts taskkill by name gets the
        // stub's copy.
        si.EnvironmentVariables["PATH"] = Stubs + ":" + Environment.GetEnvironmentVariable("PATH");
        Process p = Process.Start(si);
        started.Add(p);
        return p;
    }

    // A job that keeps writing for a minute, with no command running.
    public static readonly string Thinking = string.Join("\\n", Enumerable.Repeat("think 1", 60));

    // The Dog Pack stand-in on a jobs file, written with ' for ".
    public void Pack(string jobs)
    {
        // Each Pack gets a fresh port. The jobs file is written with ' turned into ", and the call
        // returns once /api/state answers 200.
        PackPort = FreePort();
        File.WriteAllText(Path.Combine(Home, "jobs.json"), jobs.Replace('\'', '"'));
        Start("TheDogPack.exe", "jobs.json --port " + PackPort);
        Until(() => Call("GET", PackPort, "/api/state").Code == 200);
    }

    // The watchdog, with a config.json written first when one is given.
    public void Watchdog(string args, string config = null)
    {
        if (config != null) File.WriteAllText(Path.Combine(Data, "config.json"), config.Replace('\'', '"'));
        Port = FreePort();
        // With no Pack started, --api names a free port where nothing listens. Each call starts
        // another watchdog, and earlier ones keep running until Dispose.
        Start("watchdog.exe", "--port " + Port + " --api http://localhost:" + (PackPort > 0 ? PackPort : FreePort()) + " " + args);
        Until(() => Call("GET", Port, "/status").Code == 200);
    }

    public void End(Process p)
    {
        // A process that has already exited is not killed. WaitForExit runs either way, so the
        // process has ended before Dispose deletes Home.
        if (!p.HasExited)
            using (Process k = Process.Start(new ProcessStartInfo(Path.Combine(Stubs, "taskkill"), "/PID " + p.Id + " /T /F") { UseShellExecute = false }))
                k.WaitForExit();
        p.WaitForExit();
    }

    public void Dispose()
    {
        foreach (Process p in started) End(p);
        // An IOException leaves the folder behind instead of failing the test.
        try { Directory.Delete(Home, true); } catch (IOException) { }
    }

    public class Reply
    {
        public int Code;
        public string Body;
        public WebHeaderCollection Headers;
        /// <summary>
        /// The body is parsed again on every read, so a body that is not JSON throws here, not in
        /// Call.
        /// </summary>
        public Dictionary<string, object> Json { get { return Parse(Body); } }
    }

    public static Dictionary<string, object> Parse(string json)
    {
        return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(json);
    }

    /// <summary>
    /// The headers argument holds name and value pairs. Error statuses arrive as a WebException
    /// carrying a response and are returned with their code. With no response at all, as when
    /// nothing listens, Code is 0 and Body and Headers stay null.
    /// </summary>
    public static Reply Call(string method, int port, string path, string body = null, params string[] headers)
    {
        HttpWebRequest r = (HttpWebRequest)WebRequest.Create("http://localhost:" + port + path);
        r.Method = method;
        r.Proxy = null;
        for (int i = 0; i < headers.Length; i += 2) r.Headers[headers[i]] = headers[i + 1];
        if (body != null)
            using (Stream s = r.GetRequestStream()) { byte[] b = Encoding.UTF8.GetBytes(body); s.Write(b, 0, b.Length); }
        HttpWebResponse res;
        try { res = (HttpWebResponse)r.GetResponse(); }
        catch (WebException e) when (e.Response != null) { res = (HttpWebResponse)e.Response; }
        catch (WebException) { return new Reply { Code = 0 }; }
        using (res)
        using (StreamReader rd = new StreamReader(res.GetResponseStream()))
            return new Reply { Code = (int)res.StatusCode, Body = rd.ReadToEnd(), Headers = res.Headers };
    }

    // A POST to the watchdog, as the Dog Pack's page sends it.
    public Dictionary<string, object> Post(string path, string body = "{}")
    {
        Reply r = Call("POST", Port, path, body, "X-Dispatch", "1");
        Assert.Equal(200, r.Code);
        return r.Json;
    }

    // The one thing a POST says it did.
    public string Did(string path, string body = "{}")
    {
        // Single throws unless the reply lists exactly one thing done.
        return Strings(Post(path, body), "did").Single();
    }

    public Dictionary<string, object> Status() { return Call("GET", Port, "/status").Json; }

    public Dictionary<string, object> Task(int id) { return Call("GET", PackPort, "/api/task?id=" + id + "&from=0").Json; }

    public Dictionary<string, object> PackState() { return Call("GET", PackPort, "/api/state").Json; }

    public static List<Dictionary<string, object>> List(Dictionary<string, object> o, string key)
    {
        return ((IEnumerable)o[key]).Cast<Dictionary<string, object>>().ToList();
    }

    public static List<string> Strings(Dictionary<string, object> o, string key)
    {
        return ((IEnumerable)o[key]).Cast<string>().ToList();
    }

    // The watchdog's view of one job.
    public Dictionary<string, object> Job(int id)
    {
        // FirstOrDefault gives null when the watchdog lists no job with that id.
        return List(Status(), "jobs").FirstOrDefault(j => (int)j["id"] == id);
    }

    public string Ledger()
    {
        string f = Path.Combine(Data, "ledger.json");
        return File.Exists(f) ? File.ReadAllText(f) : "";
    }

    // A live process with USERPROFILE set to this run's home and this name, or 0.
    public int Find(string name)
    {
        // A process that ends or cannot be read during the scan throws and is skipped. The
        // USERPROFILE match keeps out processes that belong to other runs.
        foreach (string dir in Directory.GetDirectories("/proc"))
            try
            {
                if (File.ReadAllText(dir + "/comm").Trim() == name && Alive(int.Parse(Path.GetFileName(dir)))
                    && File.ReadAllText(dir + "/environ").Split('\0').Contains("USERPROFILE=" + Home))
                    return int.Parse(Path.GetFileName(dir));
            }
            catch (Exception) { }
        return 0;
    }

    public static bool Alive(int pid)
    {
        string stat = "/proc/" + pid + "/stat";
        // A zombie shows state Z after the closing parenthesis of its name, so a process that has
        // exited but not been reaped counts as dead.
        return File.Exists(stat) && !File.ReadAllText(stat).Contains(") Z ");
    }

    public static void Until(Func<bool> ok, double seconds = 30)
    {
        DateTime end = DateTime.Now.AddSeconds(seconds);
        while (true)
        {
            // An exception from ok counts as not yet until the deadline; after that the filter
            // lets it through, so the real failure is reported. Polling every 250 ms, the default
            // 30 s allows about 120 tries.
            try { if (ok()) return; } catch (Exception) when (DateTime.Now < end) { }
            if (DateTime.Now > end) throw new TimeoutException("Waited " + seconds + " s in vain.");
            Thread.Sleep(250);
        }
    }
}
