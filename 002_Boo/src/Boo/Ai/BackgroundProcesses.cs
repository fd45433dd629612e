using System.Diagnostics;
using System.IO;
using System.Management;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace Boo.Ai;

/// <summary>
/// Long-running background jobs (dev servers, watchers), tracked by the project root
/// (the cwd given when they started) so they can be listed with their listening ports
/// and stopped per project, one at a time, or all at once (<see cref="Stop"/>).
/// One shared set across threads.
/// </summary>
public static class BackgroundProcesses
{
    /// <summary>
    /// Gate guards Items. Every read or write of the list takes it, since jobs are added and
    /// removed from other threads.
    /// </summary>
    static readonly object Gate = new();
    /// <summary>
    /// Root is stored normalized (lowercase, no trailing backslash), so lookups must normalize too.
    /// </summary>
    static readonly List<(Process P, string Root)> Items = [];

    /// <summary>Emitted when a background process starts or exits.</summary>
    public static event Action Changed;

    /// <summary>Track a background job started in <paramref name="root"/>.</summary>
    public static void Add(Process proc, string root)
    {
        // The job is listed before hooking Exited, so an exit that fires at once still finds it
        // and removes it.
        lock (Gate) Items.Add((proc, Normalize(root)));
        try
        {
            proc.EnableRaisingEvents = true;
            // If the process is already gone, setting EnableRaisingEvents throws, and the entry is
            // dropped right away.
            proc.Exited += (_, _) => Remove(proc);
        }
        catch (InvalidOperationException) { Remove(proc); }
        Changed?.Invoke();
    }

    /// <summary>How many background jobs are running under this project root.</summary>
    public static int Count(string root)
    {
        var r = Normalize(root);
        // Jobs that exited but whose Exited handler hasn't removed them yet are not counted.
        lock (Gate) return Items.Count(i => i.Root == r && !HasExited(i.P));
    }

    /// <summary>
    /// Kill background jobs and deregister them — under a project root (deleting a
    /// thread's working copy), or all of them (app closing). Async reads die with
    /// their process.
    /// </summary>
    public static void Stop(string root = null)
    {
        // Agents returns a copy, so Remove can change Items during this loop. A null root stops
        // every tracked job.
        foreach (var proc in Agents(root))
        {
            // Kill fails when the process has already exited or access is denied. The entry is
            // removed either way.
            try { if (!proc.HasExited) proc.Kill(entireProcessTree: true); }
            catch { }
            Remove(proc);
        }
    }

    // Shell wrappers: a chain's row shows the command of its nearest non-shell process.
    static readonly HashSet<string> Shells = new(StringComparer.OrdinalIgnoreCase)
    {
        "bash.exe", "sh.exe", "cmd.exe", "powershell.exe", "pwsh.exe", "conhost.exe",
    };

