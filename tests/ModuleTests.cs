using System.IO;
using System.Linq;
using Xunit;

namespace Dorrovia.Tests
{
    /// <summary>Modules run through --collect against the Windows stand-ins in stubs/ (on PATH) and a working folder that stands in for the Windows folder.</summary>
    public class ModuleTests
    {
        [Fact]
        public void CopiedSourcesKeepTheirFilesHashesAndGaps()
        {
            string folder = Program.NewFolder();
            // Only .pf files count as prefetch. Layout.ini in the same folder must not be copied,
            // which Single enforces.
            string prefetch = Program.Write(folder, "Prefetch/TOOL.EXE-1234ABCD.pf", "prefetch");
            Program.Write(folder, "Prefetch/Layout.ini", "not prefetch");
            Program.Write(folder, "System32/sru/SRUDB.dat", "database");
            Program.Write(folder, "System32/sru/SRU.log", "journal");
            string root = Program.Collect(folder, new[] { "prefetch", "srum", "pca" });
            var manifest = Program.Manifest(root);
            var files = Program.Files(manifest);
            var copied = files.Single(f => ((string)f["output"]).StartsWith("prefetch/"));
            Assert.Equal("prefetch/TOOL.EXE-1234ABCD.pf", copied["output"]);
            // The recorded hash equals the source file's hash, so the copy is byte-for-byte.
            Assert.Equal(Program.Hash(prefetch), copied["sha256"]);
            Assert.Equal("completed", Program.Status(manifest, "prefetch"));
            // Only entries with status copied are compared, in sorted order, because manifest
            // order is not fixed.
            Assert.Equal(new[] { "srum/SRU.log", "srum/SRUDB.dat" }, files.Where(f => (string)f["status"] == "copied" && ((string)f["output"]).StartsWith("srum/")).Select(f => (string)f["output"]).OrderBy(o => o));
            Assert.Equal("completed-with-gaps", Program.Status(manifest, "srum"));
            // pca has no source files in this folder, so it still completes but with gaps.
            Assert.Equal("completed-with-gaps", Program.Status(manifest, "pca"));
        }

        [Fact]
        public void CommandsWriteTheToolsOutputAndReportMissingSources()
        {
            string folder = Program.NewFolder();
            Program.Write(folder, "System32/winevt/Logs/System.evtx", "system events");
            // Output files are numbered key-1.reg onward in this order, and key-map.json lists the
            // keys in the same order.
            string[] keys = { "HKCU\\Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\UserAssist", "HKCU\\Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\RecentDocs", "HKCU\\Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\RunMRU", "HKCU\\Software\\Classes\\Local Settings\\Software\\Microsoft\\Windows\\Shell\\BagMRU", "HKCU\\Software\\Classes\\Local Settings\\Software\\Microsoft\\Windows\\Shell\\Bags", "HKLM\\SYSTEM\\CurrentControlSet\\Services\\bam\\State\\UserSettings", "HKLM\\SYSTEM\\CurrentControlSet\\Control\\Session Manager\\AppCompatCache" };
            // The reg stub exports each key from registry/<key path>.reg, so each output file's
            // content is its key name.
            foreach (string key in keys) Program.Write(folder, "registry/" + key.Replace('\\', '/') + ".reg", key);
            string root = Program.Collect(folder, new[] { "network", "events", "registry", "persistence" });
            var manifest = Program.Manifest(root);
            Assert.Equal("completed", Program.Status(manifest, "network"));
            Assert.StartsWith("Active Connections", File.ReadAllText(Path.Combine(root, "network", "connections.txt")));
            Assert.Contains("Record Name", File.ReadAllText(Path.Combine(root, "network", "dns-cache.txt")));
            Assert.Contains("Host Name", File.ReadAllText(Path.Combine(root, "network", "ip-configuration.txt")));
            Assert.Equal("system events", File.ReadAllText(Path.Combine(root, "events", "System.evtx")));
            // Only System.evtx exists, so the other logs fail and the module reports gaps.
            Assert.Equal("completed-with-gaps", Program.Status(manifest, "events"));
            foreach (string name in new[] { "Application", "Microsoft-Windows-Windows Defender_Operational", "Microsoft-Windows-Sysmon_Operational", "Microsoft-Windows-TaskScheduler_Operational" })
                Assert.Contains("could not be found", File.ReadAllText(Path.Combine(root, "events", name + ".command.txt.stderr.txt")));
            Assert.Equal(keys, Program.Json.Deserialize<string[]>(File.ReadAllText(Path.Combine(root, "registry", "key-map.json"))));
            for (int i = 0; i < keys.Length; i++) Assert.Equal(keys[i], File.ReadAllText(Path.Combine(root, "registry", "key-" + (i + 1) + ".reg")));
            Assert.Equal("completed", Program.Status(manifest, "registry"));
            Assert.StartsWith("\"HostName\",\"TaskName\"", File.ReadAllText(Path.Combine(root, "persistence", "scheduled-tasks.csv")));
        }
    }
}
