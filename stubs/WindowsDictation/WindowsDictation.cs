// STAND-IN for Mouthpiece's speech engine (WindowsDictation.exe), which is not on
// these machines. It hears phrases from a text file instead of a microphone:
//   WindowsDictation.exe PHRASES.txt
// and talks as the engine does: words on standard input (start, stop, exit), a JSON
// line for each thing it has to say on standard output. Lines added to the file while
// it listens are the last words, handed over a second after stop, as it finishes.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

static class Dictation
{
    static void Say(Dictionary<string, object> o)
    {
        // Plain ASCII, so the line is valid JSON in any code page it is read in.
        StringBuilder b = new StringBuilder();
        foreach (char c in new JavaScriptSerializer().Serialize(o))
            b.Append(c < 128 ? c.ToString() : "\\u" + ((int)c).ToString("x4"));
        Console.Out.WriteLine(b);
        Console.Out.Flush();
    }

    static Dictionary<string, object> Msg(string type, string key = null, object value = null, string key2 = null, object value2 = null)
    {
        Dictionary<string, object> o = new Dictionary<string, object> { { "type", type } };
        if (key != null) o[key] = value;
        if (key2 != null) o[key2] = value2;
        return o;
    }

    static void Hear(string[] lines, int from)
    {
        for (int i = from; i < lines.Length; i++)
        {
            string[] words = lines[i].Split(' ');
            Say(Msg("level", "level", 2 + lines[i].Length % 8));
            Say(Msg("speech", "text", string.Join(" ", words, 0, (words.Length + 1) / 2), "isFinal", false));
            Say(Msg("speech", "text", lines[i], "isFinal", true));
        }
    }

    static int Main(string[] a)
    {
        string file = string.Join(" ", a);
        Say(Msg("ready"));
        string word;
        int heard = 0;
        while ((word = Console.In.ReadLine()) != null)
        {
            word = word.Trim();
            if (word == "exit") return 0;
            if (word == "stop")
            {
                Thread.Sleep(1000);
                try { Hear(File.ReadAllLines(file), heard); } catch { }
                Say(Msg("stopped"));
            }
            if (word != "start") continue;
            string[] lines;
            try { lines = File.ReadAllLines(file); }
            catch (Exception e)
            {
                Say(Msg("error", "message", "No Windows microphone is turned on (" + e.Message + ")"));
                continue;
            }
            Say(Msg("notice", "message", "Using microphone: " + Path.GetFileName(file)));
            Say(Msg("listening"));
            Hear(lines, 0);
            heard = lines.Length;
        }
        return 0;
    }
}
