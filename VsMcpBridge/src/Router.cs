/*
 * Maps each client session to one running Visual Studio window, forwards MCP tool calls to it, and
 * keeps any solution routed to at most one session at a time. Touch registers or refreshes a
 * session; ResolveAsync runs Pick over a briefly cached window list, retries with a fresh list,
 * and as a last step asks StartForAsync to launch Visual Studio. CallAsync then obtains a lease
 * through ClaimAsync when the target window lists claim_solution, and forwards the call with it.
 * Sessions, launches in flight, started processes, the window cache and the lease-capability cache
 * are all guarded by _lock, which C# never lets an await run inside. EndAsync and SweepAsync drop
 * sessions and return their leases through ReleaseAllAsync, while SessionAsync and StatusAsync
 * serve the vs_session tool.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace VsMcpBridge
{
    /// <summary>
    /// Decides which Visual Studio window a Claude session talks to, and keeps that choice.
    /// Routing signal: the solution window whose OpenSolutionPath is in this session's working
    /// folder; when no window has it, Visual Studio is started on that folder's solution. The
    /// choice is cached on the session and re-checked for staleness on every call.
    /// </summary>
    internal sealed class Router
    {
        /// <summary>
        /// Client for every call to a window: tool listings, tool calls and the Discovery.FindAsync
        /// scan.
        /// </summary>
        private readonly VsClient _vs;

        // lease-capable == the window offers claim_solution
        private readonly Dictionary<string, bool> _hasLeases = new Dictionary<string, bool>();

        public Router(VsClient vs)
        {
            _vs = vs;
        }

        /// <summary>
        /// Starts at construction time and moves forward on each Touch and on each session removal
        /// in EndAsync. It is written under _lock but this getter reads it without the lock.
        /// </summary>
        public DateTime LastActivity { get; private set; } = DateTime.Now;

        /// <summary>All tool calls except these carry a lease and are held to it.</summary>
        private static readonly HashSet<string> LeaseFree = new HashSet<string>(StringComparer.Ordinal)
        {
            "solution_info", "instances", "claim_solution", "release_solution",
        };

        /// <summary>
        /// InstancesAsync reuses its last scan for this long unless a caller asks for a fresh one.
        /// The retry in ResolveAsync, the poll in StartForAsync and the status, select, open and
        /// close paths all ask for a fresh scan.
        /// </summary>
        private static readonly TimeSpan CacheFor = TimeSpan.FromSeconds(2);
        /// <summary>
        /// Applies to forwarded tool calls in CallAsync. Claim and forced release use 30 s,
        /// ReleaseAllAsync uses 5 s and the exit command in CloseWindowAsync uses 20 s.
        /// </summary>
        private static readonly TimeSpan CallTimeout = TimeSpan.FromSeconds(300);
        /// <summary>
        /// SweepAsync ends a session whose LastSeen is older than this. EndAsync checks it again
        /// before ending a swept session.
        /// </summary>
        public static readonly TimeSpan SessionIdle = TimeSpan.FromMinutes(2);
        /// <summary>
        /// Serves two purposes: it is the polling deadline after a launch, and it is the age after
        /// which a _launching entry no longer counts toward the window cap and no longer blocks a
        /// new start of the same solution.
        /// </summary>
        private static readonly TimeSpan StartupWait = TimeSpan.FromSeconds(240);

        /// <summary>
        /// Guards every collection below. It also guards the Session fields that this class changes
        /// (Current, Pin, How, Leases) and the _hasLeases cache.
        /// </summary>
        private readonly object _lock = new object();
        /// <summary>
        /// Keyed by session id with an ordinal, case-sensitive comparer. Presence in this map is
        /// what makes a session count as a holder in HolderOf.
        /// </summary>
        private readonly Dictionary<string, Session> _sessions = new Dictionary<string, Session>(StringComparer.Ordinal);
        /// <summary>
        /// An entry is added when a launch begins. It is removed when the launched window appears
        /// or when Launcher.Start throws. An entry left behind by a timed-out wait stays until it
        /// is overwritten, but it is ignored once it is older than StartupWait.
        /// </summary>
        private readonly Dictionary<string, DateTime> _launching = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase); // solution key -> start time
        /// <summary>
        /// Written only after Launcher.Start returns a process id. CloseWindowAsync reads it to
        /// allow only the starting session to close a window, and StatusAsync reads it for
        /// opened_by. The entry keeps the Session reference even after that session has ended.
        /// </summary>
        private readonly Dictionary<int, Session> _startedBy = new Dictionary<int, Session>(); // process id -> the session that started it
        private List<VsInstance> _instances = new List<VsInstance>();
        /// <summary>
        /// MinValue makes the first InstancesAsync call scan, whatever fresh says.
        /// </summary>
        private DateTime _instancesAt = DateTime.MinValue;

        public int SessionCount
        {
            get
            {
                // The count is read under _lock because Touch and EndAsync change the map from
                // other threads.
                lock (_lock)
                    return _sessions.Count;
            }
        }

        /// <summary>
        /// Gets or creates the session for an id and refreshes its LastSeen, folders and owner, all
        /// under one lock. The folders argument must not be null, but it may be empty.
        /// </summary>
        public Session Touch(string id, IEnumerable<string> folders, string owner)
        {
            lock (_lock)
            {
                LastActivity = DateTime.Now;
                Session session;
                if (!_sessions.TryGetValue(id, out session))
                {
                    session = new Session { Id = id };
                    _sessions[id] = session;
                    Program.Log("session " + Short(id) + " connected: " + owner);
                }
                session.LastSeen = DateTime.Now;
                // Each folder is trimmed, unquoted, made absolute and stripped of trailing
                // separators, and entries that fail to normalize are dropped. Duplicates are
                // removed ignoring case: for example, "  \"C:\Work\App\\" " and "c:\work\app"
                // collapse to the single entry C:\Work\App.
                var cleaned = folders.Where(f => !string.IsNullOrWhiteSpace(f))
                                     .Select(Normalize).Where(f => f != null)
                                     .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                // An empty cleaned list keeps the folders already known, so a heartbeat that sends
                // no folders does not erase the folder signal that Pick uses.
                if (cleaned.Count > 0)
                    session.Folders = cleaned;
                // A non-blank owner always replaces the stored one. A blank owner leaves the
                // earlier value in place.
                if (!string.IsNullOrWhiteSpace(owner))
                    session.Owner = owner.Trim();
                // The default name is set only when no owner was ever given, and it is built from
                // the shortened id. ClaimAsync sends this name as the lease owner.
                if (session.Owner == null)
                    session.Owner = "Claude session " + Short(id);
                return session;
            }
        }

        private static string Short(string id)
        {
            // Keeps the first eight characters for log lines, so abcdef123456 becomes abcdef12. An
            // id of eight characters or fewer is returned whole.
            return id.Length <= 8 ? id : id.Substring(0, 8);
        }

        /// <summary>
        /// Ends a session by id: it removes the session under the lock, then returns its leases
        /// outside the lock. An unknown or already removed id returns without doing anything.
        /// </summary>
        public async Task EndAsync(string id, string why, bool onlyIfIdle = false)
        {
            Session session;
            lock (_lock)
            {
                // Removal happens under the lock, so when a sweep and an explicit end race, only
                // one of them releases the leases. A sweep ends only a session still idle now,
                // not one that was heard from since its snapshot.
                if (!_sessions.TryGetValue(id, out session) || (onlyIfIdle && DateTime.Now - session.LastSeen <= SessionIdle))
                    return;
                _sessions.Remove(id);
                LastActivity = DateTime.Now;
            }
            Program.Log("session " + Short(id) + " ended (" + why + ")");
            // Because the session is already out of _sessions, HolderOf stops reporting it as a
            // holder before the windows confirm the releases.
            await ReleaseAllAsync(session).ConfigureAwait(false);
        }

        /// <summary>
        /// Takes a snapshot of idle ids under the lock, then ends them one after another. Each end
        /// awaits its lease releases before the next one starts.
        /// </summary>
        public async Task SweepAsync()
        {
            List<string> stale;
            lock (_lock)
                stale = _sessions.Values.Where(s => DateTime.Now - s.LastSeen > SessionIdle).Select(s => s.Id).ToList();
            foreach (string id in stale)
                await EndAsync(id, "no heartbeat for " + ((int)SessionIdle.TotalMinutes) + " min", onlyIfIdle: true).ConfigureAwait(false);
        }

        /// <summary>
        /// Returns the cached window list if it is younger than CacheFor, otherwise scans again.
        /// The scan runs outside the lock, so two concurrent callers can both scan, and the one
        /// that stores last wins. The cached list object is handed out as it is, so every caller
        /// within the window shares it.
        /// </summary>
        public async Task<List<VsInstance>> InstancesAsync(bool fresh = false)
        {
            lock (_lock)
            {
                // For example, after a scan at time t, a call at t+1.5 s gets the cached list and
                // a call at t+2.1 s scans again.
                if (!fresh && DateTime.Now - _instancesAt < CacheFor)
                    return _instances;
            }
            List<VsInstance> found = await Discovery.FindAsync(_vs).ConfigureAwait(false);
            lock (_lock)
            {
                _instances = found;
                _instancesAt = DateTime.Now;
            }
            return found;
        }

        // --- path helpers

        private static string Normalize(string path)
        {
            try
            {
                // Trims whitespace, then surrounding quotes, resolves a relative path against the
                // current directory and strips trailing separators. A root such as C:\ therefore
                // becomes C:, and IsUnder still matches it because it appends the backslash back.
                // Any exception, such as an empty string or illegal characters, gives null, and
                // callers treat null as unusable.
                return System.IO.Path.GetFullPath(path.Trim().Trim('"')).TrimEnd('\\', '/');
            }
            catch
            {
                return null;
            }
        }

        private static bool IsUnder(string path, string dir)
        {
            // Matches the same directory or a descendant, ignoring case. The appended backslash
            // stops C:\App from matching C:\Apple. Only the backslash is checked as a separator.
            return path.Equals(dir, StringComparison.OrdinalIgnoreCase) ||
                   path.StartsWith(dir + "\\", StringComparison.OrdinalIgnoreCase);
        }

        private static int Depth(string path)
        {
            // Counts path segments: C:\Work\App has depth 3 and C:\Work\App\Main has depth 4.
            return path.Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries).Length;
        }

        /// <summary>
        /// Scores how well a window's solution directory relates to the session folders, and keeps
        /// the best score over all folders. Zero means no relation. A folder at or under the
        /// solution directory scores 1000 plus the directory length, so the deepest enclosing
        /// solution wins: folder C:\Work\App\src with solution dir C:\Work\App gives 1011. A
        /// solution directory up to three levels below a folder scores 500 minus the level gap:
        /// folder C:\Work with C:\Work\App\Main gives 500 - (4 - 2) = 498. Any enclosing solution
        /// therefore outranks any nested one.
        /// </summary>
        private static int Score(VsInstance i, IEnumerable<string> folders)
        {
            // A window that reports no SolutionDir scores 0 and can never be picked by folder.
            string sln = i.SolutionDir?.TrimEnd('\\');
            if (sln == null)
                return 0;
            int best = 0;
            foreach (string f in folders)
            {
                if (IsUnder(f, sln))
                    best = Math.Max(best, 1000 + sln.Length); // the solution lives here or above the folder
                else if (IsUnder(sln, f) && Depth(sln) - Depth(f) <= 3)
                    best = Math.Max(best, 500 - (Depth(sln) - Depth(f))); // a solution dir just below the folder
            }
            return best;
        }

        /// <summary>
        /// Matches a window by a user-supplied text. A number matches either the port or the
        /// process id. Any other text is a case-insensitive substring search on Solution, narrowed
        /// to exact matches on Name or Solution when there are any. For example, "App" finds both
        /// C:\App\App.sln and C:\AppTests\AppTests.sln, but if one of them has the Name App, only
        /// that one is returned. Windows with no Solution never match by text.
        /// </summary>
        private static List<VsInstance> MatchName(List<VsInstance> instances, string which)
        {
            int port;
            if (int.TryParse(which, out port))
                return instances.Where(i => i.Port == port || i.ProcessId == port).ToList();
            var hits = instances.Where(i => i.Solution != null && i.Solution.IndexOf(which, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
            var exact = hits.Where(i => i.Name.Equals(which, StringComparison.OrdinalIgnoreCase) ||
                                        i.Solution.Equals(which, StringComparison.OrdinalIgnoreCase)).ToList();
            return exact.Count > 0 ? exact : hits;
        }

        private static string Running(List<VsInstance> instances)
        {
            // Builds the tail of the error messages from each window's ToString, or says that none
            // is running.
            return instances.Count == 0
                ? "No Visual Studio window with VsMcp is running."
                : "Running: " + string.Join("; ", instances.Select(i => i.ToString())) + ".";
        }

        /// <summary>The Claude session holding this solution (one Claude session per solution at a time).</summary>
        private Session HolderOf(string solution, Session except)
        {
            // The lock is taken again even when Choose already holds it; C# monitors are
            // reentrant, so this nesting does not deadlock. The except argument lets a session
            // never count as its own competitor.
            lock (_lock)
                return _sessions.Values.FirstOrDefault(s => !ReferenceEquals(s, except) && Launcher.SameSolution(s.Current, solution));
        }

        private static VsInstance WindowOf(List<VsInstance> instances, string solution)
        {
            // An exact, case-insensitive Solution match wins. Launcher.SameSolution is only the
            // fallback. In each pass the first hit in list order is returned.
            return instances.FirstOrDefault(i => i.Solution != null && i.Solution.Equals(solution, StringComparison.OrdinalIgnoreCase))
                   ?? instances.FirstOrDefault(i => Launcher.SameSolution(i.Solution, solution));
        }

        private static string InUse(Session holder)
        {
            // The message shows only the file name of the holder's solution, with its owner, its
            // first folder (or ? when it has none) and its start time as hours and minutes.
            return "Already in use: solution '" + System.IO.Path.GetFileName(holder.Current) +
                   "' is routed to another Claude session ('" + holder.Owner + "', " +
                   $"folder {holder.Folders.FirstOrDefault() ?? "?"}, since {holder.Started:HH:mm}). Only one session per solution: work on a different " +
                   "solution, or ask the user to end that session.";
        }

        /// <summary>
        /// Points the session at its window: sticky (the session's own solution first),
        /// then name/path matching, then its folder, then starting Visual Studio on the
        /// folder's solution. A solution held by another session is never shared.
        /// </summary>
        public async Task<VsInstance> ResolveAsync(Session s, string explicitSolution)
        {
            // Works in up to three steps: Pick on the cached list, Pick again on a fresh scan,
            // then a launch when the last Pick allowed it.
            List<VsInstance> instances = await InstancesAsync().ConfigureAwait(false);
            string error;
            bool canStart;
            VsInstance picked = Pick(instances, s, explicitSolution, out error, out canStart);
            if (picked == null)
            {
                instances = await InstancesAsync(fresh: true).ConfigureAwait(false); // a window may have just opened or closed
                picked = Pick(instances, s, explicitSolution, out error, out canStart);
            }
            // canStart is true only when Pick reached its last branch: no explicit solution, no
            // matching Current, no Pin and no folder score above zero.
            if (picked == null && canStart)
                picked = await StartForAsync(s, instances, null).ConfigureAwait(false);
            // The message comes from the last Pick. Failures inside StartForAsync throw their own
            // exceptions instead of reaching this line.
            if (picked == null)
                throw new InvalidOperationException(error);
            return picked;
        }

        /// <summary>
        /// Chooses a window without any network calls. It tries, in order, the explicit solution
        /// argument, the session's Current solution, its Pin, and then folder scores. It returns
        /// null with a message in error, and sets canStart only when starting Visual Studio is the
        /// remaining option.
        /// </summary>
        private VsInstance Pick(List<VsInstance> instances, Session s, string explicitSolution, out string error, out bool canStart)
        {
            error = null;
            canStart = false;
            if (!string.IsNullOrWhiteSpace(explicitSolution))
            {
                // An explicit solution returns the single match directly, without Choose. It
                // changes neither Current nor How, and checks no holder here; CallAsync runs the
                // holder check for explicit solutions that need a lease.
                var named = MatchName(instances, explicitSolution.Trim());
                if (named.Count == 1)
                    return named[0];
                error = named.Count > 1
                    ? "'" + explicitSolution + "' matches several solutions: " + string.Join("; ", named.Select(h => h.Solution)) + ". Be more specific."
                    : "No Visual Studio window has '" + explicitSolution + "' open. " + Running(instances);
                return null;
            }
            // The rest of the method runs under the lock, because Choose writes the session fields
            // and HolderOf reads other sessions.
            lock (_lock)
            {
                if (s.Current != null)
                {
                    // Staying on Current requires exact case-insensitive equality of the Solution
                    // string. It skips Choose because the session already routes there.
                    VsInstance mine = instances.FirstOrDefault(i => i.Solution != null && i.Solution.Equals(s.Current, StringComparison.OrdinalIgnoreCase));
                    if (mine != null)
                        return mine; // the session's solution stays with the session
                }
                // A Pin takes priority over folder matching and never falls back to it. A Pin that
                // matches no window or several windows is an error until action=auto clears it.
                if (s.Pin != null)
                {
                    var named = MatchName(instances, s.Pin);
                    if (named.Count == 1)
                        return Choose(s, named[0], "selected '" + s.Pin + "'", out error);
                    error = named.Count > 1
                        ? "The selected solution '" + s.Pin + "' matches several windows: " + string.Join("; ", named.Select(h => h.Solution)) + ". Call vs_session action=select with a more specific name."
                        : "The selected solution '" + s.Pin + "' is not open in any Visual Studio window. " + Running(instances) +
                          " Call vs_session action=open to start Visual Studio on it, action=select for another window, or action=auto.";
                    return null;
                }
                // Only windows with a positive Score take part, sorted from best to worst.
                var scored = instances.Select(i => new { i, score = Score(i, s.Folders) }).Where(x => x.score > 0)
                                      .OrderByDescending(x => x.score).ToList();
                // A winner needs to be the only scored window, or to strictly outscore the
                // runner-up. For example, two solutions in the same directory C:\Work\App both
                // score 1011 for folder C:\Work\App\src, which is a tie, so the user must choose.
                if (scored.Count == 1 || (scored.Count > 1 && scored[0].score > scored[1].score))
                {
                    // The first folder that relates to the winner is named in How and in the
                    // routing log line.
                    string f = s.Folders.FirstOrDefault(fd => Score(scored[0].i, new[] { fd }) > 0);
                    return Choose(s, scored[0].i, "its solution folder matches this session's folder " + f, out error);
                }
                if (scored.Count > 1)
                {
                    error = "Several Visual Studio windows match this session's folder (" + string.Join(", ", s.Folders) +
                            "): " + string.Join("; ", scored.Where(x => x.score == scored[0].score).Select(x => x.i.ToString())) +
                            ". Call vs_session action=select solution=<name>, or pass 'solution' on the call.";
                    return null;
                }
                // Reached only when nothing matched at all, so ResolveAsync may try to start
                // Visual Studio from the session folders.
                canStart = true;
                error = "No Visual Studio window has a solution in this session's folder (" + string.Join(", ", s.Folders) + ")" +
                        ", and none was found to start. " + Running(instances) +
                        " Call vs_session action=open solution=<path to .sln/.slnx> to start Visual Studio on one, action=select solution=<name or port> to use a running window, or pass 'solution' on the call.";
                return null;
            }
        }

        /// <summary>Routes the session to an already running (not yet used) window. Call with _lock held.</summary>
        private VsInstance Choose(Session s, VsInstance i, string how, out string error)
        {
            error = null;
            if (i.Solution != null)
            {
                Session holder = HolderOf(i.Solution, s);
                if (holder != null)
                {
                    error = InUse(holder);
                    return null;
                }
            }
            // The log line is written only when the routed solution changes, so repeated resolves
            // of the same window stay quiet.
            if (i.Solution != null && !string.Equals(s.Current, i.Solution, StringComparison.OrdinalIgnoreCase))
                Program.Log($"session {Short(s.Id)} routed to {i} ({how})");
            // A window with no Solution leaves Current null, so the next Pick runs its matching
            // steps again instead of sticking to that window.
            s.Current = i.Solution;
            s.How = how;
            return i;
        }

        /// <summary>
        /// Starts Visual Studio on a solution when nothing is running. Only one start per
        /// solution is ever in flight: another session waiting for the same solution joins
        /// the first one's window. Starts are capped at 25 windows.
        /// </summary>
        private async Task<VsInstance> StartForAsync(Session s, List<VsInstance> instances, string explicitPath)
        {
            // What solution, and how the router knows it. explicitPath is the 'solution' argument of vs_session action=open: a
            // .sln/.slnx, or a folder holding exactly one. Without it the session's own folder is the only sure signal.
            string solution;
            if (explicitPath != null)
            {
                // A folder is replaced by the one solution found in it. A path that is not a
                // folder is kept as a file path and checked for existence further down, once no
                // open window already has it.
                solution = Normalize(explicitPath);
                if (solution != null && System.IO.Directory.Exists(solution))
                {
                    var found = Launcher.FindSolutions(new[] { solution });
                    if (found.Count != 1)
                        throw new InvalidOperationException(found.Count == 0
                            ? "No .sln/.slnx found in or near " + solution + "."
                            : "Several solutions near " + solution + ": " + string.Join("; ", found) + ". Give the file.");
                    solution = found[0];
                }
                if (solution == null)
                    throw new InvalidOperationException("Solution file not found: " + explicitPath);
            }
            else
            {
                // Without an explicit path, exactly one candidate found from the session folders
                // is required. Zero candidates and several candidates each throw with their own
                // guidance.
                var candidates = Launcher.FindSolutions(s.Folders);
                if (candidates.Count == 0)
                    throw new InvalidOperationException(
                        "No Visual Studio window has a solution in this session's folder (" + string.Join(", ", s.Folders) +
                        "), and no .sln/.slnx was found there (or up to 3 folders up / 2 down) to start one. " + Running(instances) +
                        " Call vs_session action=open solution=<path>, or action=select solution=<name or port> for a running window.");
                if (candidates.Count > 1)
                    throw new InvalidOperationException(
                        "No Visual Studio window has a solution in this session's folder, and several solutions are there: " +
                        string.Join("; ", candidates) + ". Call vs_session action=open solution=<one of them> to start Visual Studio on it.");
                solution = candidates[0];
            }
            // This text only describes the source of the solution in How and in the log.
            string asked = explicitPath != null ? "the solution asked for" : "the solution found from this session's folder";

            // A window that already has the solution is reused before any file check or cap check.
            VsInstance open = WindowOf(instances, solution);
            if (open != null)
                return ChooseOrThrow(s, open, "it already has " + asked);

            // Refuses before launching when another session already routes to this solution, even
            // though no window has it yet.
            Session holder = HolderOf(solution, s);
            if (holder != null)
                throw new InvalidOperationException(InUse(holder));
            if (explicitPath != null && !System.IO.File.Exists(solution))
                throw new InvalidOperationException("Solution file not found: " + explicitPath);

            // Launches are deduplicated by Launcher.SolutionKey, compared ignoring case, rather
            // than by the raw path string.
            string launchKey = Launcher.SolutionKey(solution);
            bool start;
            lock (_lock)
            {
                // The cap counts discovered windows plus launches younger than StartupWait. For
                // example, 3 windows and a launch started 30 s ago make 4.
                int live = instances.Count + _launching.Count(kv => DateTime.Now - kv.Value < StartupWait);
                if (live >= VsClient.MaxInstances)
                    throw new InvalidOperationException(
                        $"{VsClient.MaxInstances} Visual Studio windows are already running, the most the bridge handles. " +
                        "Close one, or use a running window with vs_session action=select. " + Running(instances));
                // A launch starts only when none is pending for this key or the pending one is
                // older than StartupWait. Otherwise this call skips Launcher.Start and only polls,
                // sharing the first session's launch.
                start = !_launching.TryGetValue(launchKey, out DateTime pending) || DateTime.Now - pending > StartupWait;
                if (start)
                    _launching[launchKey] = DateTime.Now; // another session waiting for this solution joins this start
            }
            if (start)
            {
                Program.Log("session " + Short(s.Id) + ": no window has " + solution + "; starting Visual Studio on it");
                try
                {
                    // The process id is recorded under the starting session, which later lets only
                    // that session close the window.
                    int pid = Launcher.Start(solution);
                    lock (_lock)
                        _startedBy[pid] = s;
                }
                catch
                {
                    // A failed launch drops its _launching entry so that the next call can try
                    // again, and the exception reaches the caller unchanged.
                    lock (_lock)
                        _launching.Remove(launchKey);
                    throw;
                }
            }
            // Polls every 2 s with a fresh scan until a window has the solution or StartupWait
            // runs out.
            DateTime deadline = DateTime.Now + StartupWait;
            while (DateTime.Now < deadline)
            {
                await Task.Delay(2000).ConfigureAwait(false);
                var window = WindowOf(await InstancesAsync(fresh: true).ConfigureAwait(false), solution);
                if (window != null)
                {
                    lock (_lock)
                        _launching.Remove(launchKey);
                    return ChooseOrThrow(s, window, "the bridge started Visual Studio on " + asked);
                }
            }
            // The _launching entry is not removed on timeout. Once it is older than StartupWait,
            // it neither blocks a new start nor counts toward the cap.
            throw new System.TimeoutException(
                $"Visual Studio was started on {solution} but its MCP server has not answered within {(int)StartupWait.TotalSeconds} s. " +
                "It may still be loading (large solutions take a while): call again in a minute.");
        }

        /// <summary>
        /// Takes the lock for Choose and turns its null result into an exception that carries
        /// Choose's message.
        /// </summary>
        private VsInstance ChooseOrThrow(Session s, VsInstance i, string how)
        {
            lock (_lock)
            {
                return Choose(s, i, how, out string error) ?? throw new InvalidOperationException(error);
            }
        }

        // --- leased forwarding

        private async Task<bool> HasLeasesAsync(VsInstance i)
        {
            // The capability is cached per port and process id, so a new process on a reused port
            // is probed again. An example key is 8123:4567.
            string key = i.Port + ":" + i.ProcessId;
            lock (_lock)
                if (_hasLeases.TryGetValue(key, out bool known))
                    return known;
            bool leased;
            try
            {
                // A window counts as lease-capable when its tool list contains claim_solution.
                leased = (await _vs.ListToolsAsync(i.Port).ConfigureAwait(false)).Any(t => (string)t["name"] == "claim_solution");
            }
            catch
            {
                // A failed probe (a busy window, a timeout) is not cached: this call goes on as if
                // there were no leases, and the next call probes again.
                return false;
            }
            lock (_lock)
                _hasLeases[key] = leased; // cached per port and process
            return leased;
        }

        /// <summary>
        /// Looks up the session's lease by the window's Solution string. A window without a
        /// Solution never has a lease.
        /// </summary>
        private string LeaseFor(Session s, VsInstance i)
        {
            lock (_lock)
                return i.Solution != null && s.Leases.TryGetValue(i.Solution, out string lease) ? lease : null;
        }

        /// <summary>
        /// A null lease removes the entry for the window's solution. A window without a Solution is
        /// never recorded.
        /// </summary>
        private void SetLease(Session s, VsInstance i, string lease)
        {
            if (i.Solution == null)
                return;
            lock (_lock)
            {
                if (lease == null)
                    s.Leases.Remove(i.Solution);
                else
                    s.Leases[i.Solution] = lease;
            }
        }

        private static string Text(JObject result)
        {
            // Joins the text of every content item with newlines. A result with no content array
            // gives an empty string.
            return string.Join("\n", (result["content"] as JArray ?? new JArray()).Select(c => (string)c["text"]));
        }

        private static bool IsError(JObject result)
        {
            // A missing or non-true isError counts as success.
            return (bool?)result["isError"] == true;
        }

        /// <summary>
        /// When the text parses as JSON with an error field, that field is returned. Any other
        /// text, including text that is not JSON, is returned whole.
        /// </summary>
        private static string ErrorText(JObject result)
        {
            string text = Text(result);
            try
            {
                return (string)JObject.Parse(text)["error"] ?? text;
            }
            catch (JsonReaderException)
            {
                return text;
            }
        }

        /// <summary>
        /// Claims the window's solution for this session and records the returned lease. It returns
        /// null on success and the window's error message on refusal. A lease already recorded is
        /// sent along with the claim.
        /// </summary>
        private async Task<string> ClaimAsync(Session s, VsInstance i, bool retryAfterForce = true)
        {
            var args = new JObject { ["owner"] = s.Owner, ["solution"] = i.Port.ToString() };
            string existing = LeaseFor(s, i);
            if (existing != null)
                args["lease"] = existing;
            JObject result = await _vs.CallToolAsync(i.Port, "claim_solution", args, TimeSpan.FromSeconds(30)).ConfigureAwait(false);
            if (IsError(result))
            {
                // Any refusal clears the recorded lease, so later calls do not send a lease the
                // window rejected.
                SetLease(s, i, null);
                string message = ErrorText(result);
                // The forced release happens only when the refusal names this session's own owner
                // in single quotes, for example 'Claude session abcdef12'. The retry runs with
                // retryAfterForce false, so this happens at most once per claim.
                if (retryAfterForce && message.Contains("'" + s.Owner + "'"))
                {
                    // We hold a stale lease of this session (bridge or session restarted);
                    // this session is the only possible holder, so releasing is safe.
                    Program.Log($"session {Short(s.Id)}: {i} holds a stale lease of this session; releasing it");
                    await _vs.CallToolAsync(i.Port, "release_solution", new JObject { ["solution"] = i.Port.ToString(), ["force"] = true }, TimeSpan.FromSeconds(30)).ConfigureAwait(false);
                    return await ClaimAsync(s, i, retryAfterForce: false).ConfigureAwait(false);
                }
                return message;
            }
            // Success is expected to carry JSON text with a lease field, which becomes the
            // recorded lease.
            SetLease(s, i, (string)JObject.Parse(Text(result))["lease"]);
            Program.Log("session " + Short(s.Id) + " claimed " + i.Solution);
            return null;
        }

        /// <summary>Forwards one MCP tool call to the session's Visual Studio, holding leases where patched.</summary>
        public async Task<JObject> CallAsync(Session s, string tool, JObject args)
        {
            // open_solution is how a session asks for ANOTHER solution: path it at the window holding it instead of
            // letting the active one open it, then pin the session to that window (same as asking vs_session action=open).
            if (tool == "open_solution" && !string.IsNullOrWhiteSpace((string)args["path"]))
            {
                // A fresh scan is used so that a window that has just opened the path is found.
                var windows = await InstancesAsync(fresh: true).ConfigureAwait(false);
                VsInstance open = WindowOf(windows, (string)args["path"]);
                if (open != null)
                {
                    bool handover;
                    // The session hands over only when it moves to a different solution. Re-asking
                    // for the current one keeps its leases.
                    lock (_lock)
                        handover = !string.Equals(s.Current, open.Solution, StringComparison.OrdinalIgnoreCase);
                    // Throws before anything is released when another session holds the solution,
                    // so a refused switch leaves the session's leases as they were.
                    ChooseOrThrow(s, open, "it already has the solution asked for");
                    if (handover)
                        await ReleaseAllAsync(s).ConfigureAwait(false);
                    lock (_lock)
                        s.Pin = open.Solution;
                    // Answered by the bridge itself: the window that already has the solution is
                    // not contacted.
                    return TextResult(new JObject { ["opened"] = open.Solution, ["already_open"] = true, ["port"] = open.Port });
                }
                // nothing holds it: let Visual Studio open it here, on the session's own window
            }

            string explicitSolution = (string)args["solution"];
            // Resolution can route the session, launch Visual Studio or throw; the exception is
            // not turned into an error result here.
            VsInstance target = await ResolveAsync(s, explicitSolution).ConfigureAwait(false);
            bool leased = await HasLeasesAsync(target).ConfigureAwait(false);
            // The clone leaves the caller's args untouched, because solution and lease are
            // rewritten below.
            var forwarded = (JObject)args.DeepClone();
            forwarded["solution"] = target.Port.ToString(); // the bridge already knows which window performs this call

            if (leased)
            {
                // Direct claim and release calls pass through with the recorded lease filled in
                // when the caller gave none. The recorded lease follows the reply: a successful
                // claim stores the new lease and a successful release clears it. These calls
                // return early and skip the automatic leasing below.
                if (tool == "release_solution" || tool == "claim_solution")
                {
                    if (forwarded["lease"] == null && LeaseFor(s, target) != null)
                        forwarded["lease"] = LeaseFor(s, target);
                    JObject own = await _vs.CallToolAsync(target.Port, tool, forwarded, CallTimeout).ConfigureAwait(false);
                    if (!IsError(own))
                        SetLease(s, target, tool == "claim_solution" ? (string)JObject.Parse(Text(own))["lease"] : null);
                    return own;
                }
            }
            // A caller that supplies its own lease bypasses the bridge's leasing entirely, and so
            // does the reclaim on failure below.
            bool needsLease = leased && !LeaseFree.Contains(tool) && args["lease"] == null;
            if (needsLease)
            {
                // A selected solution cannot follow the session to another window: refuse up
                // front instead of failing with "Available leases are on windows: ...".
                if (target.Solution != null && !string.IsNullOrWhiteSpace(explicitSolution))
                {
                    Session holder = HolderOf(target.Solution, s);
                    if (holder != null)
                        return ErrorResult(InUse(holder));
                }
                // A claim is made only when no lease is recorded for this window. Otherwise the
                // recorded one is sent.
                if (LeaseFor(s, target) == null)
                {
                    string claimError = await ClaimAsync(s, target).ConfigureAwait(false);
                    if (claimError != null)
                        return ErrorResult(claimError);
                }
                forwarded["lease"] = LeaseFor(s, target);
            }

            JObject result = await _vs.CallToolAsync(target.Port, tool, forwarded, CallTimeout).ConfigureAwait(false);
            // Both recovery branches depend on the exact wording of the window's error text. A
            // reclaim retries the call only once, and the second result is returned as it is.
            if (needsLease && IsError(result) && Text(result).Contains("Claim the solution first"))
            {
                // The holder changed between our check and the call: reclaim once.
                SetLease(s, target, null);
                string claimError = await ClaimAsync(s, target).ConfigureAwait(false);
                if (claimError != null)
                    return ErrorResult(claimError);
                forwarded["lease"] = LeaseFor(s, target);
                result = await _vs.CallToolAsync(target.Port, tool, forwarded, CallTimeout).ConfigureAwait(false);
            }
            else if (needsLease && IsError(result) && Text(result).Contains("In use:"))
            {
                // Another session holds it now: our recorded lease is void.
                SetLease(s, target, null);
            }
            return result;
        }

        /// <summary>
        /// Hands back every lease the session holds. It returns the solutions whose release the
        /// window confirmed.
        /// </summary>
        public async Task<List<string>> ReleaseAllAsync(Session s)
        {
            List<KeyValuePair<string, string>> held;
            lock (_lock)
            {
                // The snapshot and the clear happen under one lock, so concurrent callers never
                // release the same lease twice. The local record is gone even if a window later
                // refuses or fails the release.
                held = s.Leases.ToList();
                s.Leases.Clear();
            }
            var released = new List<string>();
            if (held.Count == 0)
                return released;
            List<VsInstance> instances = await InstancesAsync(fresh: true).ConfigureAwait(false);
            foreach (var kv in held)
            {
                // A lease is matched to its window by exact case-insensitive Solution on a fresh
                // scan. When no window still has that solution, the lease is skipped.
                VsInstance i = instances.FirstOrDefault(x => x.Solution != null && x.Solution.Equals(kv.Key, StringComparison.OrdinalIgnoreCase));
                if (i == null)
                    continue; // the window is gone and took the lease with it
                try
                {
                    var args = new JObject { ["solution"] = i.Port.ToString(), ["lease"] = kv.Value };
                    JObject result = await _vs.CallToolAsync(i.Port, "release_solution", args, TimeSpan.FromSeconds(5)).ConfigureAwait(false);
                    if (!IsError(result))
                    {
                        released.Add(i.Solution);
                        Program.Log("session " + Short(s.Id) + " released " + i.Solution);
                    }
                }
                catch (Exception x)
                {
                    // A failed release is only logged, and the loop goes on with the remaining
                    // leases.
                    Program.Log("release of " + i.Solution + " failed: " + x.Message);
                }
            }
            return released;
        }

        /// <summary>MCP tool result wrapper.</summary>
        public static JObject ErrorResult(string message)
        {
            // The message is wrapped as indented JSON with an error field, which is the same shape
            // ErrorText reads back from window results.
            return new JObject
            {
                ["content"] = new JArray(new JObject { ["type"] = "text", ["text"] = new JObject { ["error"] = message }.ToString(Formatting.Indented) }),
                ["isError"] = true,
            };
        }

        public static JObject TextResult(JToken value)
        {
            // A string value becomes the text as it is. Any other token becomes indented JSON.
            return new JObject
            {
                ["content"] = new JArray(new JObject
                {
                    ["type"] = "text",
                    ["text"] = value.Type == JTokenType.String ? (string)value : value.ToString(Formatting.Indented),
                }),
                ["isError"] = false,
            };
        }

        // ------------------------------------------------------------------ bridge tools

        /// <summary>Definition of the bridge's own tool, listed next to the VS tools.</summary>
        public static JObject SessionTool()
        {
            // Describes vs_session for tool listings. action defaults to status, and save applies
            // only to close.
            return new JObject
            {
                ["name"] = "vs_session",
                ["description"] =
                    "Which Visual Studio window this Claude session uses. The bridge picks it automatically: the window whose open " +
                    "solution is in this session's working folder, starting Visual Studio on the folder's solution when no window has it. " +
                    "action=status shows the choice, every running window and every Claude session; action=select pins a running window " +
                    "(solution name, path fragment or port) for the rest of the session; action=open starts Visual Studio on a solution " +
                    "file (or a folder holding one) and uses that window, reusing a window that already has it; action=auto goes back to " +
                    "matching by folder; action=release gives back this session's solution so another session can use it; action=close " +
                    "closes a window this session started (the session's own window, or 'solution'), refusing while it debugs, builds or " +
                    "has unsaved changes unless save=true saves them first. Other windows are never closed: ask the user.",
                ["inputSchema"] = new JObject
                {
                    ["type"] = "object",
                    ["properties"] = new JObject
                    {
                        ["action"] = new JObject { ["type"] = "string", ["enum"] = new JArray("status", "select", "open", "auto", "release", "close"), ["default"] = "status", ["description"] = "status | select | open | auto | release | close" },
                        ["solution"] = new JObject { ["type"] = "string", ["description"] = "select, close: part of the solution's name or path, or a VsMcp port; open: path of a .sln/.slnx or of a folder holding one" },
                        ["save"] = new JObject { ["type"] = "boolean", ["default"] = false, ["description"] = "close: save unsaved changes first. Without it a window with unsaved changes stays open and they are listed" },
                    },
                },
            };
        }

        /// <summary>
        /// Handles vs_session: status, select, open, auto, release and close. Select and open
        /// give back this session's solution first, so the session still holds exactly one
        /// solution at a time.
        /// </summary>
        public async Task<JObject> SessionAsync(Session s, JObject args)
        {
            // A missing action means status, and the action is compared in lower case.
            string action = ((string)args["action"] ?? "status").ToLowerInvariant();
            // A missing solution becomes an empty string, and every action that needs it checks
            // the length.
            string which = ((string)args["solution"] ?? "").Trim();
            switch (action)
            {
                case "status":
                    // Status falls through to the StatusAsync report at the end, like select, open
                    // and auto.
                    break;

                case "select":
                    if (which.Length == 0)
                        return ErrorResult("action=select needs 'solution' (part of its name or path, or a port).");
                    List<VsInstance> instances = await InstancesAsync(fresh: true).ConfigureAwait(false);
                    var hits = MatchName(instances, which);
                    if (hits.Count != 1)
                        return ErrorResult(hits.Count > 1
                            ? "'" + which + "' matches several solutions: " + string.Join("; ", hits.Select(h => h.Solution)) + ". Be more specific."
                            : "No Visual Studio window has '" + which + "' open. " + Running(instances) + " Use action=open to start one.");
                    // The holder check comes before the release, so a refused select keeps the
                    // session's current solution and leases.
                    Session holder = hits[0].Solution != null ? HolderOf(hits[0].Solution, s) : null;
                    if (holder != null)
                        return ErrorResult(InUse(holder));
                    await ReleaseAllAsync(s).ConfigureAwait(false);
                    lock (_lock)
                    {
                        // Current is cleared so that the next Pick reaches the Pin and routes
                        // through Choose. When the window has no Solution, the typed text becomes
                        // the Pin instead.
                        s.Pin = hits[0].Solution ?? which;
                        s.Current = null;
                    }
                    break;

                case "open":
                    if (which.Length == 0)
                        return ErrorResult("action=open needs 'solution': the path of a .sln/.slnx, or of a folder holding one.");
                    List<VsInstance> running = await InstancesAsync(fresh: true).ConfigureAwait(false);
                    VsInstance window;
                    try
                    {
                        // Leases and Current are given up before the launch. If StartForAsync then
                        // throws, the session keeps neither, and its Pin is left unchanged.
                        await ReleaseAllAsync(s).ConfigureAwait(false);
                        lock (_lock)
                            s.Current = null; // start routing from a clean state
                        window = await StartForAsync(s, running, which).ConfigureAwait(false);
                    }
                    catch (Exception x)
                    {
                        return ErrorResult(x.Message);
                    }
                    // Pinning keeps later calls on the opened window instead of folder matching.
                    lock (_lock)
                        s.Pin = window.Solution;
                    break;

                case "auto":
                    // Clearing both fields sends the next Pick back to folder scores.
                    lock (_lock)
                    {
                        s.Pin = null;
                        s.Current = null;
                    }
                    break;

                case "release":
                    // Returns the solutions actually released instead of the status report.
                    var released = await ReleaseAllAsync(s).ConfigureAwait(false);
                    lock (_lock)
                        s.Current = null;
                    return TextResult(new JObject { ["released"] = new JArray(released.ToArray()) });

                case "close":
                    var found = await InstancesAsync(fresh: true).ConfigureAwait(false);
                    VsInstance target;
                    if (which.Length > 0)
                    {
                        // A named target must match exactly one window. Without a name, the
                        // session's own routing decides the target.
                        var matches = MatchName(found, which);
                        if (matches.Count == 1)
                            target = matches[0];
                        else
                            return ErrorResult(matches.Count > 1
                                ? "'" + which + "' matches several solutions: " + string.Join("; ", matches.Select(h => h.Solution)) + ". Be more specific."
                                : "No Visual Studio window has '" + which + "' open. " + Running(found));
                    }
                    else
                    {
                        string error;
                        // This Pick can route the session through Choose as a side effect, just as
                        // a normal call would.
                        target = Pick(found, s, null, out error, out _);
                        if (target == null)
                            return ErrorResult(error);
                    }
                    return await CloseWindowAsync(s, target, (bool?)args["save"] == true).ConfigureAwait(false);

                default:
                    return ErrorResult("action must be status, select, open, auto, release or close.");
            }
            return TextResult(await StatusAsync(s).ConfigureAwait(false));
        }

        /// <summary>
        /// vs_session action=close: closes the solution window this session started, keeping any window
        /// the user opened. A window busy debugging or building is left alone; unsaved
        /// changes are reported back (or saved, with save=true) because closing is the one step that loses them.
        /// </summary>
        private async Task<JObject> CloseWindowAsync(Session s, VsInstance window, bool save)
        {
            bool started;
            lock (_lock)
                started = _startedBy.TryGetValue(window.ProcessId, out Session owner) && ReferenceEquals(owner, s);
            if (!started)
                return ErrorResult($"Not closed: this session did not start {window} (process {window.ProcessId}). Ask the user to close it.");

            string port = window.Port.ToString();
            // The checks go through CallAsync, so they are routed by port and claim a lease when
            // the window requires one.
            JObject result = await CallAsync(s, "debug_state", new JObject { ["solution"] = port }).ConfigureAwait(false);
            if (IsError(result))
                return result;
            string debugMode = (string)JObject.Parse(Text(result))["mode"];
            // Any mode other than design refuses, including a missing mode, which reads as null.
            if (debugMode != "design")
                return ErrorResult($"Not closed: the debugger is in {debugMode} mode in {window}. Call debug_stop first.");

            result = await CallAsync(s, "build_status", new JObject { ["solution"] = port }).ConfigureAwait(false);
            if (IsError(result))
                return result;
            if ((string)JObject.Parse(Text(result))["state"] == "in_progress")
                return ErrorResult($"Not closed: a build is running in {window}. Wait for it or call build_cancel first.");

            bool saved = false;
            if (save)
            {
                result = await CallAsync(s, "save_all", new JObject { ["solution"] = port }).ConfigureAwait(false);
                if (IsError(result))
                    return result;
                saved = (bool?)JObject.Parse(Text(result))["saved"] == true;
            }
            result = await CallAsync(s, "documents", new JObject { ["solution"] = port, ["action"] = "list", ["unsaved_only"] = true }).ConfigureAwait(false);
            if (IsError(result))
                return result;
            var unsaved = JObject.Parse(Text(result));
            // A missing unsaved_count also refuses, because null is not equal to 0.
            if ((int?)unsaved["unsaved_count"] != 0)
            {
                var documents = (unsaved["documents"] as JArray ?? new JArray()).Select(d => (string)d["path"]);
                return ErrorResult($"Not closed: {window} has unsaved changes in {string.Join("; ", documents)}. " +
                                   "Pass save=true to save them first, or use documents to close them.");
            }

            try
            {
                var exitArgs = new JObject { ["solution"] = port, ["command"] = "File.Exit" };
                // File.Exit is sent straight to the window, carrying the recorded lease if there
                // is one.
                string lease = LeaseFor(s, window);
                if (lease != null)
                    exitArgs["lease"] = lease;
                var exited = await _vs.CallToolAsync(window.Port, "execute_command", exitArgs, TimeSpan.FromSeconds(20)).ConfigureAwait(false);
                if (IsError(exited))
                    return exited;
            }
            catch (Exception x)
            {
                // An exception here is only logged. The process wait below decides whether the
                // close succeeded.
                Program.Log($"close of {window}: {x.Message}");
            }

            var deadline = DateTime.Now + TimeSpan.FromSeconds(60);
            // Polls every 500 ms. A window still alive after 60 s gets an error, and the bridge's
            // records about it are kept.
            while (Discovery.IsDevenvAlive(window.ProcessId))
            {
                if (DateTime.Now > deadline)
                    return ErrorResult($"{window} (process {window.ProcessId}) was told to close but is still open after 60 s. " +
                                       "It may be showing a dialog: ask the user to look at it.");
                await Task.Delay(500).ConfigureAwait(false);
            }

            lock (_lock)
            {
                // Once the process is gone, its start record, its lease and any Current or Pin
                // pointing at its solution are dropped.
                _startedBy.Remove(window.ProcessId);
                if (window.Solution != null)
                    s.Leases.Remove(window.Solution);
                if (string.Equals(s.Current, window.Solution, StringComparison.OrdinalIgnoreCase))
                    s.Current = null;
                if (string.Equals(s.Pin, window.Solution, StringComparison.OrdinalIgnoreCase))
                    s.Pin = null;
            }
            Program.Log($"session {Short(s.Id)} closed {window} (process {window.ProcessId}), saved first: {save}");
            return TextResult(new JObject
            {
                ["closed"] = window.Solution,
                ["port"] = window.Port,
                ["process_id"] = window.ProcessId,
                ["saved_changes"] = saved,
            });
        }

        /// <summary>
        /// Builds the status report. A null s gives only the windows, sessions and cap. For a
        /// session, Pick runs on a fresh scan and may route the session as a side effect.
        /// </summary>
        public async Task<JObject> StatusAsync(Session s)
        {
            List<VsInstance> instances = await InstancesAsync(fresh: true).ConfigureAwait(false);
            VsInstance chosen = null;
            if (s != null)
            {
                string chosenError;
                chosen = Pick(instances, s, null, out chosenError, out _);
            }
            lock (_lock)
            {
                var windows = new JArray(instances.Select(i =>
                {
                    var item = i.ToJson();
                    // Each window shows the session whose Current equals its Solution exactly,
                    // ignoring case.
                    Session holder = _sessions.Values.FirstOrDefault(x => x.Current != null && i.Solution != null && x.Current.Equals(i.Solution, StringComparison.OrdinalIgnoreCase));
                    // Windows are tied to the chosen window by port only.
                    item["this_session"] = s != null && chosen != null && chosen.Port == i.Port;
                    item["routed_to"] = holder == null ? null : (ReferenceEquals(holder, s) ? "this session" : holder.Owner);
                    item["opened_by"] = _startedBy.TryGetValue(i.ProcessId, out Session opener) ? (ReferenceEquals(opener, s) ? "this session" : opener.Owner) : null;
                    return item;
                }).ToArray());
                // Sessions are listed oldest first, with start times as hours and minutes and last
                // calls to the second.
                var sessions = new JArray(_sessions.Values.OrderBy(x => x.Started).Select(x => new JObject
                {
                    ["owner"] = x.Owner,
                    ["this_session"] = ReferenceEquals(x, s),
                    ["folders"] = new JArray(x.Folders.ToArray()),
                    ["solution"] = x.Current,
                    ["since"] = x.Started.ToString("HH:mm"),
                    ["last_call"] = x.LastSeen.ToString("HH:mm:ss"),
                }).ToArray());
                var json = new JObject { ["windows"] = windows, ["sessions"] = sessions, ["max_windows"] = VsClient.MaxInstances };
                if (s != null)
                {
                    json["session_folders"] = new JArray(s.Folders.ToArray());
                    json["mode"] = s.Pin != null ? "selected" : "auto (match by folder, start Visual Studio if needed)";
                    json["selected"] = s.Pin;
                    json["solution"] = chosen?.Solution;
                    json["port"] = chosen?.Port;
                    json["why"] = chosen != null ? s.How : null;
                    json["lease_owner"] = s.Owner;
                    if (chosen == null)
                    {
                        string chosenError;
                        bool wouldStart;
                        // Pick runs again only to learn its message and whether a launch is
                        // possible. Launcher.FindSolutions is called only in that case, and it
                        // runs while _lock is held.
                        Pick(instances, s, null, out chosenError, out wouldStart);
                        var candidates = wouldStart ? Launcher.FindSolutions(s.Folders) : new List<string>();
                        json["problem"] = !wouldStart
                            ? chosenError
                            : candidates.Count == 1
                                ? "No window matches this session's folder yet: the next tool call starts Visual Studio on " + candidates[0] + "."
                                : candidates.Count == 0
                                    ? "No Visual Studio window has a solution in this session's folder (" + (s.Folders.Count > 0 ? string.Join(", ", s.Folders) : "none known") + "), and no .sln/.slnx was found there to start. Call vs_session action=open solution=<path> or action=select solution=<name or port>."
                                    : "No window matches this session's folder, and several solutions are there: " + string.Join("; ", candidates) + ". Call vs_session action=open solution=<one of them>.";
                    }
                }
                return json;
            }
        }
    }
}
