using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

// Jobs 6 and 7: workers at once, and Start now, against the Dog Pack stand-in.
public class LineTests
{
    static object Setting(Run run, string key)
    {
        return ((Dictionary<string, object>)run.PackState()["settings"])[key];
    }

    static string LastEvent(Run run, int id)
    {
        return (string)Run.List(run.Task(id), "events").Last()["text"];
    }

    [Fact]
    public void SetsWorkersAtOnceAndKeepsEveryOtherSetting()
    {
        using (Run run = new Run())
        {
            run.Pack(@"{'settings':{'maxParallel':1,'verify':'on','notify':'off','keepAwake':'on','mode':'auto','workerModel':'opus'},
                'tasks':[{'title':'one','text':'think 600'},{'title':'two','text':'think 600'}]}");
            run.Watchdog("--tick 1");
            Assert.Equal("Workers at once set to 3.", run.Did("/slots", "{\"slots\":3}"));
            Assert.Equal(3, Setting(run, "maxParallel"));
            Assert.Equal("on", Setting(run, "verify"));
            Assert.Equal("off", Setting(run, "notify"));
            Assert.Equal("on", Setting(run, "keepAwake"));
            Assert.Equal("auto", Setting(run, "mode"));
            Assert.Equal("opus", Setting(run, "workerModel"));
            // Job 2 waited behind job 1 under the limit of 1, and raising the limit lets the Pack
            // start it.
            Assert.Equal("running", run.Task(2)["status"]);

            // A request for 12 is expected to come down to 8, and a request for 0 to go up to 1.
            Assert.Equal("Workers at once set to 8.", run.Did("/slots", "{\"slots\":12}"));
            Assert.Equal("Workers at once set to 1.", run.Did("/slots", "{\"slots\":0}"));
            Assert.Equal(1, Setting(run, "maxParallel"));
        }
    }

    [Fact]
    public void StartsAQueuedJobNowAndPutsTheOthersBack()
    {
        using (Run run = new Run())
        {
            run.Pack(@"{'settings':{'maxParallel':1},'tasks':[{'title':'running','text':'think 600'},
                {'title':'two','text':'two'},{'title':'three','text':'three'},{'title':'four','text':'think 600'}]}");
            run.Watchdog("--tick 1");
            // Jobs 2 and 3 stood ahead of job 4 in line, and the reply counts them as put back.
            Assert.Equal("Job #4 started now, as one job over your limit of 1. No new job starts until the count is back under it."
                + " 2 jobs ahead of it went straight back in line.", run.Did("/start", "{\"id\":4}"));
            Assert.Equal("running", run.Task(4)["status"]);
            Assert.Equal("queued", run.Task(2)["status"]);
            Assert.Equal("queued", run.Task(3)["status"]);
            Assert.Equal("Dispatch: two", LastEvent(run, 2));
            Assert.Equal("Dispatch: three", LastEvent(run, 3));
            Assert.Equal(1, Setting(run, "maxParallel"));
            // The limit is left at 1, and holding.json is gone once the start is over.
            Assert.False(File.Exists(Path.Combine(run.Data, "holding.json")));

            Assert.Equal("Job #1 is not waiting in line, so nothing changed.", run.Did("/start", "{\"id\":1}"));
            Assert.Equal("running", run.Task(1)["status"]);
        }
    }

    [Fact]
    public void PutsBackWhatAnInterruptedStartNowHeld()
    {
        using (Run run = new Run())
        {
            // A leftover holding.json maps a job id to the text to send it. At start the watchdog
            // is expected to post that text as a follow-up, which queues the stopped job, and the
            // Pack then starts it.
            File.WriteAllText(Path.Combine(run.Data, "holding.json"), "{\"1\":\"carry on\"}");
            run.Pack(@"{'tasks':[{'title':'held','text':'think 600','status':'stopped'}]}");
            run.Watchdog("--tick 1");
            Run.Until(() => !File.Exists(Path.Combine(run.Data, "holding.json")));
            Assert.Equal("running", run.Task(1)["status"]);
            Assert.Equal("Dispatch: carry on", LastEvent(run, 1));
        }
    }
}
