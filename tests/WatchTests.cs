/*
 * Runs end-to-end tests in which the Run helper starts a job server seeded with tasks as JSON,
 * then launches the watchdog with fast timing flags and per-test thresholds. Each test polls with
 * Run.Until until the watchdog has classified or acted on a job. It then checks the task status,
 * events, ledger text or the watchdog's reply to an action endpoint. The tests cover labels and
 * summaries, ending hung commands, restarting silent jobs, the hourly restart limit, the pause
 * while Claude is away, and manual kick and wake.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

// Jobs 1 to 4: watching the Dog Pack stand-in's jobs, and kicking the stuck ones.
public class WatchTests
{
    /// <summary>
    /// Shared timing flags so checks start at once and repeat quickly; tests add others such as
    /// --watch-only before them.
    /// </summary>
    const string Fast = "--tick 1 --warmup 0 --cooldown 5";

    /// <summary>
    /// Flattens the jobs list into "id:label" pairs joined by "|", for example "1:Moving|2:Waiting
    /// on a timer", so the order and every label are compared in one string.
    /// </summary>
    static string Labels(Dictionary<string, object> status)
    {
        return string.Join("|", Run.List(status, "jobs").Select(j => j["id"] + ":" + j["label"]));
    }

    [Fact]
    public void GivesEveryJobAStateAndASummary()
    {
        using (Run run = new Run())
        {
            run.Pack(@"{'settings':{'maxParallel':3},'tasks':[{'title':'moving','text':'" + Run.Thinking + @"'},
                {'title':'timer','text':'run sleep 600'},{'title':'checking','text':'x','status':'running','checking':true},
                {'title':'queued','text':'x'},{'title':'stopped','text':'x','status':'stopped'},
                {'title':'failed','text':'x','status':'failed'},{'title':'paused','text':'x','status':'paused'}]}");
            run.Watchdog("--watch-only " + Fast, "{'minutes':0.2,'workerMinutes':1}");
            // Waits for job 2's label first, so the whole list is not compared before the sleep
            // command has been seen.
            Run.Until(() => (string)run.Job(2)["label"] == "Waiting on a timer");
            // With maxParallel 3, job 4 is expected to wait for a worker. The summary counts the
            // first two jobs as moving.
            string expected = "1:Moving|2:Waiting on a timer|3:Being checked|4:Waiting for a free worker|5:Stopped, left alone|6:Failed, left alone|7:Waiting for Claude";
            Assert.Equal(expected, Labels(run.Status()));
            Assert.Equal("2 jobs moving, 0 stuck.", run.Status()["summary"]);

            // A one-shot run against the same API must print the same labels and summary, so
            // --once and the running watchdog agree.
            var once = run.Start("watchdog.exe", "--once --tick 7 --warmup 0 --api http://localhost:" + run.PackPort, true);
            var printed = Run.Parse(once.StandardOutput.ReadToEnd());
            Assert.Equal(expected, Labels(printed));
            Assert.Equal("2 jobs moving, 0 stuck.", printed["summary"]);
        }
    }

    [Fact]
    public void EndsAHungCommandAndTheJobCarriesOn()
    {
        using (Run run = new Run())
        {
            run.Pack(@"{'tasks':[{'title':'hung','text':'run tail -f /dev/null\nhello'}]}");
            int tail = 0;
            // Captures the tail process id before the watchdog starts, retrying while Find returns
            // 0, so its death can be checked later.
            Run.Until(() => (tail = run.Find("tail")) != 0);
            run.Watchdog(Fast, "{'minutes':0.1,'workerMinutes':0.5}");
            Run.Until(() => (string)run.Task(1)["status"] == "done");
            Assert.False(Run.Alive(tail));
            Assert.Contains("stopped the hung command", run.Ledger());
            // The last event being "hello" shows that only the command was ended and the task ran
            // its next line.
            Assert.Equal("hello", Run.List(run.Task(1), "events").Last()["text"]);
        }
    }

    [Fact]
    public void RestartsASilentJobWithWhatItMissed()
    {
        using (Run run = new Run())
        {
            run.Pack(@"{'tasks':[{'title':'silent','text':'starting\nthink 600'}]}");
            run.Watchdog(Fast, "{'minutes':0.1,'workerMinutes':0.2}");
            Run.Until(() => (int)run.Task(1)["total"] == 2);   // it said "starting"
            // The follow-up is posted while the job is silent, so the restart message must repeat
            // it as possibly missed.
            Run.Call("POST", run.PackPort, "/api/followup", "{\"id\":1,\"text\":\"are you there?\"}");
            Run.Until(() => run.Ledger().Contains("restarted it"), 60);
            Run.Until(() => (string)run.Task(1)["status"] == "done");
            string restart = Run.List(run.Task(1), "events").Select(e => (string)e["text"])
                .Single(t => t.StartsWith("Dispatch: The Dog Pack watchdog restarted you because you went silent."));
            Assert.EndsWith("may never have reached you:\nYou: are you there?", restart);
        }
    }

    [Fact]
    public void LeavesAJobKickedThreeTimesThisHourToYou()
    {
        using (Run run = new Run())
        {
            // Three restarts ten minutes old fall inside the last hour, so a fourth must not
            // happen.
            string at = DateTime.Now.AddMinutes(-10).ToString("o");
            File.WriteAllText(Path.Combine(run.Data, "ledger.json"),
                "{\"1\":[" + string.Join(",", Enumerable.Repeat("{\"at\":\"" + at + "\",\"kind\":\"restarted it\"}", 3)) + "]}");
            run.Pack(@"{'tasks':[{'title':'silent','text':'think 600'}]}");
            run.Watchdog(Fast, "{'minutes':0.1,'workerMinutes':0.1}");
            Run.Until(() => (string)run.Job(1)["label"] == "Needs you");
            // The pause gives the watchdog several ticks to act wrongly. The status, event total
            // and exactly three ledger entries (pieces minus one) show it did not.
            Thread.Sleep(2000);
            Assert.Equal("running", run.Task(1)["status"]);
            Assert.Equal(1, run.Task(1)["total"]);
            Assert.Equal(3, run.Ledger().Split(new[] { "restarted it" }, StringSplitOptions.None).Length - 1);
        }
    }

    [Fact]
    public void NothingIsKickedOrStartedWhileClaudeIsAway()
    {
        using (Run run = new Run())
        {
            run.Pack(@"{'health':'away','tasks':[{'title':'silent','text':'think 600'},{'title':'queued','text':'x'}]}");
            run.Watchdog(Fast, "{'minutes':0.1,'workerMinutes':0.1}");
            Run.Until(() => run.Job(1)["state"].Equals("stuck"));
            Thread.Sleep(2000);
            Assert.EndsWith("Claude is away right now, so nothing will be kicked until it is back.", (string)run.Status()["summary"]);
            // An empty ledger shows no kick was recorded even though job 1 is stuck.
            Assert.Equal("", run.Ledger());
            Assert.Equal("Claude is away right now, so job #2 stays in line.", run.Did("/start", "{\"id\":2}"));
            Assert.Equal("running", run.Task(1)["status"]);
            Assert.Equal("queued", run.Task(2)["status"]);
        }
    }

    [Fact]
    public void KickNowActsAtOnceWithAutomaticOff()
    {
        using (Run run = new Run())
        {
            run.Pack(@"{'tasks':[{'title':'reads','text':'run cat'}]}");
            // In --watch-only mode nothing is kicked automatically, so the ledger entry can only
            // come from the /kick call.
            run.Watchdog("--watch-only " + Fast, "{'minutes':0.1}");
            Run.Until(() => run.Job(1)["state"].Equals("stuck"));
            string did = run.Did("/kick");
            Assert.StartsWith("Job #1 \"reads\": No output for under a minute, and its command is doing nothing", did);
            Assert.Contains("Stopped only that command (sh ", did);
            Assert.Contains("stopped the hung command", run.Ledger());
        }
    }

    [Fact]
    public void WakesOnlyAQuietJob()
    {
        using (Run run = new Run())
        {
            run.Pack(@"{'settings':{'maxParallel':2},'tasks':[{'title':'reads','text':'run cat\nbye'},{'title':'moving','text':'" + Run.Thinking + "'}]}");
            run.Watchdog("--watch-only " + Fast, "{'minutes':0.2,'workerMinutes':1}");
            Run.Until(() => run.Job(1)["state"].Equals("quiet"));
            // Job 2 keeps printing, so waking it is refused. Job 1 is quiet, so its command is
            // stopped.
            Assert.Equal("Job #2 was not kicked: it is moving again, or it was kicked a moment ago.",
                run.Did("/wake", "{\"id\":2}"));
            Assert.Contains("Stopped only that command",
                run.Did("/wake", "{\"id\":1}"));
            Run.Until(() => (string)run.Task(1)["status"] == "done");
            // Job 2 still running after job 1 finishes shows the wake touched only job 1.
            Assert.Equal("running", run.Task(2)["status"]);
        }
    }
}
