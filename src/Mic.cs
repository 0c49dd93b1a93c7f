using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

/* The microphone.
 *
 * Mouthpiece's speech engine listens to the microphone and writes out the
 * words it has heard. This keeps that engine running when Mouthpiece is open,
 * so the microphone button can start and stop listening at once instead of
 * starting the engine each time.
 *
 * The engine itself is the WindowsDictation.exe file that already comes with
 * Mouthpiece. Watchdog does not contain its own speech code; it only runs that
 * file and listens to what it says.
 *
 * The engine keeps the microphone open, and something that keeps the microphone
 * open is something people are cagey about finding on their computer, so it
 * comes with two ways of turning itself off: when the screen goes away, and
 * after it has been on for longer than is plausible. A microphone button still
 * on an hour later would be worse than one that has gone out. */
static class DictationMic
{
    /* The listener the pilot started the mic from must still be there. */
    public static double ScreenGone = 12;

    /* No one is dictating for fifteen minutes at a time. */
    public static double MaxListen = 15 * 60;

    /* A fast start needs a live engine, but do not keep a microphone process
     * running forever after the pilot has taken a break. */
    public static double IdleExit = 10 * 60;

    /* If the pilot stops dictation, wait this long for the engine's last spoken
     * words before letting go. */
    public static double FinishLimit = 60;

    public static string Engine = "";
    public static string EngineArgs = "";
    public static Action<string> Note = delegate(string t) { };

    static readonly object Lk = new object();

    static Process P;
    static bool Ready;

    static string State = "off";
    static string Partial = "";
    static string Device = "";
    static string Problem = "";
    static List<string> Finals = new List<string>();

    /* When anything last happened. For the off/on minder below; the state's own
     * clock is the Since further down. */
    static DateTime LastUse = DateTime.Now;

    /* Whether the pilot still wants the microphone on. The engine may still be
     * getting ready, so Start and Stop record the wish, and the engine is told
     * when it reports ready, listening or stopped. */
    static bool Want;

    /* Counts the dictations, so the page can tell a new one from an earlier
     * one. */
    static int Session;

    /* When the page last asked anything. */
    static DateTime LastAsk = DateTime.Now;
    static DateTime Since = DateTime.Now;

    /* The last time the microphone picked up anything at all. If the engine has
     * run for a while and none is coming, the device is probably what is wrong -
     * and that is what to say, rather than that someone has not spoken. */
    static DateTime LastSound = DateTime.Now;

    static Thread Minder;

    /* What the page asks. 'from' is how many words it already has. */
    public static Dictionary<string, Object> Do(string what, int from)
    {
        lock (Lk)
        {
            // The minder is started once, on the first request, inside the lock.
            if (Minder == null)
            {
                Minder = new Thread(Mind);
                Minder.IsBackground = true;   /* do not hold the program open */
                Minder.Start();
            }

            LastAsk = DateTime.Now;

            if (what == "start") Start();
            else if (what == "stop") Stop();
            else if (what != "status") return new Dictionary<string, Object>
            {
                { "error", "no" }
            };

            var more = new List<string>();
            // A negative 'from' counts as 0. A 'from' at or past the end gives an empty list. A
            // page whose count belongs to an older session can tell by the session number.
            for (int i = Math.Max(0, from); i < Finals.Count; i++) more.Add(Finals[i]);

            return new Dictionary<string, Object>
            {
                { "state", State },
                { "session", Session },
                { "total", Finals.Count },
                { "finals", more },
                { "partial", Partial },
                { "device", Device },
                { "problem", Problem },
                { "quiet", State == "listening" ? Math.Round((DateTime.Now - LastSound).TotalSeconds) : 0 }
            };
        }
    }

