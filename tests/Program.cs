using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using Xunit;

namespace Dorrovia.Tests
{
    /// <summary>Runs the built program as a user does: mono Dorrovia.Collection.exe ARGS, in a folder of the test's own.</summary>
    static class Program
    {
        public static readonly JavaScriptSerializer Json = new JavaScriptSerializer();

        public static string NewFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "dorrovia-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>Writes file under folder, creating its folders; returns its full path.</summary>
        public static string Write(string folder, string file, string text)
        {
            string path = Path.Combine(folder, file);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }

        /// <summary>Starts the program in folder, which is also its HOME, and returns its exit code and standard error.</summary>
        public static int Start(string folder, out string stderr, params string[] args)
        {
            var info = new ProcessStartInfo("mono", "\"" + typeof(Collector).Assembly.Location + "\" " + string.Join(" ", args.Select(a => "\"" + a + "\""))) { UseShellExecute = false, WorkingDirectory = folder, RedirectStandardOutput = true, RedirectStandardError = true };
            info.EnvironmentVariables["HOME"] = folder;
            using (var process = Process.Start(info))
            {
                var error = process.StandardError.ReadToEndAsync();
                process.StandardOutput.ReadToEnd(); process.WaitForExit();
                stderr = error.Result;
                return process.ExitCode;
            }
        }

        /// <summary>Runs --collect with these modules in folder and returns the one case folder under folder/out.</summary>
        public static string Collect(string folder, string[] modules, string gameFolder = "")
        {
            string config = Write(folder, "config.json", Json.Serialize(new { CaseId = "Case 1", Examiner = "Tester", Output = "out", GameFolder = gameFolder, Modules = modules, Zip = true }));
            string stderr;
            Assert.Equal(0, Start(folder, out stderr, "--collect", config));
            return Directory.GetDirectories(Path.Combine(folder, "out")).Single();
        }

        public static Dictionary<string, object> Manifest(string caseFolder) => Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(Path.Combine(caseFolder, "manifest.json")));

        public static string Status(Dictionary<string, object> manifest, string module) => (string)((System.Collections.ArrayList)manifest["modules"]).Cast<Dictionary<string, object>>().Single(m => (string)m["module"] == module)["status"];

        public static Dictionary<string, object>[] Files(Dictionary<string, object> manifest) => ((System.Collections.ArrayList)manifest["files"]).Cast<Dictionary<string, object>>().ToArray();

        public static string Hash(string path)
        {
            using (var sha = System.Security.Cryptography.SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(path))).Replace("-", "").ToLowerInvariant();
        }
    }
}
