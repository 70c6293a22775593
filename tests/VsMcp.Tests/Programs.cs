using System;
using System.Diagnostics;
using System.IO;

namespace VsMcp.Tests
{
    /// Finds the built programs next to this test build and runs them as a user would.
    static class Programs
    {
        public static readonly string Root = FindRoot();
        static readonly string Config = new DirectoryInfo(AppContext.BaseDirectory).Parent.Name; // bin/<Config>/net10.0

        public static string Bridge => Path.Combine(Root, "VsMcpBridge", "bin", Config, "net10.0", "VsMcpBridge");
        public static string Devenv => Path.Combine(Root, "stubs", "devenv", "bin", Config, "net10.0", "devenv");
        public static string Samples => Path.Combine(Root, "tests", "Samples");

        static string FindRoot()
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "VsMcp.sln"))) dir = dir.Parent;
            return dir.FullName;
        }

        /// Runs a program to its end and returns its exit code and standard output.
        public static (int code, string output) Run(string exe, string workDir, params string[] args)
        {
            var psi = new ProcessStartInfo(exe) { RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = workDir ?? Root };
            foreach (var a in args) psi.ArgumentList.Add(a);
            using var p = Process.Start(psi);
            p.ErrorDataReceived += (s, e) => { };
            p.BeginErrorReadLine();
            string output = p.StandardOutput.ReadToEnd();
            if (!p.WaitForExit(60000)) { p.Kill(true); throw new TimeoutException(exe + " did not end"); }
            return (p.ExitCode, output);
        }
    }
}
