using System;
using System.IO;

namespace VsMcp.Tests
{
    /// Fresh copies of the sample solutions, so builds and runs leave the source tree alone.
    static class Samples
    {
        public static string Copy(string name)
        {
            string to = Path.Combine(Path.GetTempPath(), "vsmcp-samples-" + Environment.ProcessId, name + "-" + Guid.NewGuid().ToString("N").Substring(0, 6));
            CopyDir(Path.Combine(Programs.Samples, name), to);
            return to;
        }

        static void CopyDir(string from, string to)
        {
            Directory.CreateDirectory(to);
            foreach (string f in Directory.GetFiles(from)) File.Copy(f, Path.Combine(to, Path.GetFileName(f)));
            foreach (string d in Directory.GetDirectories(from))
                if (Path.GetFileName(d) != "bin" && Path.GetFileName(d) != "obj") CopyDir(d, Path.Combine(to, Path.GetFileName(d)));
        }
    }
}