    /// <summary>
    /// Snapshot of the processes of this project (and the extra roots) with their
    /// listening ports.
    /// <para>
    /// Tracked jobs (<see cref="Add"/>) are shown by the heads of their process trees:
    /// processes that listen, or leaves that don't sit below a listening process of the
    /// tree; a job with no such process is shown itself. Then come listening servers and
    /// built apps that run out of the project directories without being tracked jobs.
    /// </para>
    /// </summary>
    public static IReadOnlyList<BackgroundItem> Snapshot(string root, IReadOnlyList<string> extras = null)
    {
        var agents = Agents(root);
        var all = ProcessTable();
        var ports = ListeningPorts();
        List<BackgroundItem> result = [];
        // Each root gets a trailing backslash so a prefix match stays inside it: "c:\proj\" does
        // not match "c:\project2\app.exe".
        var roots = extras is { Count: > 0 }
            ? extras.Prepend(root).Select(r => Normalize(r) + "\\").ToList()
            : [Normalize(root) + "\\"];
        // Command lines are also checked with forward slashes. The result is null when no root
        // matches.
        string RootOf(ProcInfo p) =>
            roots.FirstOrDefault(r => p.ExecutablePath.StartsWith(r, StringComparison.OrdinalIgnoreCase)
                || p.CommandLine.Contains(r, StringComparison.OrdinalIgnoreCase)
                || p.CommandLine.Contains(r.Replace('\\', '/'), StringComparison.OrdinalIgnoreCase))?.TrimEnd('\\');
        foreach (var a in agents)
        {
            int pid;
            // Id throws for a process that never started or was disposed; such a job is skipped.
            try { pid = a.Id; } catch { continue; }
            // Console hosts are left out so a conhost child never counts as a leaf head.
            var tree = Descendants(pid, all).Where(p => !IsConsoleHost(p)).ToList();
            // Heads of a job's tree: processes that listen, or leaves that don't sit
            // below a listening process of the same tree.
            var heads = tree.Where(p => ports.ContainsKey(p.Pid) || !tree.Any(c => c.Parent == p.Pid))
                            .ToList();
            // Example: job cmd → node (listens on 5173) → worker. Both node and worker start as
            // heads; worker is dropped because its listening ancestor node is in the tree.
            heads.RemoveAll(p => !ports.ContainsKey(p.Pid)
                && Ancestors(p, all).Any(a => ports.ContainsKey(a.Pid) && tree.Any(t => t.Pid == a.Pid)));
            // Falls back to the job process itself, if it is still in the table.
            if (heads.Count == 0 && all.TryGetValue(pid, out var self)) heads = [self];
            foreach (var p in heads)
                result.Add(new BackgroundItem(p.Pid, p.Name, Shorten(p.CommandLine, p.Name), p.Started,
                    ports.TryGetValue(p.Pid, out var pp) ? pp : new List<int>(),
                    RootOf(p), true));
        }
        // Servers are added before apps, because AddProjectApps skips pids already in result.
        foreach (var side in extras is { Count: > 0 } ? extras.Prepend(root) : [root])
            AddProjectServers(side, all, ports, agents, result);
        foreach (var side in extras is { Count: > 0 } ? extras.Prepend(root) : [root])
            AddProjectApps(side, all, ports, agents, result);
        return result;
    }

