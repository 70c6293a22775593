/*
 * Exposes Visual Studio editor actions (open, save, run commands, inspect and reload open
 * documents) as MCP tools, and guards every tool call with a single per-instance solution lease.
 * RouteAndCallAsync is the entry point: it forwards a call to another instance when the named
 * solution is open elsewhere, and otherwise strips the routing arguments and hands off to
 * GateAndCallAsync. GateAndCallAsync checks the lease before dispatching. The lease lives in the
 * shared _lease field, and every read or write of it happens under _lock. ActiveLease is the
 * single place that expires an idle lease. All DTE access first switches to the UI thread.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Xml.Linq;
using EnvDTE;
using EnvDTE80;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Task = System.Threading.Tasks.Task;

namespace VsMcp
{
    /// <summary>Tool implementations. All Visual Studio automation runs on the UI thread via the JoinableTaskFactory.</summary>
    sealed partial class VsTools
    {
        // --- Open / save ---

        async Task<JToken> OpenFileAsync(JObject a)
        {
            string path = (string)a["path"];
            int line = (int?)a["line"] ?? 0;
            // DTE objects may only be used on the UI thread, so the switch comes before any _dte
            // access.
            await _jtf.SwitchToMainThreadAsync();
            Window w = _dte.ItemOperations.OpenFile(path);
            // A missing or zero line leaves the caret where Visual Studio put it. Otherwise the
            // caret jumps to that line, and the true argument also selects the whole line.
            if (line > 0 && _dte.ActiveDocument?.Selection is TextSelection sel) sel.GotoLine(line, true);
            // The window caption is reported when OpenFile returned a window; otherwise the
            // requested path is echoed back.
            return new JObject { ["opened"] = w?.Caption ?? path, ["line"] = line };
        }

        async Task<JToken> SaveAllAsync()
        {
            await _jtf.SwitchToMainThreadAsync();
            // A COMException from File.SaveAll is reported as "nothing to save" instead of an
            // error. Any other exception still propagates to the caller.
            try { _dte.ExecuteCommand("File.SaveAll"); }
            catch (System.Runtime.InteropServices.COMException) { return new JObject { ["saved"] = false, ["note"] = "nothing to save" }; }
            return new JObject { ["saved"] = true };
        }

        async Task<JToken> CommandAsync(string command, string args)
        {
            if (string.IsNullOrEmpty(command)) throw new ArgumentException("command is required.");
            await _jtf.SwitchToMainThreadAsync();
            // A null args value becomes an empty string, so the command always receives an
            // argument string.
            _dte.ExecuteCommand(command, args ?? "");
            return new JObject { ["executed"] = command };
        }

        // --- Documents / unsaved buffers ---
        // An open document that's dirty makes Visual Studio rewrite its file on next save, and
        // `documents` is how the agent notices that before an outside write gets clobbered.

        static JObject DocumentsTool() => Tool("documents",
            "Open editor documents and which have unsaved changes. Call before editing files on " +
            "disk: a file with unsaved edits in Visual Studio would overwrite your change when " +
            "saved (or lose its edits on reload). Actions: list; save a file; reload a file from " +
            "disk; close a file.",
            new JObject
            {
                ["action"]      = Prop("string", "list = open documents (unsaved first); save = save 'path'; reload = re-read 'path' from disk; close = close 'path'", "list", new JArray("list", "save", "reload", "close")),
                ["path"]        = Prop("string", "File path (save / reload / close)"),
                ["discard"]     = Prop("boolean", "reload / close: allow throwing away the document's unsaved edits", false),
                ["unsaved_only"]= Prop("boolean", "list: only documents with unsaved changes", false),
            });

        async Task<JToken> DocumentsAsync(JObject a)
        {
            // Missing action defaults to list, and the value is lower-cased so "Save" and "save"
            // choose the same branch.
            string action = ((string)a["action"] ?? "list").ToLowerInvariant();
            string path = (string)a["path"];
            bool discard = (bool?)a["discard"] ?? false;
            bool unsavedOnly = (bool?)a["unsaved_only"] ?? false;

            await _jtf.SwitchToMainThreadAsync();

            // Listing needs no path, so it returns before the path check that every other action
            // requires.
            if (action == "list")
                return ListDocuments(unsavedOnly);

            if (string.IsNullOrEmpty(path))
                throw new ArgumentException($"'path' is required for action '{action}'.");

            // Find by comparing full paths - the caller's path may differ from the document's in
            // case or be relative.
            Document doc = FindDocument(path);
            // A document that isn't open is reported as a normal result, not an error, so callers
            // can use save/reload/close freely on any file.
            if (doc == null)
                return new JObject { ["path"] = path, ["open"] = false, ["note"] = "not open in the editor; nothing to do" };

            // FullName is the editor's own spelling of the path; all results report that, not the
            // caller's form.
            string full = doc.FullName;
            switch (action)
            {
                case "save":
                    // Saving an unmodified document is a no-op; "saved" false here means nothing
                    // was written, not a failure.
                    if (doc.Saved)
                        return new JObject { ["path"] = full, ["saved"] = false, ["note"] = "no unsaved changes" };
                    EnvDTE.vsSaveStatus st = doc.Save();
                    // "saved" is true only when Save returned vsSaveSucceeded; any other status is
                    // reported as false.
                    return new JObject { ["path"] = full, ["saved"] = st == vsSaveStatus.vsSaveSucceeded };

                case "reload":
                case "close":
                {
                    // Dirtiness is captured before Close, because after closing the document can
                    // no longer be asked, and the result reports it as discarded_edits.
                    bool dirty = !doc.Saved;
                    if (dirty && !discard)
                        throw new InvalidOperationException(
                            full + " has unsaved edits in Visual Studio. Save it first (action=save), " +
                            "or pass discard=true to throw them away.");

                    // Remember where the caret was so a reload doesn't drop the user to line 1.
                    int line = 0;
                    // The caret line is only needed for reload; after close it would have nowhere
                    // to go.
                    if (action == "reload" && doc.Selection is TextSelection sel)
                        line = sel.ActivePoint.Line;

                    // vsSaveChangesNo closes without prompting and without writing the buffer,
                    // which is what throws away unsaved edits once discard was allowed above.
                    doc.Close(EnvDTE.vsSaveChanges.vsSaveChangesNo);

                    if (action == "close")
                        return new JObject { ["path"] = full, ["closed"] = true, ["discarded_edits"] = dirty };

                    // Reload is implemented as close then reopen, so the editor re-reads the file
                    // from disk.
                    _dte.ItemOperations.OpenFile(full);
                    // GotoLine with false moves the caret without selecting, unlike OpenFileAsync
                    // which selects the line.
                    if (line > 0 && _dte.ActiveDocument?.Selection is TextSelection t)
                        t.GotoLine(line, false);
                    return new JObject { ["path"] = full, ["reloaded"] = true, ["discarded_edits"] = dirty, ["line"] = line };
                }

                default:
                    throw new ArgumentException("action must be list, save, reload or close.");
            }
        }

        JObject ListDocuments(bool unsavedOnly)
        {
            // ListDocuments touches DTE directly and does not switch threads itself; callers must
            // already be on the UI thread.
            ThreadHelper.ThrowIfNotOnUIThread();
            var docs = new JArray();
            var unsaved = new JArray();
            string active = null;
            // If the active document can't be read, active stays null and simply no entry gets the
            // "active" flag.
            try { active = _dte.ActiveDocument?.FullName; } catch { }

            foreach (Document d in _dte.Documents)
            {
                string p;
                // A document whose FullName throws is skipped rather than failing the whole
                // listing.
                try { p = d.FullName; } catch { continue; }
                bool isSaved = d.Saved;
                if (unsavedOnly && isSaved) continue;

                var entry = new JObject { ["path"] = p, ["unsaved_changes"] = !isSaved };
                if (string.Equals(p, active, StringComparison.OrdinalIgnoreCase)) entry["active"] = true;
                // Extra flags are added only when they apply, so a plain saved, writable file on
                // disk has just path and unsaved_changes.
                try { if (d.ReadOnly) entry["read_only"] = true; } catch { }
                // on_disk false marks a document whose path has no file, such as a new file never
                // saved.
                if (!File.Exists(p)) entry["on_disk"] = false;

                (isSaved ? docs : unsaved).Add(entry);
            }

            // Unsaved first - that's what the caller is hunting.
            var ordered = new JArray();
            // Example: documents A (saved), B (unsaved), C (saved) come out as B, A, C; order
            // within each group follows _dte.Documents.
            foreach (JToken t in unsaved) ordered.Add(t);
            foreach (JToken t in docs) ordered.Add(t);

            // "listed" counts only the entries kept, so with unsaved_only it equals unsaved_count.
            return new JObject { ["unsaved_count"] = unsaved.Count, ["listed"] = unsaved.Count + docs.Count, ["documents"] = ordered };
        }

        Document FindDocument(string path)
        {
            ThreadHelper.ThrowIfNotOnUIThread();
            string wanted = path;
            // Path.GetFullPath resolves a relative path against the process's current directory.
            // If it throws on a malformed path, the raw text is compared instead and will usually
            // match nothing.
            try { wanted = Path.GetFullPath(path); } catch { }
            foreach (Document d in _dte.Documents)
            {
                string p; try { p = d.FullName; } catch { continue; }
                // The comparison ignores case, so "c:\src\a.cs" finds "C:\Src\A.cs"; the first
                // open document that matches wins.
                if (string.Equals(p, wanted, StringComparison.OrdinalIgnoreCase)) return d;
            }
            return null;
        }

        // --- Solution leases -------------------------------------------------
        // Two AI sessions editing the same solution by MCP would overwrite each other, so the
        // instance that the connection landed in grants a single "lease": until it is released or
        // goes idle, only the session holding it can touch that solution.

        /// <summary>Properties added to every tool's schema.</summary>
        static JObject LeaseProps() => new JObject
        {
            ["solution"] = Prop("string", "Which solution: part of its name or path (e.g. 'WelvoNix'), or a VsMcp port. The call is routed to the Visual Studio window that has it open. Omit for the window you are connected to."),
            ["lease"]    = Prop("string", "Your lease from claim_solution. Required for every tool except solution_info, instances, claim_solution and release_solution."),
        };

        /// <summary>
        /// The owner string is required and is what InUseMessage shows to any other session that is
        /// refused.
        /// </summary>
        static JObject ClaimTool() => Tool("claim_solution",
            "Claim a solution for this AI session before using it: returns a lease to pass as 'lease' on every later call. " +
            "Only one session can hold a solution; others get an 'in use' error naming the holder. Claiming again with your lease refreshes it. " +
            "The lease ends with release_solution or after 30 minutes without calls.",
            new JObject { ["owner"] = Prop("string", "Who is claiming, shown to other sessions, e.g. 'WelvoNix vehicle work'") },
            "owner");

        static JObject ReleaseTool() => Tool("release_solution",
            "Release your lease on a solution so another session can claim it. force=true releases someone else's lease: only when the user asks for it.",
            new JObject { ["force"] = Prop("boolean", "Release even without the lease (only on the user's request)", false) });

        /// <summary>Adds solution + lease to every tool's schema except `instances`.</summary>
        static JArray WithLeaseProps(JArray tools)
        {
            // The array is modified in place and the same instance is returned.
            foreach (JObject tool in tools.Cast<JObject>())
            {
                // instances is skipped so it keeps its own schema without solution and lease.
                if ((string)tool["name"] == "instances") continue;
                // Every other tool is assumed to carry an inputSchema.properties object; a tool
                // without one would throw here.
                JObject props = (JObject)tool["inputSchema"]["properties"];
                // LeaseProps() builds new tokens per call, and each value is cloned again before
                // it is added to this tool.
                foreach (JProperty p in LeaseProps().Properties())
                    props[p.Name] = p.Value.DeepClone();
            }
            return tools;
        }

        // --- Routing ------------------------------------------------------

        /// <summary>
        /// Top-level entry: runs a tool, but routes to another instance when the call names a
        /// different <c>solution</c> - the agent's tool list is cached, so it can't re-pick the
        /// port when the solution changes.
        /// </summary>
        public async Task<JToken> RouteAndCallAsync(string name, JObject a)
        {
            string solution = (string)a["solution"];
            // instances is never forwarded, because it already reaches other windows itself. A
            // solution that names this instance, by port or by name match, falls through and runs
            // here.
            if (!string.IsNullOrWhiteSpace(solution) && name != "instances" && !await IsThisSolutionAsync(solution))
                return await ForwardBySolutionAsync(solution, name, a);

            // The routing arguments are removed so the tool implementations receive only their own
            // arguments.
            a.Remove("solution");                       // this instance handles it directly
            string lease = (string)a["lease"];
            a.Remove("lease");
            return await GateAndCallAsync(name, a, lease);
        }

        /// <summary>Applies the lease, then dispatches one tool.</summary>
        async Task<JToken> GateAndCallAsync(string name, JObject a, string leaseToken)
        {
            switch (name)
            {
                // claim_solution and release_solution do their own token checks, so they bypass
                // CheckLeaseAsync.
                case "claim_solution": return await ClaimAsync(a, leaseToken);
                case "release_solution": return await ReleaseAsync(a, leaseToken);
            }
            // Tools in LeaseFreeTools run without a lease; every other tool throws here unless the
            // caller holds the active lease.
            if (!LeaseFreeTools.Contains(name))
                await CheckLeaseAsync(leaseToken);

            JToken result = await CallAsync(name, a);
            // solution_info also reports who holds the lease; in_use_by is null when there is
            // none.
            if (name == "solution_info" && result is JObject o)
                o["in_use_by"] = LeaseStatus();
            return result;
        }

        // --- Lease state --------------------------------------------------

        /// <summary>The current lease, or null after it has gone idle (which also releases it).</summary>
        Lease ActiveLease()
        {
            lock (_lock)
            {
                // Expiry is lazy: an idle lease is cleared only when some call reaches this check.
                // Example: with a limit L, a lease last used at time T is still returned at T+L
                // and is gone for any call after that.
                if (_lease != null && DateTime.Now - _lease.LastUsed > LeaseIdleLimit)
                {
                    _log.Write($"lease of '{_lease.Owner}' expired after {(int)LeaseIdleLimit.TotalMinutes} idle minutes");
                    _lease = null;
                }
                return _lease;
            }
        }

        JToken LeaseStatus()
        {
            // Going through ActiveLease means an expired lease reports as null rather than showing
            // stale times.
            Lease l = ActiveLease();
            if (l == null) return null;
            return new JObject
            {
                ["owner"] = l.Owner,
                ["claimed"] = Iso(l.Claimed),
                ["last_call"] = Iso(l.LastUsed),
                ["expires_if_idle_until"] = Iso(l.LastUsed + LeaseIdleLimit),
            };
        }

        async Task<string> CurrentSolutionAsync()
        {
            await _jtf.SwitchToMainThreadAsync();
            // Returns null when no solution is open, which callers turn into empty text or
            // "(none)".
            return _dte.Solution.IsOpen ? _dte.Solution.FullName : null;
        }

        /// <summary>Any lease-bound call must come from the lease's holder.</summary>
        async Task CheckLeaseAsync(string leaseToken)
        {
            // No lease at all gives a "claim first" error, while someone else's lease gives the
            // "in use" error; the two messages guide the caller differently.
            Lease l = ActiveLease();
            if (l == null)
            {
                // The suggested solution argument is the open solution's file name without
                // extension, or empty when none is open.
                string sln = await CurrentSolutionAsync();
                throw new InvalidOperationException(
                    $"Claim the solution first: call claim_solution (solution='{Path.GetFileNameWithoutExtension(sln ?? "")}', " +
                    $"owner='<what you are working on>') and pass the returned lease on every call. " +
                    "This keeps two AI sessions from driving the same solution.");
            }
            // Token comparison is ordinal and exact, and a null token never matches a real lease.
            if (!string.Equals(l.Token, leaseToken, StringComparison.Ordinal))
                throw new InvalidOperationException(InUseMessage(l));
            // Only a successful check refreshes LastUsed, so rejected calls from other sessions do
            // not keep the holder's lease alive.
            lock (_lock) { l.LastUsed = DateTime.Now; }
        }

        /// <summary>
        /// Times show only hours and minutes, and Path.GetFileName reduces the solution path to its
        /// file name.
        /// </summary>
        static string InUseMessage(Lease l) =>
            $"In use: solution '{Path.GetFileName(l.Solution ?? "(none)")}' is claimed by another session " +
            $"('{l.Owner}', since {l.Claimed:HH:mm}, " +
            $"last call {l.LastUsed:HH:mm}). Work on a different solution, or ask the user; " +
            $"the lease ends when released or after {(int)LeaseIdleLimit.TotalMinutes} idle minutes.";

        async Task<JToken> ClaimAsync(JObject a, string leaseToken)
        {
            // The owner is trimmed, so an owner of only spaces is rejected like a missing one.
            string owner = ((string)a["owner"] ?? "").Trim();
            if (owner.Length == 0)
                throw new ArgumentException("owner is required: say who / what is claiming the solution.");

            // The solution is read before taking the lock, because switching to the UI thread
            // cannot happen inside a lock block.
            string solution = await CurrentSolutionAsync();

            // ActiveLease (which applies expiry) is read under the same lock as the claim decision
            // below; the lock is re-entrant. Two concurrent claims cannot both see no lease.
            Lease l;
            lock (_lock)
            {
                l = ActiveLease();
                // A caller presenting the current token passes through and refreshes its own
                // lease; any other token fails while a lease is active.
                if (l != null && !string.Equals(l.Token, leaseToken, StringComparison.Ordinal))
                    throw new InvalidOperationException(InUseMessage(l));
                if (l == null)
                {
                    // The token is "lease-" followed by the first 16 hex digits of a new GUID in N
                    // format, 22 characters in all.
                    _lease = l = new Lease { Token = "lease-" + Guid.NewGuid().ToString("N").Substring(0, 16), Owner = owner, Claimed = DateTime.Now };
                    _log.Write($"solution claimed by '{owner}'");
                }
                // These run for new and refreshed leases alike, so re-claiming can rename the
                // owner and records the solution open at this moment.
                l.Owner = owner;
                l.Solution = solution;
                l.LastUsed = DateTime.Now;
            }

            return new JObject
            {
                ["lease"] = l.Token,
                ["solution"] = solution,
                ["port"] = Port,
                ["owner"] = l.Owner,
                ["note"] = $"Pass lease='{l.Token}' (and solution) on every call. Release with release_solution when done; it also ends after {(int)LeaseIdleLimit.TotalMinutes} idle minutes.",
            };
        }

        /// <summary>
        /// Nothing here awaits, so the method returns completed tasks instead of being async.
        /// </summary>
        Task<JToken> ReleaseAsync(JObject a, string leaseToken)
        {
            bool force = (bool?)a["force"] ?? false;
            // An expired lease is cleared by this call, and the release then reports "No active
            // lease."
            Lease l = ActiveLease();
            lock (_lock)
            {
                if (l == null) return Task.FromResult<JToken>(new JObject { ["released"] = false, ["note"] = "No active lease." });
                // force skips the token check, which lets any session end another session's lease.
                if (!force && !string.Equals(l.Token, leaseToken, StringComparison.Ordinal))
                    throw new InvalidOperationException("Only the holder can release this solution (pass your lease). " + InUseMessage(l));
                _log.Write($"lease of '{l.Owner}' released" + (force ? " (forced)" : ""));
                _lease = null;
            }
            return Task.FromResult<JToken>(new JObject { ["released"] = true, ["owner"] = l.Owner, ["forced"] = force });
        }

        async Task<bool> IsThisSolutionAsync(string which)
        {
            // A numeric argument is treated only as a port, never as a name. Example: "8766"
            // matches only when this instance listens on 8766.
            if (int.TryParse(which, out int port)) return port == Port;
            string sln = await CurrentSolutionAsync();
            // Name matching is a case-insensitive substring of the full solution path, so "shop"
            // matches C:\src\Shop\Shop.sln and also any folder name in the path.
            return sln != null && sln.IndexOf(which, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        async Task<JToken> ForwardBySolutionAsync(string which, string tool, JObject a)
        {
            List<JObject> live = await FindInstancesAsync();
            JObject target;
            if (int.TryParse(which, out int port))
            {
                // For a numeric value the port must match exactly; a missing port yields the "no
                // window" error below.
                target = live.FirstOrDefault(i => (int)i["port"] == port);
            }
            else
            {
                var matches = live.Where(i => ((string)i["solution"] ?? "").IndexOf(which, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
                // Two or more name matches are rejected rather than guessed at, listing each
                // candidate so the caller can narrow the name.
                if (matches.Count > 1)
                    throw new ArgumentException($"'{which}' matches several solutions: " + string.Join("; ", matches.Select(i => (string)i["solution"])) + ". Be more specific.");
                target = matches.FirstOrDefault();
            }
            if (target == null)
                throw new ArgumentException($"No Visual Studio window has solution '{which}' open. Running: " +
                    string.Join("; ", live.Select(i => $"port {i["port"]} {(string)i["solution"] ?? "(no solution)"}")) +
                    ". Open it with open_solution in a free window (claim that window first), or start Visual Studio on it.");

            // The search can land on this instance, for example when the name also matched here,
            // so the call is gated locally without an HTTP round trip.
            if ((int)target["port"] == Port)
            {
                a.Remove("solution");
                string leaseToken = (string)a["lease"];
                a.Remove("lease");
                return await GateAndCallAsync(tool, a, leaseToken);              // the match is this window - run it here
            }

            // The lease is the forwarded window's: forward the token along with the rest of the arguments.
            var forwarded = (JObject)a.DeepClone();
            // Solution is replaced by the target's port. A receiving instance that routes with
            // RouteAndCallAsync then matches itself by number and does not forward again.
            forwarded["solution"] = ((int)target["port"]).ToString();
            // The remote call waits at most 295 seconds.
            JObject resp = await PostToolCallAsync((int)target["port"], tool, forwarded, TimeSpan.FromSeconds(295));
            // A JSON-RPC level error is rethrown with the port prefixed so the caller knows which
            // window failed.
            if (resp["error"] is JObject rpcErr)
                throw new InvalidOperationException($"port {target["port"]}: {(string)rpcErr["message"]}");

            JObject result = resp["result"] as JObject ?? new JObject();
            // All text content items are joined with newlines. If the text parses as JSON the
            // parsed token is returned; otherwise the raw string is returned.
            string text = string.Join("\n", (result["content"] as JArray ?? new JArray()).Select(c => (string)c["text"]));
            JToken value;
            try { value = JToken.Parse(text); } catch (JsonReaderException) { value = text; }
            // A tool-level failure reported through isError is turned back into an exception,
            // using the "error" field when the text was a JSON object carrying one.
            if ((bool?)result["isError"] == true)
            {
                string msg = value is JObject o && o["error"] != null ? (string)o["error"] : text;
                throw new InvalidOperationException(msg);
            }
            return value;
        }

        // --- Multi-instance ---

        static JObject InstancesTool() => Tool("instances",
            "Other Visual Studio windows running this MCP server, each with its open solution. " +
            "action=list finds them; action=call runs any tool in another window (e.g. build or debug the solution open there) and returns its result. " +
            "Use when solution_info shows the wrong solution.",
            new JObject
            {
                ["action"]          = Prop("string", "list = every running instance (ports 8765-8789); call = run 'tool' in 'instance'", "list", new JArray("list", "call")),
                ["instance"]        = Prop("string", "call: which instance - its port, its process id, or part of its solution name"),
                ["tool"]            = Prop("string", "call: tool name, e.g. 'build', 'get_errors', 'run_tests'"),
                ["arguments"]       = Prop("object", "call: the tool's arguments"),
                ["timeout_seconds"] = Prop("integer", "call: how long to wait for the result (max 290)", 290),
            });

        async Task<JToken> InstancesAsync(JObject a)
        {
            // Missing action defaults to list, matching the schema default.
            string action = ((string)a["action"] ?? "list").ToLowerInvariant();

            if (action == "list")
            {
                List<JObject> insts = await FindInstancesAsync();
                return new JObject
                {
                    ["instances"] = new JArray(insts),
                    ["hint"] = "Run a tool in another instance with action=call, instance=<port>.",
                };
            }
            if (action != "call") throw new ArgumentException("action must be list or call.");

            string which = (string)a["instance"];
            string tool = (string)a["tool"];
            if (string.IsNullOrEmpty(which) || string.IsNullOrEmpty(tool))
                throw new ArgumentException("action=call needs 'instance' and 'tool'.");
            // Calling instances through call is refused, so one call cannot fan out through a
            // chain of windows.
            if (tool == "instances") throw new ArgumentException("Call instances from the instance you are connected to.");
            // The timeout is clamped to 1..290 seconds. Example: 500 becomes 290, 0 or a negative
            // value becomes 1, and a missing value gives 290.
            int timeout = Math.Max(1, Math.Min((int?)a["timeout_seconds"] ?? 290, 290));

            List<JObject> all = await FindInstancesAsync();
            // Match by port/process id first, then by solution name.
            JObject target = all.FirstOrDefault(i => (string)i["port"] == which || (string)i["process_id"] == which)
                          ?? all.FirstOrDefault(i => ((string)i["solution"] ?? "").IndexOf(which, StringComparison.OrdinalIgnoreCase) >= 0);
            if (target == null)
                throw new ArgumentException($"No instance matches '{which}'. Running: " +
                    string.Join("; ", all.Select(i => $"port {i["port"]} {(string)i["solution"] ?? "(no solution)"}")));

            int port = (int)target["port"];
            var nestedArgs = a["arguments"] as JObject ?? new JObject();
            // Targeting this instance runs the tool locally; the lease comes from the nested
            // arguments, since that is where the remote tool would look for it.
            if (port == Port)                                           // itself - just run it
            {
                string leaseToken = (string)nestedArgs["lease"];
                nestedArgs.Remove("solution");
                nestedArgs.Remove("lease");
                return await GateAndCallAsync(tool, nestedArgs, leaseToken);
            }

            // For another window the nested arguments are sent unchanged, including any lease or
            // solution they contain.
            JObject resp = await PostToolCallAsync(port, tool, nestedArgs, TimeSpan.FromSeconds(timeout));
            if (resp["error"] is JObject rpcErr)
                throw new InvalidOperationException($"port {port}: {(string)rpcErr["message"]}");

            JObject result = resp["result"] as JObject ?? new JObject();
            string text = string.Join("\n", (result["content"] as JArray ?? new JArray()).Select(c => (string)c["text"]));
            JToken value;
            try { value = JToken.Parse(text); } catch (JsonReaderException) { value = text; }
            if ((bool?)result["isError"] == true)
            {
                string msg = value is JObject o && o["error"] != null ? (string)o["error"] : text;
                throw new InvalidOperationException($"port {port}: {msg}");
            }
            // Unlike ForwardBySolutionAsync, the result is wrapped with the port and solution of
            // the instance that produced it.
            return new JObject { ["instance"] = new JObject { ["port"] = port, ["solution"] = target["solution"] }, ["result"] = value };
        }
    }
}
