/*
 * Plain data holders with public fields and no methods, for process records, per-job memory, view
 * state and timed kicks; a View keeps a list of Proc entries.
 */
using System;
using System.Collections.Generic;

class Proc {
    public int pid, parent;
    public string name, cmd;
    public DateTime start;
    public double cpu;
    public long io;
}

class JobMemory {
    public string sid;
    public string pids = "";
    /// <summary>
    /// Starts at -1 rather than zero, so a fresh record stays distinct from one holding a count of
    /// zero.
    /// </summary>
    public int total = -1;
    public DateTime lastActive = DateTime.MinValue;
    public DateTime lastEvent = DateTime.MinValue;
}

class View {
    public int id;
    public string title;
    public string state;
    public string label;
    public string detail;
    /// <summary>
    /// Created empty, so callers can add to it without a null check.
    /// </summary>
    public List<Proc> hung = new List<Proc>();
    public string running = "";
    public List<string> unsent = new List<string>();
    public bool canStart;
    public double quiet;
    public bool stuck;
    public bool moved;
    public bool wake;
}

class Kick {
    public DateTime at;
    public string kind;
}
