// STAND-IN for a Claude worker (claude.exe), which is not on these machines. The
// Dog Pack stand-in starts it with --session-id SID --transcript PATH and its
// prompt on standard input. It works through the prompt a line at a time, and for
// each appends a line to its transcript and writes one out:
//   run CMD   runs `sh -c CMD` with CLAUDE_PID set to this process, and waits for it
//   think N   stays silent for N seconds, with no process running
//   anything else is said back.
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Web.Script.Serialization;

static class Claude
{
    static int Main(string[] a)
    {
        string transcript = a[Array.IndexOf(a, "--transcript") + 1];
        string[] prompt = Console.In.ReadToEnd().Split('\n');
        foreach (string line in prompt)
        {
            string said = line;
            if (line.StartsWith("run "))
            {
                ProcessStartInfo si = new ProcessStartInfo("sh", "-c \"" + line.Substring(4).Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"");
                si.UseShellExecute = false;
                si.RedirectStandardInput = true;   // left open, so a command that reads it waits
                si.EnvironmentVariables["CLAUDE_PID"] = Process.GetCurrentProcess().Id.ToString();
                using (Process p = Process.Start(si))
                {
                    p.WaitForExit();
                    said = "Ran " + line.Substring(4) + ": exit " + p.ExitCode;
                }
            }
            else if (line.StartsWith("think "))
            {
                Thread.Sleep((int)(double.Parse(line.Substring(6)) * 1000));
                said = "Thought for " + line.Substring(6) + " seconds.";
            }
            File.AppendAllText(transcript, new JavaScriptSerializer().Serialize(new { type = "assistant", text = said }) + "\n");
            Console.WriteLine(said);
        }
        return 0;
    }
}
