/*
 * Reads a .sln with regular expressions, or a .slnx as XML, into projects and solution folders,
 * then sets up the build configurations and the startup project and raises Opened. Project
 * properties are read from the project file on each request. Builds run dotnet build or clean as a
 * child process, and its output lines go to the Build pane. Once the process exits, Finish is
 * posted to the UI thread to parse diagnostics into the Error List, set LastBuildInfo and raise
 * OnBuildDone.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using EnvDTE;
using EnvDTE80;

namespace Devenv
{
    /// <summary>The open solution, read from the .sln text or the .slnx XML.</summary>
    [Com(typeof(Solution))]
    sealed class VsSolution
    {
        internal const string FolderKind = ProjectKinds.vsProjectKindSolutionFolder;
        const string CSharpKind = "{FAE04EC0-301F-11D3-BF4B-00C04F79EFBC}";
        const string SlnFolderType = "{2150E333-8FDC-42A3-9474-1A3956D46DE8}"; // how a .sln file marks a solution folder
        static readonly Regex ProjectLine = new Regex(@"^Project\(""(?<kind>\{[^}]+\})""\)\s*=\s*""(?<name>[^""]*)"",\s*""(?<path>[^""]*)"",\s*""(?<guid>\{[^}]+\})""", RegexOptions.Multiline);
        static readonly Regex Nested = new Regex(@"^\s*(?<child>\{[^}]+\})\s*=\s*(?<parent>\{[^}]+\})\s*$", RegexOptions.Multiline);
        static readonly Regex ConfigLine = new Regex(@"^\s*(?<name>[^|=\r\n]+)\|(?<platform>[^=\r\n]+?)\s*=", RegexOptions.Multiline);

        readonly Dte _dte;

        public VsSolution(Dte dte)
        {
            _dte = dte;
            SolutionBuild = new VsSolutionBuild(dte, this);
        }

        public bool IsOpen { get; private set; }
        public string FullName { get; private set; } = "";
        public VsProjects Projects { get; } = new VsProjects();
        public VsSolutionBuild SolutionBuild { get; }
        internal string Dir => Path.GetDirectoryName(FullName);

        public void Open(string fileName)
        {
            string text = File.ReadAllText(fileName);
            FullName = Path.GetFullPath(fileName);
            var configurations = new List<(string, string)>();
            if (fileName.EndsWith(".slnx", StringComparison.OrdinalIgnoreCase))
            {
                XElement root = XDocument.Parse(text).Root;
                var types = root.Descendants("BuildType").Select(e => (string)e.Attribute("Name")).DefaultIfEmpty("Debug").ToList();
                var platforms = root.Descendants("Platform").Select(e => (string)e.Attribute("Name")).DefaultIfEmpty("Any CPU").ToList();
                if (root.Element("Configurations") != null)
                    configurations.AddRange(types.SelectMany(t => platforms.Select(p => (t, p))));
                ReadSlnx(root, null);
            }
            else
            {
                var byGuid = new Dictionary<string, VsProject>(StringComparer.OrdinalIgnoreCase);
                foreach (Match m in ProjectLine.Matches(text))
                    byGuid[m.Groups["guid"].Value] = new VsProject(this, m.Groups["name"].Value,
                        m.Groups["kind"].Value.ToUpperInvariant() == SlnFolderType ? FolderKind : m.Groups["kind"].Value.ToUpperInvariant(), m.Groups["path"].Value);
                var children = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (Match m in Nested.Matches(Section(text, "NestedProjects")))
                    if (byGuid.TryGetValue(m.Groups["parent"].Value, out VsProject folder) && byGuid.TryGetValue(m.Groups["child"].Value, out VsProject child))
                    {
                        folder.ProjectItems.Items.Add(new VsProjectItem(child));
                        children.Add(m.Groups["child"].Value);
                    }
                Projects.Items.AddRange(byGuid.Where(kv => !children.Contains(kv.Key)).Select(kv => kv.Value));
                foreach (Match m in ConfigLine.Matches(Section(text, "SolutionConfigurationPlatforms")))
                    configurations.Add((m.Groups["name"].Value.Trim(), m.Groups["platform"].Value.Trim()));
            }
            if (configurations.Count == 0) configurations.AddRange(new[] { ("Debug", "Any CPU"), ("Release", "Any CPU") });
            SolutionBuild.SetConfigurations(configurations, AllProjects().FirstOrDefault()?.UniqueName);
            IsOpen = true;
            _dte.Events.SolutionEvents.RaiseOpened();

            void ReadSlnx(XElement parent, VsProject folder)
            {
                foreach (XElement e in parent.Elements())
                {
                    VsProject p = null;
                    if (e.Name == "Folder")
                    {
                        p = new VsProject(this, ((string)e.Attribute("Name")).Trim('/').Split('/').Last(), FolderKind, null);
                        ReadSlnx(e, p);
                    }
                    else if (e.Name == "Project")
                    {
                        string path = (string)e.Attribute("Path");
                        // Every .slnx project gets the C# kind whatever its file type, whereas
                        // Visual Studio gives each project the kind of its project type.
                        p = new VsProject(this, Path.GetFileNameWithoutExtension(path.Replace('\\', '/')), CSharpKind, path);
                    }
                    if (p == null) continue;
                    if (folder == null) Projects.Items.Add(p); else folder.ProjectItems.Items.Add(new VsProjectItem(p));
                }
            }
        }

        static string Section(string text, string name)
        {
            int at = text.IndexOf("GlobalSection(" + name + ")", StringComparison.Ordinal);
            if (at < 0) return "";
            int end = text.IndexOf("EndGlobalSection", at, StringComparison.Ordinal);
            int start = text.IndexOf('\n', at) + 1;
            return text.Substring(start, Math.Max(0, end - start));
        }

        public void Close(bool saveFirst)
        {
            foreach (VsDocument d in _dte.Documents.Items.ToList())
                d.Close(saveFirst ? vsSaveChanges.vsSaveChangesYes : vsSaveChanges.vsSaveChangesNo);
            Projects.Items.Clear();
            IsOpen = false;
            FullName = "";
            _dte.Events.SolutionEvents.RaiseAfterClosing();
        }

        /// <summary>Every project, solution folders left out.</summary>
        internal IEnumerable<VsProject> AllProjects()
        {
            IEnumerable<VsProject> Walk(VsProject p) => p.Kind == FolderKind ? p.ProjectItems.Items.SelectMany(i => Walk(i.SubProject)) : new[] { p };
            return Projects.Items.SelectMany(Walk);
        }
    }

    [Com(typeof(Projects))]
    sealed class VsProjects : VsCollection<VsProject>
    {
    }

    [Com(typeof(ProjectItems))]
    sealed class VsProjectItems : VsCollection<VsProjectItem>
    {
    }

    [Com(typeof(ProjectItem))]
    sealed class VsProjectItem
    {
        public VsProjectItem(VsProject subProject) { SubProject = subProject; }
        public VsProject SubProject { get; }
    }

    /// <summary>A project (or solution folder) of the solution; its properties come from the project file.</summary>
    [Com(typeof(Project))]
    sealed class VsProject
    {
        readonly VsSolution _solution;

        public VsProject(VsSolution solution, string name, string kind, string path)
        {
            _solution = solution;
            Name = name;
            Kind = kind;
            UniqueName = kind == VsSolution.FolderKind ? name : path;
        }

        public string Name { get; }
        public string Kind { get; }
        public string UniqueName { get; }
        public string FullName => Kind == VsSolution.FolderKind ? "" : Path.GetFullPath(Path.Combine(_solution.Dir, UniqueName.Replace('\\', '/')));
        public VsProjectItems ProjectItems { get; } = new VsProjectItems();

        /// <summary>
        /// Only FullPath and OutputFileName exist here, and any other name throws
        /// ArgumentException, while Visual Studio offers many more project properties.
        /// </summary>
        public VsProperties Properties => new VsProperties(new Dictionary<string, object>
        {
            ["FullPath"] = Path.GetDirectoryName(FullName) + Path.DirectorySeparatorChar,
            ["OutputFileName"] = (Property("AssemblyName") ?? Path.GetFileNameWithoutExtension(FullName)) + ".dll",
        });

        /// <summary>
        /// The active configuration holds only OutputPath, taken from the project file or else
        /// built as bin, the solution configuration name and the first target framework.
        /// </summary>
        public VsConfigurationManager ConfigurationManager => new VsConfigurationManager(new VsProperties(new Dictionary<string, object>
        {
            ["OutputPath"] = Property("OutputPath") ?? Path.Combine("bin", _solution.SolutionBuild.ActiveConfiguration.Name,
                (Property("TargetFramework") ?? Property("TargetFrameworks") ?? "").Split(';')[0]) + Path.DirectorySeparatorChar,
        }));

        string Property(string name)
        {
            try { return XDocument.Load(FullName).Descendants().FirstOrDefault(e => e.Name.LocalName == name)?.Value; }
            catch (Exception) { return null; }
        }
    }

    [Com(typeof(ConfigurationManager))]
    sealed class VsConfigurationManager
    {
        public VsConfigurationManager(VsProperties properties) { ActiveConfiguration = new VsConfiguration(properties); }
        public VsConfiguration ActiveConfiguration { get; }
    }

    [Com(typeof(Configuration))]
    sealed class VsConfiguration
    {
        public VsConfiguration(VsProperties properties) { Properties = properties; }
        public VsProperties Properties { get; }
    }

    [Com(typeof(Properties))]
    sealed class VsProperties
    {
        readonly Dictionary<string, object> _values;
        public VsProperties(Dictionary<string, object> values) { _values = values; }
        public VsProperty Item(object index) => _values.TryGetValue((string)index, out object v)
            ? new VsProperty(v) : throw new ArgumentException("No property " + index);
    }

    [Com(typeof(Property))]
    sealed class VsProperty
    {
        public VsProperty(object value) { Value = value; }
        public object Value { get; }
    }

    [Com(typeof(SolutionConfiguration2))]
    sealed class VsSolutionConfiguration
    {
        readonly VsSolutionBuild _build;
        public VsSolutionConfiguration(VsSolutionBuild build, string name, string platform) { _build = build; Name = name; PlatformName = platform; }
        public string Name { get; }
        public string PlatformName { get; }
        public void Activate() => _build.ActiveConfiguration = this;
    }

    [Com(typeof(SolutionConfigurations))]
    sealed class VsSolutionConfigurations : VsCollection<VsSolutionConfiguration>
    {
    }

    /// <summary>Builds with the .NET SDK: dotnet build / clean in the background, the output in the
    /// Build pane, the errors and warnings in the Error List.</summary>
    [Com(typeof(SolutionBuild))]
    sealed class VsSolutionBuild
    {
        static readonly Regex Diagnostic = new Regex(
            @"^\s*(?<file>.*?)(\((?<line>\d+),(?<col>\d+)\))?\s*:\s*(?<level>error|warning)\s+(?<code>[A-Za-z]+\d+)\s*:\s*(?<msg>.*?)(\s+\[(?<proj>[^\]]+)\])?\s*$");
        readonly Dte _dte;
        readonly VsSolution _solution;
        string _startup;
        int? _lastBuildInfo;
        System.Diagnostics.Process _build;
        bool _canceled;

        public VsSolutionBuild(Dte dte, VsSolution solution) { _dte = dte; _solution = solution; }

        public vsBuildState BuildState { get; private set; } = vsBuildState.vsBuildStateNotStarted;
        public int LastBuildInfo => _lastBuildInfo ?? throw new COMException("No build has been performed.", unchecked((int)0x80004005));
        public VsSolutionConfiguration ActiveConfiguration { get; set; }
        public VsSolutionConfigurations SolutionConfigurations { get; } = new VsSolutionConfigurations();

        public object StartupProjects
        {
            get => _startup == null ? null : new object[] { _startup };
            set => _startup = value is object[] names ? (string)names.FirstOrDefault() : (string)value;
        }

        internal void SetConfigurations(List<(string name, string platform)> configurations, string startup)
        {
            SolutionConfigurations.Items.Clear();
            SolutionConfigurations.Items.AddRange(configurations.Select(c => new VsSolutionConfiguration(this, c.name, c.platform)));
            ActiveConfiguration = SolutionConfigurations.Items[0];
            _startup = startup;
        }

        /// <summary>
        /// waitForBuildToFinish is ignored in Build, Clean and BuildProject, which return once
        /// dotnet starts, whereas Visual Studio, given true, blocks until the build ends.
        /// </summary>
        public void Build(bool waitForBuildToFinish) => Run("build", _solution.FullName, ActiveConfiguration.Name, ActiveConfiguration.PlatformName, vsBuildScope.vsBuildScopeSolution, vsBuildAction.vsBuildActionBuild);
        public void Clean(bool waitForBuildToFinish) => Run("clean", _solution.FullName, ActiveConfiguration.Name, ActiveConfiguration.PlatformName, vsBuildScope.vsBuildScopeSolution, vsBuildAction.vsBuildActionClean);
        internal void Rebuild() => Run("build --no-incremental", _solution.FullName, ActiveConfiguration.Name, ActiveConfiguration.PlatformName, vsBuildScope.vsBuildScopeSolution, vsBuildAction.vsBuildActionRebuildAll);

        public void BuildProject(string solutionConfiguration, string projectUniqueName, bool waitForBuildToFinish)
        {
            VsProject project = _solution.AllProjects().FirstOrDefault(p => p.UniqueName == projectUniqueName)
                ?? throw new ArgumentException("No project " + projectUniqueName);
            string[] config = solutionConfiguration.Split('|');
            Run("build", project.FullName, config[0], config.Length > 1 ? config[1] : null, vsBuildScope.vsBuildScopeProject, vsBuildAction.vsBuildActionBuild);
        }

        /// <summary>Ends the running build; false when none runs.</summary>
        internal bool Cancel()
        {
            if (BuildState != vsBuildState.vsBuildStateInProgress) return false;
            _canceled = true;
            try { _build.Kill(entireProcessTree: true); } catch (Exception) { }
            return true;
        }

        void Run(string verb, string target, string configuration, string platform, vsBuildScope scope, vsBuildAction action)
        {
            if (BuildState == vsBuildState.vsBuildStateInProgress) throw new COMException("A build is already in progress.", unchecked((int)0x80004005));
            VsPane pane = _dte.Pane(VsPanes.BuildGuid);
            pane.Clear();
            _dte.ToolWindows.ErrorList.Items = new List<VsErrorItem>();
            BuildState = vsBuildState.vsBuildStateInProgress;
            _canceled = false;
            _dte.Events.BuildEvents.Begin(scope, action);
            pane.OutputString($"------ {verb} started: {Path.GetFileName(target)}, {configuration} {platform} ------\n");

            var psi = new ProcessStartInfo("dotnet") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = _solution.Dir };
            foreach (string word in verb.Split(' ')) psi.ArgumentList.Add(word);
            psi.ArgumentList.Add(target);
            psi.ArgumentList.Add("-c");
            psi.ArgumentList.Add(configuration);
            if (!string.IsNullOrEmpty(platform) && scope == vsBuildScope.vsBuildScopeSolution) psi.ArgumentList.Add("-p:Platform=" + platform);
            psi.ArgumentList.Add("-nologo");
            psi.ArgumentList.Add("-tl:off");
            psi.ArgumentList.Add("-nodeReuse:false");
            var lines = new List<string>();
            var process = new System.Diagnostics.Process { StartInfo = psi, EnableRaisingEvents = true };
            DataReceivedEventHandler onLine = (s, e) =>
            {
                if (e.Data == null) return;
                lock (lines) lines.Add(e.Data);
                pane.OutputString(e.Data + "\n");
            };
            process.OutputDataReceived += onLine;
            process.ErrorDataReceived += onLine;
            process.Exited += (s, e) =>
            {
                process.WaitForExit(3000);
                int exitCode = process.ExitCode;
                DevenvHost.UiThread.Post(_ => Finish(lines, exitCode, scope, action, verb), null);
            };
            _build = process;
            process.Start();
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
        }

        void Finish(List<string> lines, int exitCode, vsBuildScope scope, vsBuildAction action, string verb)
        {
            var items = new List<VsErrorItem>();
            var seen = new HashSet<string>();
            lock (lines)
                foreach (string line in lines)
                {
                    Match m = Diagnostic.Match(line);
                    if (!m.Success || !seen.Add(m.Value.Trim())) continue;
                    string project = m.Groups["proj"].Success ? m.Groups["proj"].Value : null;
                    items.Add(new VsErrorItem
                    {
                        ErrorLevel = m.Groups["level"].Value == "error" ? vsBuildErrorLevel.vsBuildErrorLevelHigh : vsBuildErrorLevel.vsBuildErrorLevelMedium,
                        Description = m.Groups["code"].Value + ": " + m.Groups["msg"].Value,
                        FileName = m.Groups["file"].Value,
                        Line = m.Groups["line"].Success ? int.Parse(m.Groups["line"].Value) : 0,
                        Column = m.Groups["col"].Success ? int.Parse(m.Groups["col"].Value) : 0,
                        Project = project == null ? null : Path.GetFileNameWithoutExtension(project),
                    });
                }
            _dte.ToolWindows.ErrorList.Items = items;
            int failed = items.Where(i => i.ErrorLevel == vsBuildErrorLevel.vsBuildErrorLevelHigh).Select(i => i.Project).Distinct().Count();
            // A nonzero exit or a cancel counts at least one failure even when no error line was
            // parsed. Otherwise the count is the number of distinct projects with errors; for
            // example, two errors in one project give 1.
            _lastBuildInfo = exitCode != 0 || _canceled ? Math.Max(1, failed) : failed;
            BuildState = vsBuildState.vsBuildStateDone;
            _dte.Pane(VsPanes.BuildGuid).OutputString(_canceled
                ? "========== " + verb + ": canceled ==========\n"
                : $"========== {verb}: {(_lastBuildInfo == 0 ? "succeeded" : _lastBuildInfo + " failed")} ==========\n");
            _dte.Events.BuildEvents.Done(scope, action);
        }
    }
}