    /// <summary>
    /// Apps run from the project without a listening port: executables in its bin
    /// folders, or dotnet hosts (`dotnet run`, a .dll) whose command line points into
    /// it. Build and test tooling is skipped, and so is anything nested under this app,
    /// a tracked job or an already listed process. Each is listed at the head of its
    /// chain of in-project ancestors.
    /// </summary>
    static void AddProjectApps(string root, Dictionary<int, ProcInfo> all,
        Dictionary<int, List<int>> ports, List<Process> agents, List<BackgroundItem> result)
    {
        var rootBack = Normalize(root) + "\\";
        var booPid = Environment.ProcessId;
        var agentPids = new HashSet<int>();
        foreach (var a in agents) try { agentPids.Add(a.Id); } catch { }
        // Seeded from earlier rows, so a process is never listed twice across the sections.
        var shownPids = result.Select(r => r.Pid).ToHashSet();
        // Runs out of the project, and is neither this app nor a tracked job.
        bool InProject(ProcInfo p) => p.Pid != booPid && !agentPids.Contains(p.Pid)
            && (p.ExecutablePath.StartsWith(rootBack, StringComparison.OrdinalIgnoreCase)
                || p.CommandLine.Contains(rootBack, StringComparison.OrdinalIgnoreCase));
        foreach (var p in all.Values)
        {
            if (ports.ContainsKey(p.Pid) || shownPids.Contains(p.Pid)) continue; // servers / covered by the tree
            if (!InProject(p)) continue;
            var cl = p.CommandLine;
            // Skips build, test and language-server tooling, for example "dotnet build" or "dotnet
            // test".
            if (Regex.IsMatch(cl, @"testhost|vstest|msbuild|build-server|VBCSCompiler|\sbuild\b|\stest\b|LanguageServer|OmniSharp|csharp-ls",
                    RegexOptions.IgnoreCase)) continue;
            // An executable inside the project counts only if it is an .exe under a \bin\ folder.
            // Outside it, only dotnet.exe with " run" or a ".dll" counts.
            if (p.ExecutablePath.StartsWith(rootBack, StringComparison.OrdinalIgnoreCase)
                ? !(p.ExecutablePath.Contains("\\bin\\", StringComparison.OrdinalIgnoreCase) && p.Name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                : !(p.Name.Equals("dotnet.exe", StringComparison.OrdinalIgnoreCase)
                    && (cl.Contains(" run", StringComparison.OrdinalIgnoreCase) || cl.Contains(".dll", StringComparison.OrdinalIgnoreCase)))) continue;
            var anc = Ancestors(p, all).ToList();
            if (anc.Any(a => agentPids.Contains(a.Pid) || a.Pid == booPid || shownPids.Contains(a.Pid))) continue; // nested under an owned parent
            if (Descendants(p.Pid, all).Any(d => shownPids.Contains(d.Pid))) continue; // parent of a process already shown
            var head = p; // chain head: the outermost in-project ancestor
            var name = p;
            foreach (var a in anc)
            {
                if (!InProject(a)) break;
                head = a;
                if (!Shells.Contains(a.Name)) name = a; // shell wrappers don't name the row
            }
            // Processes that share a head yield a single row.
            if (!shownPids.Add(head.Pid)) continue;
            // p is marked too, so a later candidate whose descendants include it is skipped.
            shownPids.Add(p.Pid);
            // The row carries the head's pid and start time, p's name, and the command line of the
            // nearest non-shell process.
            result.Add(new BackgroundItem(head.Pid, p.Name, Shorten(name.CommandLine, name.Name),
                head.Started, [], root.TrimEnd('\\'), false));
        }
    }

    static bool IsConsoleHost(ProcInfo p) => p.Name.Equals("conhost.exe", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Listening servers that weren't started as tracked jobs: processes whose
    /// executable or command line points into the project, skipping anything nested
    /// under this app or a tracked job. Each is listed at the head of its chain of
    /// in-project ancestors (covers <c>cmd /c</c>/<c>bash -c</c> wrappers), each head once.
    /// </summary>
    static void AddProjectServers(string root, Dictionary<int, ProcInfo> all,
        Dictionary<int, List<int>> ports, List<Process> agents, List<BackgroundItem> result)
    {
        var rootBack = Normalize(root) + "\\";
        // Some tools print paths with forward slashes: "c:/proj/".
        var rootFwd = rootBack.Replace('\\', '/');
        var booPid = Environment.ProcessId;
        var agentPids = new HashSet<int>();
        foreach (var a in agents) try { agentPids.Add(a.Id); } catch { }
        var shownPids = result.Select(r => r.Pid).ToHashSet();
        // Points into the project, and is neither this app nor a tracked job.
        bool InProject(ProcInfo p) => p.Pid != booPid && !agentPids.Contains(p.Pid)
            && (p.ExecutablePath.StartsWith(rootBack, StringComparison.OrdinalIgnoreCase)
                || p.CommandLine.Contains(rootBack, StringComparison.OrdinalIgnoreCase)
                || p.CommandLine.Contains(rootFwd, StringComparison.OrdinalIgnoreCase)
                || p.CommandLine.Contains(rootBack.TrimEnd('\\') + "\"", StringComparison.OrdinalIgnoreCase));
        foreach (var (pid, pp) in ports)
        {
            if (shownPids.Contains(pid) || !all.TryGetValue(pid, out var p)
                || !InProject(p)) continue;
            var anc = Ancestors(p, all).ToList();
            if (anc.Any(a => agentPids.Contains(a.Pid))) continue; // nested under a tracked job
            if (anc.Any(a => a.Pid == booPid)) continue; // started by this app
            var head = p; // chain head: the outermost in-project ancestor
            var name = p;
            foreach (var a in anc)
            {
                if (!InProject(a)) break;
                head = a;
                if (!Shells.Contains(a.Name)) name = a; // shell wrappers don't name the row
            }
            if (!shownPids.Add(head.Pid)) continue;
            result.Add(new BackgroundItem(head.Pid, p.Name, Shorten(name.CommandLine, name.Name), head.Started,
                pp, root.TrimEnd('\\'), false));
        }
    }

    /// <summary>Kill one listed agent (pid) and anything still running under it, then deregister
    /// it and the tracked jobs it ran under that have nothing left running under them.</summary>
    public static void StopOne(int pid, string root)
    {
        var before = ProcessTable();
        // The table is read before the kill, because the tree under pid is gone afterwards. Kill
        // errors are ignored (already exited, or access denied).
        try { using var target = Process.GetProcessById(pid); target.Kill(entireProcessTree: true); } catch { }
        var all = ProcessTable();
        foreach (var proc in Agents(root))
        {
            int p;
            try { p = proc.Id; } catch { continue; }
            // A job is kept when pid was not under it before the kill, or when something other
            // than a console host still runs under it. Example: job A ran B and C; stopping B
            // keeps A while C lives.
            if (p != pid && (Descendants(p, before).All(d => d.Pid != pid) || Descendants(p, all).Any(d => !IsConsoleHost(d)))) continue;
            try { if (!proc.HasExited) proc.Kill(entireProcessTree: true); } catch { }
            Remove(proc);
        }
        Changed?.Invoke();
    }

    /// <summary>One process: pid, parent pid, name, command line, start time and executable path.</summary>
    sealed record ProcInfo(int Pid, int Parent, string Name, string CommandLine, DateTime Started, string ExecutablePath);

    /// <summary>Every process on the machine: pid → (parent pid, name, command line, started, executable path).</summary>
    static Dictionary<int, ProcInfo> ProcessTable()
    {
        Dictionary<int, ProcInfo> all = [];
        try
        {
            using var s = new ManagementObjectSearcher(
                "SELECT ProcessId, ParentProcessId, Name, CommandLine, CreationDate, ExecutablePath FROM Win32_Process");
            using var found = s.Get();
            foreach (ManagementBaseObject o in found)
                using (o)
                {
                    var pid = Convert.ToInt32(o["ProcessId"]);
                    // A missing date becomes now, which makes the process look newer than its
                    // children; walks through it then stop there.
                    var started = o["CreationDate"] is string d ? ManagementDateTimeConverter.ToDateTime(d) : DateTime.Now;
                    all[pid] = new ProcInfo(pid, Convert.ToInt32(o["ParentProcessId"]),
                        o["Name"] as string ?? "?", o["CommandLine"] as string ?? "", started,
                        o["ExecutablePath"] as string ?? "");
                }
        }
        catch (Exception ex) when (ex is ManagementException or COMException or UnauthorizedAccessException) { }
        return all;
    }

    /// <summary>Descendants of a process. A child starts at or after its parent — Windows never
    /// reparents, so pid reuse is caught by comparing start times.</summary>
    static List<ProcInfo> Descendants(int pid, Dictionary<int, ProcInfo> all)
    {
        var result = new List<ProcInfo>();
        // Breadth-first walk. seen stops loops that recycled pids could form.
        var queue = new Queue<int>([pid]);
        var seen = new HashSet<int> { pid };
        while (queue.Count > 0)
        {
            var current = queue.Dequeue();
            // If the root pid is not in the table, parent is null and its children are taken
            // without the start-time check.
            all.TryGetValue(current, out var parent);
            foreach (var c in all.Values.Where(p => p.Parent == current).ToList())
            {
                if (parent != null && c.Started < parent.Started) continue;
                if (seen.Add(c.Pid)) { result.Add(c); queue.Enqueue(c.Pid); }
            }
        }
        return result;
    }

    /// <summary>Ancestors of a process, nearest first. A child starts at or after its parent —
    /// Windows never reparents, so a recycled pid fails the test and the walk ends.</summary>
    static IEnumerable<ProcInfo> Ancestors(ProcInfo p, Dictionary<int, ProcInfo> all)
    {
        var seen = new HashSet<int>();
        // seen ends the walk if a chain of recycled pids loops back.
        while (all.TryGetValue(p.Parent, out var parent) && parent.Started <= p.Started && seen.Add(parent.Pid))
        {
            yield return parent;
            p = parent;
        }
    }

    /// <summary>The command with its executable shortened to its file name: "npm.cmd exec vite" → "npm exec vite".</summary>
    static string Shorten(string commandLine, string name)
    {
        var cl = commandLine.Trim();
        // An empty command line (WMI may hide it) falls back to the process name.
        if (cl.Length == 0) return name;
        string args;
        if (cl.StartsWith('"'))
        {
            // Quoted executable: the arguments start after the closing quote. With no closing
            // quote the arguments are empty.
            var close = cl.IndexOf('"', 1);
            args = close > 0 ? cl[(close + 1)..] : "";
        }
        else
        {
            var space = cl.IndexOf(' ');
            args = space > 0 ? cl[space..] : "";
        }
        // Example: "\"C:\\n\\node.exe\" server.js" with name "node.exe" → "node server.js"; a bare
        // "node.exe" → "node".
        return (Path.GetFileNameWithoutExtension(name) + " " + args.Trim()).Trim();
    }

    /// <summary>Listening TCP ports per owning pid, sorted, v4 and v6.</summary>
    static Dictionary<int, List<int>> ListeningPorts()
    {
        Dictionary<int, List<int>> map = [];
        AddPorts(map, AfInet);  // AF_INET
        AddPorts(map, AfInet6); // AF_INET6
        // Sorting runs after both families merge. A port open on v4 and v6 is stored once, because
        // AddPorts skips duplicates.
        foreach (var list in map.Values) list.Sort();
        return map;
    }

    // TCP_TABLE_OWNER_PID_LISTENER: only ports a process listens on (not remote peers).
    const int AfInet = 2, AfInet6 = 23, TcpTableOwnerPidListener = 3;

    [DllImport("iphlpapi.dll")]
    static extern uint GetExtendedTcpTable(nint table, ref int size, bool order, int af, int tableClass, uint reserved);

    static void AddPorts(Dictionary<int, List<int>> map, int af)
    {
        var size = 0;
        // The first call passes no buffer only to learn the needed size. A size of 0 means nothing
        // to read.
        GetExtendedTcpTable(0, ref size, false, af, TcpTableOwnerPidListener, 0);
        if (size <= 0) return;
        var buf = Marshal.AllocHGlobal(size);
        try
        {
            // Nonzero means failure, for example the table grew between the two calls. That family
            // is then left out of this snapshot.
            if (GetExtendedTcpTable(buf, ref size, false, af, TcpTableOwnerPidListener, 0) != 0) return;
            var count = Marshal.ReadInt32(buf);
            // Row: state (dword), local addr, local port, remote addr, remote port, pid (dword).
            // Only the local port/pid offsets and stride differ between v4 and v6.
            var itemSize = af == AfInet ? 24 : 56;
            var portOff = af == AfInet ? 8 : 20;
            var pidOff = af == AfInet ? 20 : 52;
            for (var i = 0; i < count; i++)
            {
                // +4 skips the leading entry count.
                var row = buf + 4 + i * itemSize;
                var rp = Marshal.ReadInt32(row + portOff);
                // Example: port 8080 (0x1F90) sits as bytes 1F 90, reads as 0x901F, and swapping
                // the low two bytes gives 0x1F90.
                var port = ((rp & 0xFF) << 8) | ((rp >> 8) & 0xFF); // network byte order → host
                var pid = Marshal.ReadInt32(row + pidOff);
                if (!map.TryGetValue(pid, out var list)) map[pid] = list = [];
                if (!list.Contains(port)) list.Add(port);
            }
        }
        finally { Marshal.FreeHGlobal(buf); }
    }

    static List<Process> Agents(string root)
    {
        var r = root == null ? null : Normalize(root);
        lock (Gate) return Items.Where(i => r == null || i.Root == r).Select(i => i.P).ToList();
    }

    static void Remove(Process proc)
    {
        bool removed;
        // Only the call that actually removed the entry disposes it and raises Changed, so Exited
        // racing with Stop disposes it once.
        lock (Gate) removed = Items.RemoveAll(i => i.P == proc) > 0;
        if (!removed) return;
        try { proc.Dispose(); } catch { }
        Changed?.Invoke();
    }

    static bool HasExited(Process p)
    {
        // A disposed or never-started process throws here and is treated as exited.
        try { return p.HasExited; } catch { return true; }
    }

    /// <summary>
    /// Example: "C:\Proj\" → "c:\proj". Roots compare by this form only.
    /// </summary>
    static string Normalize(string root) => Path.GetFullPath(root).TrimEnd('\\').ToLowerInvariant();
}
