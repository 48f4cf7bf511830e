/*
 * Shows a window where the user picks evidence-collection modules and then runs a collector on a
 * background task. The same entry point can instead run a self-test, a preview or a headless
 * collection from a JSON config. The window first builds its input rows and a checkable module
 * list from Module.All. The preset combo overwrites the module checks. Start validates the inputs,
 * builds a CollectionConfig, locks every setting, awaits Collector.Collect and stores the returned
 * folder in LastFolder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Management;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace Dorrovia
{
    public sealed class CollectionWindow : BaseWindow
    {
        readonly ListView modules; readonly TextBox caseId, examiner, output, game; readonly Label detail;
        /// <summary>
        /// Every input control goes into settings so Start can disable and re-enable them as one
        /// group around a run.
        /// </summary>
        readonly CheckBox consent, zip; readonly Button start; readonly List<Control> settings = new List<Control>();
        public CollectionWindow() : base("Dorrovia Forensics Collection Tool", "Local Windows triage · choose your scope · review the evidence")
        {
            var row = Row();
            caseId = Field(row, "Case", "Case-001", 160); examiner = Field(row, "Examiner", "", 180);
            row.Controls.Add(Shared.Label(Shared.Admin() ? "Administrator access" : "Standard access · some sources need admin", 9));
            row = Row(); output = Field(row, "Output folder", Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "Dorrovia Cases"), 600); Browse(row, output);
            row = Row(); game = Field(row, "Game folder (optional)", "", 540); Browse(row, game);
            // The game folder row stays hidden until the module whose Id is "game" is checked.
            var gameRow = row; gameRow.Visible = false;
            row = Row(); row.Controls.Add(Shared.Label("Collection preset", 10));
            var presets = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 240 };
            presets.Items.AddRange(new object[] { "Quick triage", "Execution & event logs", "Custom selection" });
            row.Controls.Add(presets);
            var help = Shared.Button("Guide ↗", false);
            help.Click += delegate { Process.Start(new ProcessStartInfo("https://www.triage-guide.example/desktop/") { UseShellExecute = true }); };
            row.Controls.Add(help);
            modules = new ListView { Dock = DockStyle.Fill, View = View.Details, CheckBoxes = true, FullRowSelect = true, HideSelection = false, Height = 280, MultiSelect = false, BorderStyle = BorderStyle.FixedSingle, BackColor = Color.White };
            modules.Columns.Add("Collect", 220); modules.Columns.Add("Includes", 410); modules.Columns.Add("Access", 230);
            foreach (var module in Module.All) {
                var item = new ListViewItem(new[] { module.Name, module.Contents, module.Access }) { Tag = module, Checked = module.Default };
                modules.Items.Add(item);
            }
            RootLayout.Controls.Add(modules);
            // Only the "game" item's check state toggles the game folder row, and any other item
            // is ignored.
            modules.ItemChecked += delegate(object s, ItemCheckedEventArgs e) { if (((Module)e.Item.Tag).Id == "game") gameRow.Visible = e.Item.Checked; };
            detail = Shared.Label("Select a row to see its collection scope and limitations.", 9); detail.Height = 48; detail.AutoSize = false; detail.Dock = DockStyle.Top;
            RootLayout.Controls.Add(detail);
            modules.SelectedIndexChanged += delegate { if (modules.SelectedItems.Count > 0) detail.Text = ((Module)modules.SelectedItems[0].Tag).Note; };
            presets.SelectedIndexChanged += delegate
            {
                // Index 2 is "Custom selection", which leaves the current checks untouched.
                if (presets.SelectedIndex == 2) return;
                // Index 0 checks context, processes and network. Index 1 checks those five ids.
                string[] ids = presets.SelectedIndex == 0 ? new[] { "context", "processes", "network" } : new[] { "context", "processes", "prefetch", "pca", "events" };
                // Every module whose Id is not in the chosen set is unchecked, so a preset
                // replaces the selection rather than adding to it.
                foreach (ListViewItem item in modules.Items) item.Checked = ids.Contains(((Module)item.Tag).Id);
            };
            // Moving the index from none to 0 fires the handler above, so at startup the
            // quick-triage set overrides each module's Default flag.
            presets.SelectedIndex = 0;
            row = Row();
            consent = new CheckBox { Text = "I have permission to collect the selected data.", AutoSize = true, Margin = new Padding(0, 8, 20, 0) };
            zip = new CheckBox { Text = "Also create a ZIP", Checked = true, AutoSize = true, Margin = new Padding(0, 8, 0, 0) };
            row.Controls.Add(consent); row.Controls.Add(zip);
            settings.AddRange(new Control[] { caseId, examiner, output, game, modules, presets, consent, zip });
            AddFooter(); start = Shared.Button("Start collection", true); Actions.Controls.Add(start);
            // Start reports its own errors, so nothing escapes this async handler.
            start.Click += async delegate { await Start(); };
            FinishLayout(modules);
        }

        async Task Start()
        {
            // Checks run in this order: consent, at least one module, an existing game folder when
            // "game" is selected, then a non-blank case name.
            if (!consent.Checked) { MessageBox.Show(this, "Confirm permission and choose the data relevant to this case."); return; }
            var selected = modules.CheckedItems.Cast<ListViewItem>().Select(i => ((Module)i.Tag).Id).ToArray();
            if (selected.Length == 0) { MessageBox.Show(this, "Choose at least one collection module."); return; }
            // The game folder is tested with Directory.Exists, so an empty or mistyped path blocks
            // a run that includes the game module.
            if (selected.Contains("game") && !Directory.Exists(game.Text)) { MessageBox.Show(this, "Choose the game instance folder for the game module."); return; }
            var config = new CollectionConfig { CaseId = caseId.Text.Trim(), Examiner = examiner.Text.Trim(), Output = output.Text, GameFolder = game.Text, Modules = selected, Zip = zip.Checked };
            // The case name is checked after trimming, so a name of only spaces is rejected.
            if (string.IsNullOrWhiteSpace(config.CaseId)) { MessageBox.Show(this, "Enter a case name."); return; }
            // Inputs are locked for the whole run, and the finally block unlocks them even after
            // an error.
            BeginWork(); start.Enabled = false; settings.ForEach(c => c.Enabled = false);
            try
            {
                var collector = new Collector(config, Cancellation.Token, Log, Percent);
                // Collect runs on the thread pool so the window keeps responding. The folder it
                // returns becomes LastFolder.
                LastFolder = await Task.Run(() => collector.Collect());
            }
            catch (Exception exception) { Log("Collection error: " + exception.Message); MessageBox.Show(this, exception.Message, "Collection could not finish"); }
            finally { EndWork(); start.Enabled = true; settings.ForEach(c => c.Enabled = true); }
        }
    }

    static class CollectionProgram
    {
        [STAThread]
        static int Main(string[] args)
        {
            try
            {
                Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
                // Each mode needs exactly two arguments. For example "--collect" given alone falls
                // through and opens the window.
                if (args.Length == 2 && args[0] == "--self-test") { Shared.SelfTest(args[1]); return 0; }
                if (args.Length == 2 && args[0] == "--preview")
                {
                    var window = new CollectionWindow();
                    window.Preview(Path.GetFullPath(args[1]));
                    return 0;
                }
                if (args.Length == 2 && args[0] == "--collect")
                {
                    // The config file is read whole and deserialized into the same
                    // CollectionConfig that the window builds.
                    var config = Shared.Json.Deserialize<CollectionConfig>(File.ReadAllText(args[1]));
                    // A headless run cannot be cancelled, and its log and progress callbacks
                    // discard their input.
                    new Collector(config, CancellationToken.None, s => { }, n => { }).Collect();
                    return 0;
                }
                Application.Run(new CollectionWindow()); return 0;
            }
            catch (Exception exception)
            {
                // When arguments were given, the error goes to Shared.Error under "collection"
                // rather than a dialog. Either way the exit code is 1.
                if (args.Length > 0) Shared.Error("collection", exception);
                else MessageBox.Show(exception.Message, "Dorrovia collection error");
                return 1;
            }
        }
    }
}