    static void Start()
    {
        if (State == "loading" || State == "listening") return;

        /* The engine is still handing over the last dictation's words; the new
         * one begins when it has stopped. */
        if (State == "finishing") { Want = true; return; }

        /* Words left from an earlier time are put aside, not given to a new
         * dictation. */
        Session++;
        Finals = new List<string>();
        Partial = "";
        Problem = "";
        Device = "";
        State = "loading";
        // The quiet count starts from now and not from the last dictation.
        Since = LastSound = DateTime.Now;
        Want = true;

        /* An engine that is already running and ready only needs to be told. */
        if (P != null && Ready) { Tell("start"); return; }

        // The engine has been launched but is not ready yet. Want is true, so the "ready" message
        // will send the start.
        if (P != null) return;

        if (Updating())
        {
            Fail("Mouthpiece is being updated, so the mic cannot start yet. Try again when it has finished.");
            return;
        }

        // If LOCALAPPDATA is unset, the path becomes relative to the current directory.
        string prog = Engine != "" ? Engine
            : Path.Combine(Environment.GetEnvironmentVariable("LOCALAPPDATA") ?? "",
                           "Mouthpiece\\resources\\WindowsDictation.exe");
        if (!File.Exists(prog))
        {
            Fail("The mic uses Mouthpiece's speech engine, and it is not installed on this PC.");
            return;
        }

        try
        {
            var info = new ProcessStartInfo(prog, EngineArgs);
            info.UseShellExecute = false;
            info.CreateNoWindow = true;
            info.RedirectStandardInput = true;
            info.RedirectStandardOutput = true;
            info.RedirectStandardError = true;
            // The engine's output is decoded with the console's OEM code page of the current
            // culture.
            info.StandardOutputEncoding = Encoding.GetEncoding(CultureInfo.CurrentCulture.TextInfo.OEMCodePage);
            info.WorkingDirectory = Path.GetDirectoryName(prog) ?? "";

            /* Keep our own reference. Minder may clear P to let the engine go,
             * and the reader thread must not then be mistaken for the current
             * engine and report a stop the pilot did not ask for. */
            var p = Process.Start(info);
            P = p;
            Ready = false;

            /* Anything the engine writes to the other place is of no interest.
             * Left unread, it could wait where the talk to it is coming from. */
            p.ErrorDataReceived += delegate(Object s, DataReceivedEventArgs d) { };
            p.BeginErrorReadLine();
            // ReadLine blocks, so the engine is read on its own thread. That thread takes the lock
            // only for each line.
            new Thread(delegate() { Read(p); }) { IsBackground = true }.Start();
        }
        catch (Exception e)
        {
            P = null;
            Fail("The speech engine would not start: " + e.Message);
        }
    }

    /* The engine hands over the last of what the pilot said, and only then is
     * it finished. */
    static void Stop()
    {
        Want = false;

        if (State == "listening")
        {
            State = "finishing";
            Since = DateTime.Now;
            Tell("stop");
        }
        else if (State == "loading")
        {
            // The engine is not told anything here. If it still reports listening, the listening
            // branch of On stops it.
            State = "off";
            LastUse = DateTime.Now;
        }
    }

    static void Tell(string word)
    {
        try
        {
            // Any failure to write is ignored. When the engine has gone, the reader thread reports
            // it.
            P.StandardInput.WriteLine(word);
            P.StandardInput.Flush();
        }
        catch { }
    }

    static void Fail(string text)
    {
        Problem = text;
        State = "off";
        Want = false;
        LastUse = DateTime.Now;
        Note("Mic problem: " + text);
    }

    static void Read(Process p)
    {
        var json = new JavaScriptSerializer();
        string line;

        try
        {
            while ((line = p.StandardOutput.ReadLine()) != null)
            {
                Dictionary<string, Object> o;
                try { o = json.Deserialize<Dictionary<string, Object>>(line); }
                catch { continue; }                 /* not ours - ignore it */
                if (o == null || !o.ContainsKey("type")) continue;

                // Only the current engine may change the state. A reader left over from an engine
                // that was let go or killed has P != p, and its lines are dropped.
                lock (Lk) { if (P == p) On(o); }
            }
        }
        catch { }

        lock (Lk)
        {
            // LetGo and Kill clear P before the engine exits, so an exit they caused is not
            // reported as a failure.
            if (P != p) return;                    /* this engine was told to go */
            P = null;
            Ready = false;
            /* It left without being asked, so the microphone is not on any more
             * even if for a moment the pilot's page still thinks it is. */
            if (State != "off") Fail("The speech engine stopped while the mic was on.");
        }
    }

    static string Text(Dictionary<string, Object> o, string k)
    {
        Object v;
        return o.TryGetValue(k, out v) && v != null ? v.ToString() : "";
    }

