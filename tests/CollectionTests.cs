using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace Dorrovia.Tests
{
    public class CollectionTests
    {
        // The window is built as Main builds it.
        static CollectionTests() { Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false); }

        /// <summary>
        /// Depth-first walk that yields each control before its children, so controls nested inside
        /// panels are found too.
        /// </summary>
        static IEnumerable<Control> All(Control parent) => parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));

        [Fact]
        public void PresetsCheckTheirModulesAndTheGameModuleShowsItsFolderRow()
        {
            using (var window = new CollectionWindow())
            {
                // The window is shown because WinForms reports Visible as false for every control
                // whose parent is not shown, which would make the folder-row checks meaningless.
                window.Show();
                var presets = All(window).OfType<ComboBox>().Single();
                var modules = All(window).OfType<ListView>().Single();
                // The row is the label's parent container, because that container is what shows
                // and hides, not the label.
                var gameRow = All(window).OfType<Label>().Single(l => l.Text == "Game folder (optional)").Parent;
                string[] Checked() => modules.CheckedItems.Cast<ListViewItem>().Select(i => ((Module)i.Tag).Id).ToArray();
                Assert.Equal(new[] { "context", "processes", "network" }, Checked());
                // Choosing a preset replaces the checked set rather than adding to it, so network
                // is no longer checked.
                presets.SelectedIndex = 1;
                Assert.Equal(new[] { "context", "processes", "prefetch", "pca", "events" }, Checked());
                Assert.False(gameRow.Visible);
                modules.Items.Cast<ListViewItem>().Single(i => ((Module)i.Tag).Id == "game").Checked = true;
                Assert.True(gameRow.Visible);
            }
        }

        [Fact]
        public void CollectWritesTheCaseFolderItsSumsAndTheArchive()
        {
            string folder = Program.NewFolder();
            Program.Write(folder, "game/latest.log", "started");
            Program.Write(folder, "game/mods/tool.jar", "jar");
            Program.Write(folder, "game/saves/world.log", "private");
            // The third argument is the game folder, which only the game module reads.
            string root = Program.Collect(folder, new[] { "context", "game" }, Path.Combine(folder, "game"));
            var manifest = Program.Manifest(root);
            Assert.Equal("completed", Program.Status(manifest, "game"));
            Assert.NotNull(Program.Status(manifest, "context"));
            // Only latest.log is copied, into logs/. The jar and the save-folder log are left out
            // of the copied files.
            Assert.Equal(new[] { "game/logs/latest.log" }, Program.Files(manifest).Select(f => (string)f["output"]));
            // The jar is not copied but is still listed by name in the hash inventory.
            Assert.Contains("tool.jar", File.ReadAllText(Path.Combine(root, "game", "binary-hash-inventory.json")));
            foreach (string file in new[] { "report.html", "README.txt", "collection.log" }) Assert.True(File.Exists(Path.Combine(root, file)), file);
            string[] sums = File.ReadAllLines(Path.Combine(root, "SHA256SUMS.txt"));
            Assert.Contains(sums, line => line.EndsWith("  manifest.json"));
            // Each line is 64 hex digits, two spaces, then the relative path, so the path starts
            // at index 66.
            foreach (string line in sums) Assert.Equal(line.Substring(0, 64), Program.Hash(Path.Combine(root, line.Substring(66))));
            // The archive's own sum is kept beside it in a .zip.sha256 file, because it cannot be
            // listed inside the archive it hashes.
            Assert.StartsWith(Program.Hash(root + ".zip") + "  ", File.ReadAllText(root + ".zip.sha256"));
            // Entries with an empty Name are folders. The archive holds every summed file plus
            // SHA256SUMS.txt itself, hence the +1.
            using (var zip = ZipFile.OpenRead(root + ".zip")) Assert.Equal(sums.Length + 1, zip.Entries.Count(e => e.Name != ""));
        }

        [Fact]
        public void TheGameFolderLimitIsNotUsedUpByEarlierModules()
        {
            string folder = Program.NewFolder();
            // 2000 files from an earlier module must not use up the file limit that the game
            // module gets.
            for (int i = 0; i < 2000; i++) Program.Write(folder, "Prefetch/TOOL" + i + ".pf", "prefetch");
            Program.Write(folder, "game/latest.log", "started");
            string root = Program.Collect(folder, new[] { "prefetch", "game" }, Path.Combine(folder, "game"));
            Assert.Equal("completed", Program.Status(Program.Manifest(root), "game"));
            Assert.Equal("started", File.ReadAllText(Path.Combine(root, "game", "logs", "latest.log")));
        }

        [Fact]
        public void AnUnknownModuleFailsWithoutACaseFolder()
        {
            string folder = Program.NewFolder(), stderr;
            string config = Program.Write(folder, "config.json", "{\"CaseId\":\"Case 1\",\"Output\":\"out\",\"Modules\":[\"context\",\"disk-image\"]}");
            // A bad module name fails with exit code 1 before any output folder is created.
            Assert.Equal(1, Program.Start(folder, out stderr, "--collect", config));
            Assert.Contains("Choose valid collection modules.", stderr);
            Assert.False(Directory.Exists(Path.Combine(folder, "out")));
        }

        [Fact]
        public void SelfTestAndPreviewRun()
        {
            string folder = Program.NewFolder(), stderr;
            Assert.Equal(0, Program.Start(folder, out stderr, "--self-test", "checks"));
            // The case folder name is generated under checks, so the sums file is searched for
            // recursively.
            Assert.Contains("  copied/sample.txt", File.ReadAllText(Directory.GetFiles(Path.Combine(folder, "checks"), "SHA256SUMS.txt", SearchOption.AllDirectories).Single()));
            Assert.Equal(0, Program.Start(folder, out stderr, "--preview", "window.png"));
            using (var picture = new Bitmap(Path.Combine(folder, "window.png")))
            using (var window = new CollectionWindow()) Assert.Equal(window.ClientSize, picture.Size);
        }
    }
}
