/*
 * Starts the watchdog with no Dog Pack behind it and checks, through its HTTP door, which callers
 * it answers and that its settings outlast a restart on the same data folder. With no Pack
 * started, Run.Watchdog points --api at a port where nothing listens.
 */
using System.IO;
using Xunit;

// Jobs 5 and 9: the watchdog's settings and its door, with no Dog Pack answering.
public class DoorTests
{
    [Fact]
    public void AnswersOnlyItsOwnPageAndTheDogPack()
    {
        using (Run run = new Run())
        {
            run.Watchdog("--origin http://localhost:4747 --data \"" + run.Data + "\"");
            Run.Reply status = Run.Call("GET", run.Port, "/status");
            Assert.Equal(200, status.Code);
            Assert.Contains("The Dog Pack is not answering, so nothing was checked.", (string)status.Json["summary"]);
            // A request carrying another Origin is refused with 403, while the preflight below,
            // sent from the --origin value, gets 204 with that origin echoed back.
            Assert.Equal(403, Run.Call("GET", run.Port, "/status", null, "Origin", "http://evil.example").Code);
            Run.Reply options = Run.Call("OPTIONS", run.Port, "/kick", null, "Origin", "http://localhost:4747");
            Assert.Equal(204, options.Code);
            Assert.Equal("http://localhost:4747", options.Headers["Access-Control-Allow-Origin"]);
            // Without the X-Dispatch header, a POST is expected to get 404 even on /kick; with the
            // header, an unknown path still gets 404.
            Assert.Equal(404, Run.Call("POST", run.Port, "/kick", "{}").Code);
            Assert.Equal(404, Run.Call("POST", run.Port, "/nothing", "{}", "X-Dispatch", "1").Code);
        }
    }

    [Fact]
    public void SettingsAreKeptForTheNextStart()
    {
        using (Run run = new Run())
        {
            string data = "--data \"" + run.Data + "\"";
            run.Watchdog(data);
            Assert.Equal(true, run.Status()["auto"]);
            run.Post("/config", "{\"auto\":false,\"minutes\":7}");
            // Minutes of 0 and then 61 are expected to be turned away, leaving the 7 from the
            // first post.
            run.Post("/config", "{\"minutes\":0}");
            var status = run.Post("/config", "{\"minutes\":61}");
            Assert.Equal(false, status["auto"]);
            Assert.Equal(7, status["minutes"]);
            Assert.Contains("\"minutes\":7", File.ReadAllText(Path.Combine(run.Data, "config.json")));

            // A second watchdog on the same data folder has to read config.json back rather than
            // start from its defaults.
            run.Watchdog(data);
            Assert.Equal(false, run.Status()["auto"]);
            Assert.Equal(7, run.Status()["minutes"]);
        }
    }

    [Fact]
    public void WatchOnlyStartsWithAutomaticOff()
    {
        using (Run run = new Run())
        {
            run.Watchdog("--watch-only --data \"" + run.Data + "\"");
            Assert.Equal(false, run.Status()["auto"]);
        }
    }
}
