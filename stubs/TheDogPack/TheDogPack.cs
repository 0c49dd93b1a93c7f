// STAND-IN for The Dog Pack (TheDogPack.exe), the host program the watchdog
// guards; the real one is not on these machines. It runs the jobs of a jobs file,
// each queued one in line on a Claude worker (stubs/claude) started as its own
// child, and answers the calls of its API that watchdog.cs makes, and no more.
//   TheDogPack.exe JOBS.json [--port 4747]
// JOBS.json: {"health":"ok","settings":{...},"tasks":[{"title","text","status","check","checking","cwd"}]}
// A job's id is its place in the list, from 1. Its data folder is USERPROFILE/.dogpack,
// Claude's home USERPROFILE/.claude.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

class Job
{
    public int id;
    public string title, text, status, check, cwd, sid;
    public int told;   // how many of its events its workers have been given
    public bool checking;
    public List<Dictionary<string, object>> events = new List<Dictionary<string, object>>();
    public Process worker;
}

static class DogPack
{
    static readonly object Gate = new object();
    static readonly JavaScriptSerializer Js = new JavaScriptSerializer();
    static string Health = "ok", Data, ClaudeHome;
    static Dictionary<string, object> Settings = new Dictionary<string, object>();
    static readonly List<Job> Jobs = new List<Job>();
    static readonly List<Job> Line = new List<Job>();

    static int Main(string[] a)
    {
        string file = null;
        int port = 4747;
        for (int i = 0; i < a.Length; i++)
        {
            if (a[i] == "--port") port = int.Parse(a[++i]);
            else file = a[i];
        }
        string home = Environment.GetEnvironmentVariable("USERPROFILE");
        Data = Path.Combine(home, ".dogpack");
        ClaudeHome = Path.Combine(home, ".claude");
        Directory.CreateDirectory(Data);
        File.WriteAllText(Path.Combine(Data, "worker.md"), "You are a Dog Pack worker. Do the job you are given.\n");

        Dictionary<string, object> all = Js.Deserialize<Dictionary<string, object>>(File.ReadAllText(file));
        if (all.ContainsKey("health")) Health = all["health"].ToString();
        if (all.ContainsKey("settings")) Settings = Switches((Dictionary<string, object>)all["settings"]);
        if (!Settings.ContainsKey("maxParallel")) Settings["maxParallel"] = 1;
        foreach (Dictionary<string, object> t in (System.Collections.IEnumerable)all["tasks"])
        {
            Job j = new Job
            {
                id = Jobs.Count + 1, title = Str(t, "title"), text = Str(t, "text"), status = Str(t, "status"),
                check = Str(t, "check"), cwd = Str(t, "cwd"), checking = Str(t, "checking").ToLowerInvariant() == "true"
            };
            if (j.status == "") j.status = "queued";
            if (j.cwd == "") j.cwd = Directory.GetCurrentDirectory();
            j.events.Add(Event("you", j.text));
            Jobs.Add(j);
            if (j.status == "queued") Line.Add(j);
        }

        HttpListener l = new HttpListener();
        l.Prefixes.Add("http://localhost:" + port + "/");
        l.Start();
        lock (Gate) Schedule();
        while (true)
        {
            HttpListenerContext c = l.GetContext();
            try { lock (Gate) Handle(c); }
            catch (Exception e) { Reply(c, 500, new Dictionary<string, object> { { "error", e.Message } }); }
        }
    }

    static string Str(Dictionary<string, object> d, string k)
    {
        object v;
        return d.TryGetValue(k, out v) && v != null ? v.ToString() : "";
    }

    // The Dog Pack keeps its switches as "on" and "off".
    static Dictionary<string, object> Switches(Dictionary<string, object> s)
    {
        return s.ToDictionary(kv => kv.Key, kv => kv.Value is bool ? ((bool)kv.Value ? "on" : "off") : kv.Value);
    }

    static Dictionary<string, object> Event(string kind, string text)
    {
        return new Dictionary<string, object> { { "kind", kind }, { "text", text }, { "time", DateTime.Now.ToString("HH:mm:ss") } };
    }

