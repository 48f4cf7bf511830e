using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace Dorrovia
{
    /// <summary>
    /// Window frame shared by the tool's windows: heading, rows of fields, log, progress and the action buttons.
    /// </summary>
    public class BaseWindow : Form
    {
        protected readonly TableLayoutPanel RootLayout;
        protected FlowLayoutPanel Actions;
        protected CancellationTokenSource Cancellation;
        TextBox log; ProgressBar progress; Button cancel, open; string lastFolder;
        public BaseWindow(string title, string subtitle)
        {
            Text = title; Font = new Font("Segoe UI", 9); BackColor = Color.FromArgb(246, 248, 250); StartPosition = FormStartPosition.CenterScreen;
            RootLayout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, GrowStyle = TableLayoutPanelGrowStyle.AddRows, Padding = new Padding(16) };
            Controls.Add(RootLayout); RootLayout.SuspendLayout();
            var heading = Shared.Label(title, 16); heading.Font = new Font(heading.Font, FontStyle.Bold);
            RootLayout.Controls.Add(heading);
            var under = Shared.Label(subtitle, 9.5f); under.ForeColor = Color.DimGray; under.Margin = new Padding(0, 0, 0, 10);
            RootLayout.Controls.Add(under);
        }

        protected FlowLayoutPanel Row()
        {
            var row = new FlowLayoutPanel { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = false, Dock = DockStyle.Fill, Margin = new Padding(0, 0, 0, 6) };
            RootLayout.Controls.Add(row);
            return row;
        }

        protected TextBox Field(FlowLayoutPanel row, string label, string text, int width)
        {
            row.Controls.Add(Shared.Label(label, 9));
            var box = new TextBox { Text = text, Width = width, Margin = new Padding(0, 3, 16, 0) };
            row.Controls.Add(box);
            return box;
        }

        protected void Browse(FlowLayoutPanel row, TextBox box)
        {
            var button = Shared.Button("Browse…", false);
            button.Click += delegate
            {
                using (var dialog = new FolderBrowserDialog { SelectedPath = box.Text })
                    if (dialog.ShowDialog(this) == DialogResult.OK) box.Text = dialog.SelectedPath;
            };
            row.Controls.Add(button);
        }

        /// <summary>
        /// Adds the log box, the progress bar and the Actions row, whose Cancel button is enabled only while working.
        /// </summary>
        protected void AddFooter()
        {
            log = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Height = 110, Dock = DockStyle.Fill, BackColor = Color.White };
            progress = new ProgressBar { Dock = DockStyle.Fill, Height = 18, Margin = new Padding(3, 6, 3, 6) };
            RootLayout.Controls.Add(log); RootLayout.Controls.Add(progress);
            Actions = Row(); Actions.FlowDirection = FlowDirection.RightToLeft;
            cancel = Shared.Button("Cancel", false); cancel.Enabled = false;
            cancel.Click += delegate { Cancellation?.Cancel(); };
            Actions.Controls.Add(cancel);
        }

        /// <summary>
        /// Gives fill the spare height and sizes the window so that every row shows.
        /// </summary>
        protected void FinishLayout(Control fill)
        {
            RootLayout.RowStyles.Clear();
            foreach (Control control in RootLayout.Controls) RootLayout.RowStyles.Add(control == fill ? new RowStyle(SizeType.Percent, 100) : new RowStyle(SizeType.AutoSize));
            int height = RootLayout.Padding.Vertical + RootLayout.Controls.Cast<Control>().Sum(c => (c is FlowLayoutPanel ? c.GetPreferredSize(Size.Empty).Height : c.Height) + c.Margin.Vertical);
            int width = RootLayout.Padding.Horizontal + RootLayout.Controls.Cast<Control>().Max(c => c.GetPreferredSize(Size.Empty).Width + c.Margin.Horizontal);
            ClientSize = new Size(Math.Max(width, 900), height);
            MinimumSize = Size; RootLayout.ResumeLayout();
        }

        protected void BeginWork()
        {
            Cancellation = new CancellationTokenSource(); progress.Value = 0; cancel.Enabled = true;
        }

        protected void EndWork() { cancel.Enabled = false; }

        /// <summary>Adds a line to the log; safe from the collector's worker thread.</summary>
        protected void Log(string text)
        {
            if (InvokeRequired) { BeginInvoke((Action)(() => Log(text))); return; }
            log.AppendText(text + Environment.NewLine);
        }

        protected void Percent(int value)
        {
            if (InvokeRequired) { BeginInvoke((Action)(() => Percent(value))); return; }
            progress.Value = value;
        }

        /// <summary>The case folder of the last run; once set, an "Open case folder" button opens it.</summary>
        protected string LastFolder
        {
            get { return lastFolder; }
            set
            {
                lastFolder = value;
                if (open != null) return;
                open = Shared.Button("Open case folder", false);
                open.Click += delegate { Process.Start(new ProcessStartInfo(lastFolder) { UseShellExecute = true }); };
                Actions.Controls.Add(open);
            }
        }

        /// <summary>
        /// Shows the window, saves a PNG of its client area, copied from the screen, at path and closes it. The screen copy is used
        /// because DrawToBitmap paints only the form's background under Mono.
        /// </summary>
        public void Preview(string path)
        {
            StartPosition = FormStartPosition.Manual; Location = Point.Empty;
            var timer = new System.Windows.Forms.Timer { Interval = 1000 };
            timer.Tick += delegate
            {
                timer.Stop();
                using (var bitmap = new Bitmap(ClientSize.Width, ClientSize.Height))
                {
                    using (var graphics = Graphics.FromImage(bitmap)) graphics.CopyFromScreen(PointToScreen(Point.Empty), Point.Empty, ClientSize);
                    bitmap.Save(path, ImageFormat.Png);
                }
                Close();
            };
            Shown += delegate { timer.Start(); };
            Application.Run(this);
        }
    }
}