    static void On(Dictionary<string, Object> o)
    {
        string type = Text(o, "type");

        if (type == "ready")
        {
            Ready = true;
            if (Want) Tell("start");
        }
        else if (type == "listening")
        {
            // A Stop during loading only set the state to off. The engine started anyway, so it is
            // told to stop, and its "stopped" is waited for as with any other finish.
            if (!Want) { State = "finishing"; Since = DateTime.Now; Tell("stop"); }
            else { State = "listening"; Since = LastSound = DateTime.Now; }
        }
        else if (type == "level")
        {
            int level;
            if (int.TryParse(Text(o, "level"), out level) && level > 1)
                LastSound = DateTime.Now;
        }
        else if (type == "notice")
        {
            string t = Text(o, "message");
            // The prefix "Using microphone: " is 18 characters long, so Substring(18) keeps only
            // the device name that follows it.
            if (t.StartsWith("Using microphone: ")) Device = t.Substring(18);
        }
        else if (type == "speech")
        {
            // The serializer may hand back a bool, whose ToString gives "True". Lowering it
            // matches both that and the string "true".
            if (Text(o, "isFinal").ToLowerInvariant() == "true") { Finals.Add(Text(o, "text")); Partial = ""; }
            else Partial = Text(o, "text");
        }
        else if (type == "stopped")
        {
            /* Whatever had not yet been heard is not wanted: the pilot asked to
             * stop. */
            Partial = "";
            State = "off";
            LastUse = DateTime.Now;
            // Want is true only if Start was called during finishing. From off, Start reuses the
            // running, ready engine with a new session.
            if (Want) Start();                  /* started again while finishing */
        }
        else if (type == "error")
        {
            string msg = Text(o, "message");
            /* One line of it is enough to know what to tell the pilot; the rest
             * is stack to read while fixing it. */
            string first = msg.Split('\n')[0].Trim();
            Fail(msg.Contains("No Windows microphone")
                ? "Windows has no microphone turned on."
                : "The speech engine reported: " + first);
            // Fail has already set the message. Clearing P here keeps the reader from replacing it
            // with "stopped while the mic was on".
            Kill();
        }
    }

    /* Whether a Mouthpiece setup is running. The engine is a Mouthpiece file,
     * so holding it open would get in the way of the update. */
    static bool Updating()
    {
        foreach (var p in Process.GetProcesses())
        {
            try
            {
                if (p.ProcessName.StartsWith("Mouthpiece", StringComparison.OrdinalIgnoreCase)
                    && p.ProcessName.IndexOf("setup", StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
            }
            catch { }
            finally { p.Dispose(); }
        }
        return false;
    }

    /* Ask the engine to finish and go, and forget it. A few seconds later the
     * thing is removed whatever it is doing - a microphone connection is not
     * something to leave behind. */
    static void LetGo()
    {
        var p = P;
        Tell("exit");
        // P is cleared at once, so a Start in the next five seconds launches a fresh engine rather
        // than talking to this one.
        P = null;
        Ready = false;

        ThreadPool.QueueUserWorkItem(delegate(Object _)
        {
            // After 5000 ms the engine is killed whether or not it has exited.
            try { if (!p.WaitForExit(5000)) p.Kill(); } catch { }
        });
    }

    static void Kill()
    {
        var p = P;
        P = null;
        Ready = false;
        try { if (p != null) p.Kill(); } catch { }
    }

    /* A mic nothing is asking for any more, and one that has been on for too
     * long. */
    static void Mind()
    {
        while (true)
        {
            Thread.Sleep(1000);

            lock (Lk)
            {
                DateTime now = DateTime.Now;

                // Every Do call resets LastAsk, so a page that keeps polling keeps the mic on.
                // Twelve seconds without a poll turns it off.
                if ((State == "listening" || State == "loading") && (now - LastAsk).TotalSeconds > ScreenGone)
                {
                    Stop();
                    Note("Mic turned off: the screen went away.");
                    // Only one action is taken per pass. The next check comes a second later,
                    // against the new state.
                    continue;   /* the state has changed above - look again from the top */
                }

                if (State == "listening" && (now - Since).TotalSeconds > MaxListen)
                {
                    Stop();
                    // This is set after Stop, which leaves Problem as it is. With MaxListen at 900
                    // seconds, it reads "15 minutes".
                    Problem = "The mic turned itself off after " + Math.Round(MaxListen / 60) + " minutes.";
                    Note("Mic turned off: on for too long.");
                    continue;
                }

                /* The engine has been told to hand over the last words and has
                 * not done so in time. */
                if (State == "finishing" && (now - Since).TotalSeconds > FinishLimit)
                {
                    // Kill comes first so that P is already null when the reader thread sees the
                    // exit. It then returns quietly instead of putting its own message over this
                    // one.
                    Kill();
                    Fail("The speech engine took too long to finish, so the last words may be missing.");
                    continue;
                }

                // LastUse is set whenever the state becomes off. The engine leaves after IdleExit,
                // 600 seconds, of being off.
                if (State == "off" && P != null && (now - LastUse).TotalSeconds > IdleExit)
                {
                    LetGo();
                    continue;
                }

                // The process list is only read while an engine is running. A finishing engine is
                // left to finish, and the next pass lets it go once it is off.
                if (P != null && Updating())
                {
                    /* Never take the words out from under the pilot - stop it
                     * properly, and let go of it once it is off. */
                    if (State == "listening" || State == "loading")
                    {
                        Stop();
                        Problem = "Mouthpiece is being updated, so the mic turned off.";
                    }
                    else if (State == "off")
                    {
                        LetGo();
                        Note("Mic engine let go for a Mouthpiece update.");
                    }
                }
            }
        }
    }
}
