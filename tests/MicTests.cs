using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

// Job 8: the microphone, on the speech engine stand-in that hears a file's lines.
public class MicTests
{
    static string Engine = Path.Combine(Run.Root, "out", "WindowsDictation.exe");

    static string Finals(Dictionary<string, object> mic)
    {
        return string.Join("|", Run.Strings(mic, "finals"));
    }

    [Fact]
    public void HearsTheLinesUntilStoppedOrNobodyAsks()
    {
        using (Run run = new Run())
        {
            string phrases = Path.Combine(run.Home, "phrases.txt");
            File.WriteAllText(phrases, "hello there world\nsay \"quoted\" \u00e9\n");
            run.Watchdog("--mic-engine \"" + Engine + "\" --mic-args \"" + phrases + "\"");
            run.Post("/mic/start");
            Run.Until(() => (int)run.Post("/mic/status")["total"] == 2);
            var mic = run.Post("/mic/status");
            Assert.Equal("listening", mic["state"]);
            Assert.Equal("phrases.txt", mic["device"]);
            Assert.Equal("hello there world|say \"quoted\" \u00e9", Finals(mic));
            // The from value skips that many finals, so only the second one comes back.
            Assert.Equal("say \"quoted\" \u00e9", Finals(run.Post("/mic/status", "{\"from\":1}")));

            // Started again while the engine hands over the last words: those stay
            // with the old dictation, and the new one begins once it has stopped.
            File.AppendAllText(phrases, "late words\n");
            run.Post("/mic/stop");
            Assert.Equal("finishing", run.Post("/mic/start")["state"]);
            // The total keeps counting across dictations: the late line makes it 3 while the
            // session moves on to 2.
            Run.Until(() => (int)(mic = run.Post("/mic/status"))["session"] == 2 && (int)mic["total"] == 3);
            Assert.Equal("hello there world|say \"quoted\" \u00e9|late words", Finals(mic));
            Assert.Equal("listening", mic["state"]);

            run.Post("/mic/stop");
            Run.Until(() => run.Post("/mic/status")["state"].Equals("off"));
            Assert.Equal(3, run.Post("/mic/status")["total"]);

            run.Post("/mic/start");
            Run.Until(() => run.Post("/mic/status")["state"].Equals("listening"));
            // Only /status is polled here, not /mic/status, and the watchdog is expected to turn
            // the mic off by itself and log why.
            Run.Until(() => Run.Strings(run.Status(), "log").Any(l => l.EndsWith("Mic turned off: the screen went away.")));
            Run.Until(() => run.Post("/mic/status")["state"].Equals("off"));
        }
    }

    [Fact]
    public void SaysWhatIsWrong()
    {
        using (Run run = new Run())
        {
            run.Watchdog("--mic-engine /nowhere/WindowsDictation.exe");
            var mic = run.Post("/mic/start");
            Assert.Equal("off", mic["state"]);
            Assert.Equal("The mic uses Mouthpiece's speech engine, and it is not installed on this PC.", mic["problem"]);
            Assert.Equal("no", run.Post("/mic/other")["error"]);

            run.Watchdog("--mic-engine \"" + Engine + "\" --mic-args /nowhere/phrases.txt");
            run.Post("/mic/start");
            Run.Until(() => run.Post("/mic/status")["problem"].Equals("Windows has no microphone turned on."));
            Assert.Equal("off", run.Post("/mic/status")["state"]);
        }
    }
}