    static void Handle(HttpListenerContext c)
    {
        string path = c.Request.Url.AbsolutePath;
        if (c.Request.HttpMethod == "GET" && path == "/api/state")
        {
            Reply(c, 200, new Dictionary<string, object>
            {
                { "health", Health }, { "settings", Settings },
                { "tasks", Jobs.Select(j => new Dictionary<string, object> {
                    { "id", j.id }, { "title", j.title }, { "status", j.status }, { "check", j.check }, { "checking", j.checking } }).ToList() }
            });
            return;
        }
        if (c.Request.HttpMethod == "GET" && path == "/api/task")
        {
            Job j = Find(c.Request.QueryString["id"]);
            int from; int.TryParse(c.Request.QueryString["from"], out from);
            Reply(c, 200, new Dictionary<string, object>
            {
                { "status", j.status }, { "checking", j.checking }, { "cwd", j.cwd }, { "total", j.events.Count },
                { "events", j.events.Skip(Math.Max(0, from)).ToList() }
            });
            return;
        }
        if (c.Request.HttpMethod != "POST") { Reply(c, 404, new Dictionary<string, object> { { "error", "no" } }); return; }

        Dictionary<string, object> body;
        using (StreamReader r = new StreamReader(c.Request.InputStream, Encoding.UTF8))
            body = Js.Deserialize<Dictionary<string, object>>(r.ReadToEnd());
        if (path == "/api/settings") Settings = Switches(body);
        else
        {
            Job j = Find(Str(body, "id"));
            if (path == "/api/stop")
            {
                if (j.status == "running" && j.worker != null) EndWorker(j);
                Line.Remove(j);
                j.status = "stopped";
            }
            else if (path == "/api/followup")
            {
                j.events.Add(Event("you", (c.Request.Headers["X-Dispatch"] != null ? "Dispatch: " : "You: ") + Str(body, "text")));
                if (j.status != "running" && !Line.Contains(j)) { j.status = "queued"; Line.Add(j); }
            }
            else { Reply(c, 404, new Dictionary<string, object> { { "error", "no" } }); return; }
        }
        Schedule();
        Reply(c, 200, new Dictionary<string, object> { { "ok", true } });
    }

    static Job Find(string id)
    {
        return Jobs.First(j => j.id.ToString() == id);
    }

    // Queued jobs start in line order while fewer than maxParallel run.
    static void Schedule()
    {
        int max = Convert.ToInt32(Settings["maxParallel"]);
        while (Line.Count > 0 && Jobs.Count(j => j.status == "running") < max)
        {
            Job j = Line[0];
            Line.RemoveAt(0);
            Start(j);
        }
    }

    static void Start(Job j)
    {
        j.status = "running";
        if (j.sid == null) j.sid = Guid.NewGuid().ToString();
        File.WriteAllText(Path.Combine(Data, "state.json"), Js.Serialize(new Dictionary<string, object>
            { { "jobs", Jobs.Where(x => x.sid != null).Select(x => new Dictionary<string, object> { { "id", x.id }, { "sid", x.sid } }).ToList() } }));
        string dir = Path.Combine(ClaudeHome, "projects", Regex.Replace(j.cwd, "[^A-Za-z0-9]", "-"));
        Directory.CreateDirectory(dir);

        // The prompt is its newest messages: those no worker of it was given yet.
        List<string> told = j.events.Skip(j.told).Where(e => (string)e["kind"] == "you")
            .Select(e => Regex.Replace((string)e["text"], "^(You|Dispatch): ", "")).ToList();
        j.told = j.events.Count;

        ProcessStartInfo si = new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "claude.exe"),
            "--system-prompt-file \"" + Path.Combine(Data, "worker.md") + "\" --session-id " + j.sid
            + " --transcript \"" + Path.Combine(dir, j.sid + ".jsonl") + "\"");
        si.UseShellExecute = false;
        si.RedirectStandardInput = true;
        si.RedirectStandardOutput = true;
        si.StandardOutputEncoding = Encoding.UTF8;
        if (Directory.Exists(j.cwd)) si.WorkingDirectory = j.cwd;
        Process p = Process.Start(si);
        j.worker = p;
        p.StandardInput.Write(string.Join("\n", told));
        p.StandardInput.Close();
        new Thread(() => Watch(j, p)) { IsBackground = true }.Start();
    }

    // Each line the worker writes out is an event; its end settles the job.
    static void Watch(Job j, Process p)
    {
        string line;
        while ((line = p.StandardOutput.ReadLine()) != null)
            lock (Gate) j.events.Add(Event("worker", line));
        p.WaitForExit();
        lock (Gate)
        {
            if (j.worker != p) return;   // stopped, and perhaps started again since
            j.worker = null;
            j.status = p.ExitCode == 0 ? "done" : "failed";
            Schedule();
        }
    }

    static void EndWorker(Job j)
    {
        Process p = j.worker;
        j.worker = null;
        using (Process k = Process.Start(new ProcessStartInfo("taskkill", "/PID " + p.Id + " /T /F") { UseShellExecute = false }))
            k.WaitForExit();
    }

    static void Reply(HttpListenerContext c, int code, object o)
    {
        byte[] b = Encoding.UTF8.GetBytes(Js.Serialize(o));
        c.Response.StatusCode = code;
        c.Response.ContentType = "application/json; charset=utf-8";
        c.Response.ContentLength64 = b.Length;
        c.Response.OutputStream.Write(b, 0, b.Length);
        c.Response.Close();
    }
}
