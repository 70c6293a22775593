using System;
using System.Collections.Generic;
using Obrenix.Licensing;
using Newtonsoft.Json.Linq;

namespace VsMcpBridge
{
    // One product licence for VsMcpBridge. Program.Main uses Cli for --license status/registration;
    // the license_status / license_install tools below let a key pasted into the client activate
    // immediately.
    internal static class Licensing
    {
        /// <summary>
        /// Gate wraps License and caches its verdict; Call invalidates it after a successful
        /// install so the next tool call sees the new key without a restart.
        /// </summary>
        public static readonly ProductLicense License = new ProductLicense(Products.VsMcp);
        public static readonly LicenseGate Gate = new LicenseGate(License);

        public const string StatusTool = "license_status";
        public const string InstallTool = "license_install";

        /// <summary>
        /// Matches by exact ordinal string, so the two licence tools are recognised regardless of
        /// any gate verdict.
        /// </summary>
        public static bool IsLicenseTool(string name) { return name == StatusTool || name == InstallTool; }

        // Null while the product is licensed or on its free trial; otherwise the refusal envelope to
        // return instead of running the tool. Fails open if the check itself throws: a licensing bug
        // must never lock a paying user out of their own build.
        public static JObject Refusal()
        {
            try
            {
                string refusal;
                // IsAllowed fills refusal only when it returns false; the text becomes the error
                // envelope the client sees in place of the tool's output.
                return Gate.IsAllowed(out refusal) ? null : Router.ErrorResult(refusal);
            }
            catch (Exception ex) { Program.Log("licence check failed: " + ex.Message); return null; }
        }

        // license_status / license_install, answered locally.
        public static JObject Call(string name, JObject args)
        {
            if (name == StatusTool)
                return Router.TextResult(Describe(License.Check(true)));
            // Any name other than StatusTool is treated as the install tool, so callers route here
            // only after IsLicenseTool.
            var key = (string)args["key"] ?? "";       // a missing key fails validation below, not with a C# trace
            var result = License.Install(key);
            // A failed install leaves the gate cache untouched, so the previous verdict stays in
            // force.
            if (!result.Ok) return Router.ErrorResult(result.Message);
            Gate.Invalidate();                       // the next tool call re-reads the licence
            return Router.TextResult(result.Message + "\n\n" + Describe(License.Check(true)));
        }

        public static IEnumerable<JObject> Tools()
        {
            // Both schemas are plain JObjects yielded lazily; each enumeration builds fresh
            // objects, so callers may mutate them.
            yield return new JObject
            {
                ["name"] = StatusTool,
                ["description"] = "Show the Visual Studio bridge's licence: licensed, free trial (days left) or ended, this PC's Machine ID and the link to buy a licence. Works after the trial ends.",
                ["inputSchema"] = new JObject { ["type"] = "object", ["properties"] = new JObject() },
                ["annotations"] = new JObject { ["readOnlyHint"] = true, ["openWorldHint"] = false },
            };
            yield return new JObject
            {
                ["name"] = InstallTool,
                ["description"] = "Install a Visual Studio bridge licence key (text starting OBRENIX1-, as e-mailed after purchase; surrounding text is ignored). Works after the trial ends.",
                ["inputSchema"] = new JObject
                {
                    ["type"] = "object",
                    ["properties"] = new JObject { ["key"] = new JObject { ["type"] = "string", ["description"] = "The licence key, or the text of the e-mail containing it." } },
                    ["required"] = new JArray("key"),
                },
                ["annotations"] = new JObject { ["readOnlyHint"] = false, ["destructiveHint"] = false, ["openWorldHint"] = false },
            };
        }

        public static int Cli(string[] args)
        {
            // licence status/register (VsMcpBridge --license [key...]). register accepts a key as one
            // argument or as loose words, re-joins them (a pasted e-mail may arrive split), or reads it
            // from a file.
            if (args.Length == 0)
            {
                var status = License.Check(true);
                Console.WriteLine(Describe(status));
                // Exit code 2 means the status check ran but the product is not allowed, distinct
                // from 1 for a failed install.
                return status.Allowed ? 0 : 2;
            }
            // Loose words are re-joined with single spaces, so a key split across arguments
            // becomes one string again.
            var key = string.Join(" ", args);
            // If the joined text names an existing file, its contents replace it; a single path
            // argument therefore reads the key from disk.
            if (System.IO.File.Exists(key)) key = System.IO.File.ReadAllText(key);
            var result = License.Install(key);
            Console.WriteLine(result.Message);
            return result.Ok ? 0 : 1;
        }

        public static string Describe(ProductLicenseStatus s)
        {
            var lines = new List<string> { s.Message, string.Format("State: {0}", s.State), "Machine ID: " + s.MachineId };
            if (s.Commercial) lines.Add("Commercial PC (joined to " + s.DomainName + "): needs a commercial licence after the trial.");
            // The buy link shows whenever the product is not licensed, or when a licensed key has
            // 30 or fewer days left, e.g. KeyDaysLeft 30 adds it and 31 does not.
            if (s.State != ProductLicenseState.Licensed || (s.KeyDaysLeft != null && s.KeyDaysLeft < 31))
                lines.Add("Buy or renew: " + s.BuyUrl);
            lines.Add("The OBRENIX MCP Manager (Start menu) shows every OBRENIX MCP server's licence and installs keys.");
            return string.Join("\n", lines);
        }
    }
}
