/*
 * Builds and drives the launcher's window: a Play page that installs, sets up, updates and starts
 * the game, a Saves page over the save slots, and a Settings page for the folder, disc images,
 * update channel and setup options. Long work runs on thread-pool tasks, and each result comes
 * back to the UI thread through BeginInvoke or Invoke before any control is touched. The runner
 * field is set by RunTask and cleared by TaskDone, and the refreshes, the update banner, the
 * launcher offer and closing all check it first. As the view the controller reports into, the form
 * takes step text, progress, log lines and yes/no questions from worker threads. Log lines wait in
 * a concurrent queue that a UI timer empties into the log box.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Rac1Launcher
{
    /// The game's own launcher.
    internal sealed class MainForm : Form, IView
    {
        /// <summary>
        /// Does the install, setup, update and disc work while the form asks it and shows its
        /// answers; it is created with this form as its view before BuildUi, because the Settings
        /// page reads ctl.Settings and Game as it is built.
        /// </summary>
        private readonly Controller ctl;

        /// <summary>
        /// The last state shown by ShowState; MainClick picks install, setup or play from it.
        /// </summary>
        private GameState state;
        /// <summary>
        /// Set by RunTask and cleared by TaskDone, so it is non-null only while one of those jobs
        /// runs.
        /// </summary>
        private Runner runner;
        private Runner removal;          // a data disc removal's, while it runs
        /// <summary>
        /// A new one is made for each RunTask job; its token goes to the downloads, and Cancel and
        /// closing trigger it together with the runner.
        /// </summary>
        private CancellationTokenSource cancel;
        /// <summary>
        /// Stays set after the game exits, so every "is it running" check also tests HasExited.
        /// </summary>
        private Process gameProc;
        private bool launcherDeclined;   // the launcher update was said no to this session

        /// <summary>
        /// Worker threads only enqueue here; the 120 ms timer's FlushLog moves the lines into
        /// txtLog on the UI thread in one append.
        /// </summary>
        private readonly ConcurrentQueue<string> pending = new ConcurrentQueue<string>();

        // Play page.
        private readonly Label lblStatus = new Label();
        private readonly Label lblDetail = new Label();
        private readonly Label lblStep = new Label();
        private readonly Label lblUpdate = new Label();
        private readonly Button btnMain = new Button();
        private readonly Button btnCancel = new Button();
        private readonly Button btnUpdate = new Button();
        private readonly Panel updatePanel = new Panel();
        private readonly ProgressBar bar = new ProgressBar();
        private readonly CheckBox chkLog = new CheckBox();
        private readonly TextBox txtLog = new TextBox();

        // Saves page.
        private readonly ListView lstSaves = new ListView();
        private readonly Label lblCard = new Label();

        // Settings page.
        private readonly TextBox txtDir = new TextBox();
        private readonly TextBox txtIso = new TextBox();
        private readonly ComboBox cmbJobs = new ComboBox();
        private readonly ComboBox cmbChannel = new ComboBox();
        private readonly CheckBox chkSubs = new CheckBox();
        /// <summary>
        /// One box per SubtitlePack.Languages entry, in the same order, so their Checked values
        /// line up with the languages when passed to SubtitlePack.Choice.
        /// </summary>
        private readonly List<CheckBox> chkSubLangs = new List<CheckBox>();
        private readonly ListView lstDiscs = new ListView();
        private readonly Label lblDiscs = new Label();
        /// <summary>
        /// Kept in the same order as the rows of lstDiscs, which RemoveDisc relies on to turn a
        /// selected row index into its entry.
        /// </summary>
        private List<DiscEntry> discs = new List<DiscEntry>();
        private readonly TabControl tabs = new TabControl();
        /// <summary>
        /// Filled by Btn with the buttons made with disabledWhileBusy; RunTask and RemoveDisc
        /// switch them off, and TaskDone or the removal's end switches them back on.
        /// </summary>
        private readonly List<Control> busyDisabled = new List<Control>();

        private static readonly Color Accent = Color.FromArgb(232, 120, 24); // the game's orange
        private static readonly Color HeaderBack = Color.FromArgb(28, 36, 64);

        /// <summary>
        /// Replaced in the constructor from the screen's dpi, before any layout is built.
        /// </summary>
        private readonly float k = 1f; // WinForms pixels from the 96 dpi this was designed at

        public MainForm()
        {
            Text = "Ratchet & Clank - rac1-native";
            AutoScaleMode = AutoScaleMode.None; // the layout is scaled by hand, with S()
            // k is the horizontal dpi over 96: at 120 dpi it is 1.25, so Sz(820, 600) below gives
            // a 1025 by 750 pixel client area.
            using (var g = CreateGraphics()) k = g.DpiX / 96f;
            Font = new Font("Segoe UI", 9.75f);
            ClientSize = Sz(820, 600); MinimumSize = Sz(640, 520);
            StartPosition = FormStartPosition.CenterScreen;
            // A missing or unreadable icon resource only leaves the default icon; the form still
            // opens.
            try
            {
                using (var s = Assembly.GetExecutingAssembly().GetManifestResourceStream("launcher.ico"))
                    if (s != null) Icon = new Icon(s);
            }
            catch (Exception) { }

            ctl = new Controller(this, Application.ExecutablePath);
            BuildUi();
            // Runs after BuildUi so that it reaches every label the three pages create.
            NoMnemonics(this);

            // Batches the log: workers enqueue at any rate and the UI thread appends at most once
            // per tick, instead of one invoke per line.
            var flush = new System.Windows.Forms.Timer { Interval = 120 };
            flush.Tick += delegate { FlushLog(); };
            flush.Start();

            // Both start once the window is on screen, so the BeginInvoke calls their tasks make
            // have a window handle to post to.
            Shown += delegate { RefreshState(); CheckUpdates(false); };
            FormClosing += OnClosing;
        }

        // helpers
        private GameDir Game { get { return ctl.Game; } }

        // Layout. Everything that is measured in pixels goes through S().
        private void BuildUi()
        {
            // The header is laid out by hand at fixed positions, each one passed through Pt or Pd
            // so it scales with k.
            var header = new Panel { Dock = DockStyle.Top, Height = S(78), BackColor = HeaderBack,
                Padding = Pd(18, 10, 18, 8) };
            var title = new Label { Text = "Ratchet & Clank", ForeColor = Color.White, AutoSize = true,
                Location = Pt(16, 10), Font = new Font("Segoe UI Semibold", 20f) };
            var sub = new Label { Text = "rac1-native, the PC port   ·   launcher " + Controller.VersionText(Controller.LauncherVersion),
                ForeColor = Color.FromArgb(190, 200, 225), AutoSize = true, Location = Pt(19, 50) };
            header.Controls.Add(title); header.Controls.Add(sub);

            tabs.Dock = DockStyle.Fill; tabs.Padding = Pt(14, 5);
            tabs.TabPages.Add(PlayPage());
            tabs.TabPages.Add(SavesPage());
            tabs.TabPages.Add(SettingsPage());
            // The saves and disc lists load only when their tab is opened, and load again each
            // time it is.
            tabs.SelectedIndexChanged += delegate
            {
                if (tabs.SelectedIndex == 1) RefreshSaves();
                if (tabs.SelectedIndex == 2) RefreshDiscs();
            };

            Controls.Add(tabs); Controls.Add(header); // Fill is added first so the header keeps its height
        }

        private TabPage PlayPage()
        {
            var page = new TabPage("Play") { Padding = Pd(18), UseVisualStyleBackColor = true };
            // Seven auto-sized rows stack status, detail, banner, buttons, step, bar and checkbox;
            // the eighth row takes the remaining height for the log box.
            var t = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 8 };
            t.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            for (int i = 0; i < 7; i++) t.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            t.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));

            lblStatus.AutoSize = true; lblStatus.Font = new Font("Segoe UI Semibold", 15f);
            lblStatus.Margin = Pd(0, 0, 0, 6); lblStatus.Text = "Looking at the game folder...";
            lblDetail.AutoSize = true; lblDetail.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            lblDetail.Margin = Pd(0, 0, 0, 12);

            // Hidden until ShowUpdate has an update message for a downloaded game.
            updatePanel.BackColor = Color.FromArgb(255, 244, 214); updatePanel.Dock = DockStyle.Top;
            updatePanel.Height = S(46); updatePanel.Padding = Pd(10, 8, 10, 8);
            updatePanel.Margin = Pd(0, 0, 0, 12); updatePanel.Visible = false;
            lblUpdate.AutoSize = false; lblUpdate.Dock = DockStyle.Fill;
            lblUpdate.TextAlign = ContentAlignment.MiddleLeft;
            btnUpdate.Text = "Update"; btnUpdate.Dock = DockStyle.Right; btnUpdate.Width = S(110);
            btnUpdate.Click += delegate { DoUpdate(); };
            updatePanel.Controls.Add(lblUpdate); updatePanel.Controls.Add(btnUpdate);

            var buttons = new FlowLayoutPanel { AutoSize = true, Margin = Pd(0, 0, 0, 10), WrapContents = false };
            btnMain.Size = Sz(230, 56); btnMain.Font = new Font("Segoe UI Semibold", 13f);
            btnMain.BackColor = Accent; btnMain.ForeColor = Color.White;
            btnMain.FlatStyle = FlatStyle.Flat; btnMain.FlatAppearance.BorderSize = 0;
            // Stays off until the first state arrives; ShowState enables it and sets its text.
            btnMain.Enabled = false; btnMain.Text = "...";
            btnMain.Click += delegate { MainClick(); };
            btnCancel.Text = "Cancel"; btnCancel.Size = Sz(110, 56);
            // Shown only while a RunTask job runs.
            btnCancel.Margin = Pd(12, 3, 3, 3); btnCancel.Visible = false;
            btnCancel.Click += delegate { CancelTask(); };
            buttons.Controls.Add(btnMain); buttons.Controls.Add(btnCancel);

            lblStep.AutoSize = true; lblStep.Margin = Pd(0, 4, 0, 4);
            bar.Dock = DockStyle.Top; bar.Height = S(18); bar.Visible = false;
            bar.Margin = Pd(0, 0, 0, 10);

            chkLog.Text = "Show the details"; chkLog.AutoSize = true;
            // The log keeps filling while hidden; this box only decides whether it is seen.
            chkLog.CheckedChanged += delegate { txtLog.Visible = chkLog.Checked; };
            txtLog.Multiline = true; txtLog.ReadOnly = true; txtLog.ScrollBars = ScrollBars.Both; txtLog.WordWrap = false;
            txtLog.Font = new Font("Consolas", 9f); txtLog.Dock = DockStyle.Fill;
            txtLog.BackColor = Color.FromArgb(24, 24, 28); txtLog.ForeColor = Color.FromArgb(220, 220, 220);
            txtLog.Visible = false; txtLog.MaxLength = 0;

            t.Controls.Add(lblStatus, 0, 0); t.Controls.Add(lblDetail, 0, 1);
            t.Controls.Add(updatePanel, 0, 2); t.Controls.Add(buttons, 0, 3);
            t.Controls.Add(lblStep, 0, 4); t.Controls.Add(bar, 0, 5);
            t.Controls.Add(chkLog, 0, 6); t.Controls.Add(txtLog, 0, 7);
            page.Controls.Add(t);
            return page;
        }

        private TabPage SavesPage()
        {
            var page = new TabPage("Saves") { Padding = Pd(18), UseVisualStyleBackColor = true };
            var t = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3 };
            t.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            t.RowStyles.Add(new RowStyle(SizeType.AutoSize)); t.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            t.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            lblCard.AutoSize = true; lblCard.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            lblCard.Margin = Pd(0, 0, 0, 8);
            lstSaves.View = View.Details; lstSaves.FullRowSelect = true;
            lstSaves.MultiSelect = false; lstSaves.HideSelection = false;
            lstSaves.Dock = DockStyle.Fill;
            // Column widths go through S so the columns scale with the dpi like the rest of the
            // layout.
            lstSaves.Columns.Add("Disc", S(240)); lstSaves.Columns.Add("Slot", S(60));
            lstSaves.Columns.Add("Last saved", S(200)); lstSaves.Columns.Add("Size", S(90), HorizontalAlignment.Right);

            var buttons = new FlowLayoutPanel { AutoSize = true, Margin = Pd(0, 10, 0, 0) };
            buttons.Controls.Add(Btn("Refresh", delegate { RefreshSaves(); }));
            buttons.Controls.Add(Btn("Open the folder", delegate { Platform.OpenFolder(Saves.CardDir); }));
            buttons.Controls.Add(Btn("Back up all...", delegate { BackupSaves(); }));
            buttons.Controls.Add(Btn("Restore a backup...", delegate { RestoreSaves(); }));
            buttons.Controls.Add(Btn("Delete the slot", delegate { DeleteSave(); }));

            t.Controls.Add(lblCard, 0, 0); t.Controls.Add(lstSaves, 0, 1); t.Controls.Add(buttons, 0, 2);
            page.Controls.Add(t);
            return page;
        }

        private TabPage SettingsPage()
        {
            var page = new TabPage("Settings") { Padding = Pd(18), UseVisualStyleBackColor = true, AutoScroll = true };
            var t = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 3 };
            t.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            t.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            t.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));

            // Read-only: the folder changes only through Change..., which goes through
            // ChangeGameDir.
            txtDir.ReadOnly = true; txtDir.Dock = DockStyle.Fill; txtDir.Text = Game.Dir;
            var dirRow = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = System.Windows.Forms.Padding.Empty };
            dirRow.Controls.Add(Btn("Change...", delegate { ChangeGameDir(); }, true));
            dirRow.Controls.Add(Btn("Open", delegate { Platform.OpenFolder(Game.Dir); }));
            AddRow(t, "Game folder", txtDir, dirRow);

            txtIso.ReadOnly = true; txtIso.Dock = DockStyle.Fill; txtIso.Text = ctl.Settings.Iso;
            // AskIso(true) always opens the file dialog; the text box changes only when a usable
            // image was picked, since null means nothing was chosen.
            AddRow(t, "Disc image", txtIso, Btn("Change...", delegate { if (AskIso(true) != null) txtIso.Text = ctl.Settings.Iso; }, true));

            cmbChannel.DropDownStyle = ComboBoxStyle.DropDownList;
            cmbChannel.Items.AddRange(new object[] { "Stable: the releases (recommended)",
                "Development: the newest changes (the dev branch)" });
            // Set before the handler is attached, so building the page does not run ChangeChannel.
            cmbChannel.SelectedIndex = Channel.Development ? 1 : 0;
            cmbChannel.SelectedIndexChanged += delegate { ChangeChannel(cmbChannel.SelectedIndex == 1); };
            AddRow(t, "Update channel", cmbChannel, new Label { Text = "(the same setting as the game's Main menu > Updates > Update Channel)",
                AutoSize = true, Anchor = AnchorStyles.Left, ForeColor = SystemColors.GrayText });

            cmbJobs.DropDownStyle = ComboBoxStyle.DropDownList;
            cmbJobs.Items.AddRange(new object[] { "Automatic", "1 (slowest, the safest)", "2", "4", "8", "16" });
            int[] jobValues = { 0, 1, 2, 4, 8, 16 };
            // A stored value not in jobValues makes IndexOf return -1, which Math.Max turns into
            // 0, Automatic: Jobs = 3 shows Automatic, Jobs = 8 shows index 4.
            cmbJobs.SelectedIndex = Math.Max(0, Array.IndexOf(jobValues, ctl.Settings.Jobs));
            cmbJobs.Width = S(200);
            cmbJobs.SelectedIndexChanged += delegate
            {
                // The index maps back through jobValues, so Automatic is saved as 0 and "1
                // (slowest...)" as 1.
                ctl.Settings.Jobs = jobValues[cmbJobs.SelectedIndex];
                ctl.Settings.Save();
            };
            AddRow(t, "Parallel jobs", cmbJobs, new Label { Text = "(for the setup: fewer is slower, but uses less memory)",
                AutoSize = true, Anchor = AnchorStyles.Left, ForeColor = SystemColors.GrayText });

            // Movie subtitles: off by default. "Make them now" turns the choice on and runs the
            // setup's movie-subtitle step (speech to text from the game's own disc audio).
            var row = new FlowLayoutPanel { AutoSize = true, WrapContents = true, Margin = Pd(0, 0, 0, 0) };
            chkSubs.Text = "Make them at the setup, in:"; chkSubs.AutoSize = true;
            string sub = ctl.Settings.MovieSubtitles;
            // An empty or "off" stored choice leaves the box clear; any other stored choice checks
            // it.
            chkSubs.Checked = sub != "" && sub != "off";
            row.Controls.Add(chkSubs);
            for (int i = 0; i < SubtitlePack.Languages.Length; i++)
            {
                var cb = new CheckBox { Text = SubtitlePack.LanguageNames[i], AutoSize = true,
                    Checked = SubtitlePack.Has(sub, SubtitlePack.Languages[i]) };
                cb.CheckedChanged += delegate { SaveMovieSubtitles(); };
                chkSubLangs.Add(cb);
                row.Controls.Add(cb);
            }
            // Attached after the initial Checked values are set, so loading the stored choice does
            // not save it again.
            chkSubs.CheckedChanged += delegate { SaveMovieSubtitles(); };
            // The language boxes start enabled only when subtitles are on; SaveMovieSubtitles
            // keeps them in step after each change.
            foreach (var b in chkSubLangs) b.Enabled = chkSubs.Checked;
            AddRow(t, "Movie subtitles", row, new Label { Text = "(speech to text on this computer, from your disc: about 2 GB"
                    + "\nthe first time, then about half an hour)", AutoSize = true, Anchor = AnchorStyles.Left,
                ForeColor = SystemColors.GrayText });

            var chkDebug = new CheckBox { Text = "Enable debug tools", AutoSize = true,
                Checked = ctl.Settings.DebugTools };
            // Saved to the settings on every change of the box.
            chkDebug.CheckedChanged += delegate { ctl.Settings.DebugTools = chkDebug.Checked; ctl.Settings.Save(); };
            AddRow(t, "Debug tools", chkDebug, new Label { Text = "(the game starts with --debug-tools: its debug menu and overlays)",
                AutoSize = true, Anchor = AnchorStyles.Left, ForeColor = SystemColors.GrayText });

            var disc = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 1,
                Margin = Pd(0, 14, 0, 0) };
            disc.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            disc.Controls.Add(new Label { Text = "Disc images", AutoSize = true,
                Font = new Font(Font, FontStyle.Bold), Margin = Pd(0, 0, 0, 4) }, 0, 0);
            lblDiscs.AutoSize = true; lblDiscs.MaximumSize = new Size(S(760), 0);
            lblDiscs.ForeColor = SystemColors.GrayText; lblDiscs.Margin = Pd(0, 0, 0, 6);
            disc.Controls.Add(lblDiscs, 0, 1);
            lstDiscs.View = View.Details; lstDiscs.FullRowSelect = true;
            lstDiscs.MultiSelect = false; lstDiscs.HideSelection = false; lstDiscs.ShowItemToolTips = true;
            lstDiscs.Dock = DockStyle.Fill; lstDiscs.Height = S(150);
            lstDiscs.Columns.Add("Use", S(80)); lstDiscs.Columns.Add("Disc", S(230));
            lstDiscs.Columns.Add("Why", S(300)); lstDiscs.Columns.Add("Image", S(300));
            disc.Controls.Add(lstDiscs, 0, 2);
            var discButtons = new FlowLayoutPanel { AutoSize = true, Margin = Pd(0, 6, 0, 0) };
            discButtons.Controls.Add(Btn("Add a disc image...", delegate { AddDisc(); }, true));
            discButtons.Controls.Add(Btn("Remove the data disc", delegate { RemoveDisc(); }, true));
            discButtons.Controls.Add(Btn("Refresh", delegate { RefreshDiscs(); }));
            disc.Controls.Add(discButtons, 0, 3);

            // The maintenance buttons made with true go dark during a task; the log folder and
            // report buttons stay usable.
            var maint = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, Margin = Pd(0, 18, 0, 0) };
            maint.Controls.Add(Btn("Check for updates", delegate { CheckUpdates(true); }, true));
            maint.Controls.Add(Btn("Update now", delegate { DoUpdate(); }, true));
            maint.Controls.Add(Btn("Set up again from scratch", delegate { DoRepair(); }, true));
            maint.Controls.Add(Btn("Make movie subtitles", delegate { DoMovieSubtitles(); }, true));
            maint.Controls.Add(Btn("Install subtitle pack", delegate { InstallSubtitlePack(); }, true));
            maint.Controls.Add(Btn("Create the shortcuts", delegate { CreateShortcuts(true); }, true));
            maint.Controls.Add(Btn("Open the setup's logs", delegate { Platform.OpenFolder(Game.P("build")); }));
            maint.Controls.Add(Btn("Report a problem", delegate { Platform.OpenUrl("https://rac1-native.example/issues"); }));
            var note = new Label { AutoSize = true, Anchor = AnchorStyles.Left | AnchorStyles.Right,
                Margin = Pd(0, 18, 0, 0), ForeColor = SystemColors.GrayText,
                Text = "The game's own options (graphics, controls) are in the game's Options menu. Your settings and saves"
                    + " are in " + Platform.ConfigDir + ", not in the game folder: setting the game up again never touches them." };

            // Four auto-sized rows stacked in order; the page's AutoScroll scrolls them when they
            // outgrow the window.
            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1 };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.Controls.Add(t, 0, 0); layout.Controls.Add(disc, 0, 1);
            layout.Controls.Add(maint, 0, 2); layout.Controls.Add(note, 0, 3);
            page.Controls.Add(layout);
            return page;
        }

        /// A label, the control, and a control to its right, as a row of the settings table.
        private void AddRow(TableLayoutPanel t, string label, Control field, Control right)
        {
            // RowCount++ hands back the old count, so the first row added goes to row 0 and each
            // later call goes to the next row.
            int r = t.RowCount++;
            t.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            t.Controls.Add(new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Left,
                Margin = Pd(0, 8, 12, 8) }, 0, r);
            field.Anchor = AnchorStyles.Left | AnchorStyles.Right; field.Margin = Pd(0, 6, 8, 6);
            t.Controls.Add(field, 1, r); t.Controls.Add(right, 2, r);
        }

        private Button Btn(string text, EventHandler click, bool disabledWhileBusy = false)
        {
            var b = new Button { Text = text, AutoSize = true, Padding = Pd(8, 3, 8, 3), Margin = Pd(0, 3, 8, 3) };
            b.Click += click;
            // A registered button is switched off by RunTask and RemoveDisc while their work runs,
            // and on again when it ends.
            if (disabledWhileBusy) busyDisabled.Add(b);
            return b;
        }

        /// Labels show '&' as it is, not as a mnemonic.
        private static void NoMnemonics(Control c)
        {
            // Recurses through every child, so labels nested in tables, panels and tab pages show
            // '&' as text too.
            var l = c as Label; if (l != null) l.UseMnemonic = false;
            foreach (Control ch in c.Controls) NoMnemonics(ch);
        }

        // 96-dpi pixel helpers (the layout above is written at 100 %)
        private int S(int px) { return (int)Math.Round(px * k); }
        /// <summary>
        /// S rounds with Math.Round, which takes halves to the even number: at k = 1.5, S(78) is
        /// 117, S(3) is 4 (from 4.5) and S(5) is 8 (from 7.5).
        /// </summary>
        private Size Sz(int w, int h) { return new Size(S(w), S(h)); }
        private Padding Pd(int l, int t, int r, int b) { return new Padding(S(l), S(t), S(r), S(b)); }
        private Padding Pd(int all) { return new Padding(S(all)); }
        private Point Pt(int x, int y) { return new Point(S(x), S(y)); }

        // Talking to the player.
        private bool Yes(string text, string title, MessageBoxIcon icon = MessageBoxIcon.Question)
        {
            // Modal and owned by this form; true only for the Yes button.
            return MessageBox.Show(this, text, title, MessageBoxButtons.YesNo, icon) == DialogResult.Yes;
        }

        private void Say(string text, string title, MessageBoxIcon icon = MessageBoxIcon.Information)
        {
            // Modal and owned by this form, so the launcher waits until it is dismissed.
            MessageBox.Show(this, text, title, MessageBoxButtons.OK, icon);
        }

        /// Looks at the folder again, off the UI thread, and shows the answer.
        private void RefreshState()
        {
            // Skipped while a task runs, as its state would be stale by the end; TaskDone calls
            // this again once runner is cleared.
            if (runner != null) return;
            // The folder is noted now, so an answer computed for a folder the player has since
            // changed is dropped.
            GameDir d = Game;
            Task.Run(delegate
            {
                string due;
                GameState computed = ctl.ComputeState(out due);
                BeginInvoke(new Action(delegate
                {
                    // Also dropped when a task started while the state was computed, so a late
                    // answer cannot enable the main button mid-task.
                    if (d == Game && runner == null) ShowState(computed, due);
                }));
            });
        }

        private void ShowState(GameState st, string due)
        {
            state = st;
            // The channel box follows the stored setting on each refresh, since the same setting
            // is also reachable from the game's menu.
            cmbChannel.SelectedIndex = Channel.Development ? 1 : 0;
            // The main button stays off while a task runs or the game plays, even when a state
            // arrives.
            bool playing = gameProc != null && !gameProc.HasExited;
            btnMain.Enabled = runner == null && !playing;
            // Describe turns the state and its due note into the heading, the detail line and the
            // main button's text.
            var (head, detail, button) = ctl.Describe(st, due);
            lblStatus.Text = head;
            lblDetail.Text = detail;
            // While the game runs the button keeps its "Playing..." text.
            if (!playing) btnMain.Text = button;
            ShowUpdate();
        }

        private void ShowUpdate()
        {
            if (runner != null) return;
            string shown = ctl.UpdateMessage();
            // Shown only with a message and a downloaded game; the text is set even while the
            // banner stays hidden.
            updatePanel.Visible = shown != null && Game.Downloaded;
            if (shown != null) lblUpdate.Text = shown + " The update keeps your saves and settings.";
        }

        private void ChangeChannel(bool development)
        {
            // Setting SelectedIndex below fires this handler again; this early return turns that
            // echo into nothing, since the index then matches the stored setting.
            if (development == Channel.Development) return;
            // Switching to development needs a yes; a no puts the box back on Stable, whose own
            // echo stops at the check above.
            if (development && !Yes(Controller.DevelopmentWarning, "Update channel"))
            {
                cmbChannel.SelectedIndex = 0; return;
            }
            try { Channel.Development = development; }
            catch (Exception e) // read-only folder: say it, and say the old setting still holds
            {
                Say("The setting could not be saved: " + e.Message, "Update channel", MessageBoxIcon.Error);
                cmbChannel.SelectedIndex = Channel.Development ? 1 : 0; return;
            }
            // The commit known for the old channel no longer applies; it is cleared and the banner
            // redrawn before the new check runs.
            ctl.DevCommit = null;
            ShowUpdate();
            CheckUpdates(false);
        }

        private void CheckUpdates(bool userAsked)
        {
            // The fetch runs on the thread pool; only a check the player asked for reports a
            // failure, while automatic checks fail quietly.
            Task.Run(delegate
            {
                try
                {
                    ctl.FetchUpdates();
                    BeginInvoke(new Action(delegate
                    {
                        ShowUpdate();
                        // A launcher offer takes the place of the summary, so one check shows at
                        // most one dialog.
                        if (OfferNewLauncher(userAsked)) return;
                        if (userAsked) Say(ctl.UpdateSummary(), "Updates");
                    }));
                }
                catch (Exception e)
                {
                    if (userAsked) BeginInvoke(new Action(delegate
                        { Say("GitHub could not be reached (" + e.Message + ").\nCheck the internet connection.",
                            "Updates", MessageBoxIcon.Warning); }));
                }
            });
        }

        /// Offers a newer launcher. A "no" holds for this session's automatic checks;
        /// the Check for updates button asks again.
        private bool OfferNewLauncher(bool userAsked)
        {
            // Returns true when it dealt with the player (asked, or took a no), so CheckUpdates
            // shows no summary after it.
            Version v = ctl.NewLauncherVersion();
            // After a no, the check that follows a game run (userAsked false) returns here with
            // false, while the Check for updates button still reaches the question.
            if (v == null || (launcherDeclined && !userAsked)) return false;
            if (runner != null || (gameProc != null && !gameProc.HasExited)) return false; // a wrong yes cannot swap then anyway
            if (!Yes(ctl.NewLauncherQuestion(v), "Launcher update")) { launcherDeclined = true; return true; }
            Task.Run(delegate
            {
                // Runs off the UI thread; a null result means the download failed, and the message
                // points the player at the log.
                string fresh = ctl.DownloadNewLauncher(Application.ExecutablePath);
                BeginInvoke(new Action(delegate
                {
                    if (fresh == null)
                        Say("The new launcher could not be downloaded (see Show the details)."
                            + " Try again later, or download it from the release page.", "Launcher update", MessageBoxIcon.Warning);
                    else if (!SwapLauncher(fresh))
                        Say("The new launcher could not replace this one now; it is tried again at the next update check.",
                            "Launcher update", MessageBoxIcon.Warning);
                }));
            });
            // True because the question was asked, even though the download goes on in the
            // background.
            return true;
        }

        /// The swap mechanism is Platform's (here on Windows: this process must exit before
        /// its own file can be replaced).
        private bool SwapLauncher(string fresh)
        {
            string path = Application.ExecutablePath;
            // Checked again because the download took time: a task or the game may have started
            // since the question.
            if (runner != null || (gameProc != null && !gameProc.HasExited)) return false;
            // When the swap throws, the downloaded file is deleted (ignoring any error doing so)
            // and false makes the caller say it is tried again later.
            try { Platform.ReplaceLauncher(path, fresh); }
            catch (Exception) { try { File.Delete(fresh); } catch (Exception) { } return false; }
            // The new launcher starts from the same path, then this form closes; with no task or
            // removal running, OnClosing lets it go without asking.
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = false });
            Close();
            return true;
        }

        private void MainClick()
        {
            // A state not listed here leaves the click with nothing to do.
            switch (state)
            {
                case GameState.NotInstalled: DoInstall(); break;
                case GameState.NeedsSetup: DoSetup(""); break;
                case GameState.Ready: Play(); break;
            }
        }

        /// The disc image to use, asking when there is none valid: chosen once, kept until it
        /// is gone. Null means the player did not choose; "" means the game folder has its own disc.
        private string AskIso(bool always = false)
        {
            // Unless always is set, the order is: a stored image that still exists, then the game
            // folder's own disc, then the image the setup recorded, and only then the dialog.
            if (!always && File.Exists(ctl.Settings.Iso)) return ctl.Settings.Iso;
            if (!always)
            {
                // Discs runs on the UI thread here, so the wait cursor shows while it looks.
                Cursor = Cursors.WaitCursor;
                var found = ctl.Discs();
                Cursor = Cursors.Default;
                // A disc with the "game" role among those found means the folder has the game's
                // disc, and "" tells the setup to use it.
                if (found != null && found.Any(x => x.Role == "game")) return ""; // the game folder's own disc will do
                string here = Game.KnownIso();
                if (here != null) return here; // the image the setup recorded with this game
            }
            var d = new OpenFileDialog { Title = "Choose your Ratchet & Clank disc image (.iso)",
                Filter = "Disc images (*.iso)|*.iso|All files (*.*)|*.*", CheckFileExists = true };
            using (d)
            {
                if (File.Exists(ctl.Settings.Iso)) d.InitialDirectory = Path.GetDirectoryName(ctl.Settings.Iso);
                // Cancel returns null; a file that IsoProblem rejects also returns null after
                // saying why, and is not stored.
                if (d.ShowDialog(this) != DialogResult.OK) return null;
                string why = Controller.IsoProblem(d.FileName);
                if (why != null) { Say(why, "Disc image", MessageBoxIcon.Warning); return null; }
                // Stored only after the check passes, so later calls return it at once while the
                // file still exists.
                ctl.Settings.Iso = d.FileName;
                ctl.Settings.Save();
                return d.FileName;
            }
        }

        private void DoInstall()
        {
            string iso = AskIso();
            if (iso == null) return;
            // A negative value skips the question; with 6 GB free it asks, with 12 GB free it goes
            // straight on.
            long free = ctl.FreeGigabytes();
            if (free >= 0 && free < 10 && !Yes(
                    string.Format("There are {0} GB free where the game goes; it needs about 10 GB.\n", free)
                    + "Install anyway? (Settings > Game folder changes where it goes.)", "Free space", MessageBoxIcon.Warning))
                return;
            ctl.UseGameDir(Game.Dir); // a dialog may have set it; remember the choice
            RunTask("Installing", r =>
            {
                // Download returns false on failure or cancel, which ends the job before setup;
                // the token comes from the field RunTask sets just before the work starts.
                if (!ctl.Download(r, cancel.Token)) return false;
                // Posted to the UI thread because it may show a dialog; Setup goes on without
                // waiting for it.
                BeginInvoke(new Action(delegate { CreateShortcuts(false); })); // the desktop shortcut exists from the start
                return ctl.Setup(r, iso, "");
            });
        }

        /// Setup after installing, or to try again. A failed run can be retried: the setup
        /// resumes from where it stopped.
        private void DoSetup(string extra)
        {
            string iso = AskIso();
            if (iso == null) return;
            // extra is added to the setup's arguments: empty for a plain run, --force from Set up
            // again, --movie-subtitles from the subtitle button.
            RunTask("Setting up", r => ctl.Setup(r, iso, extra));
        }

        /// Runs the setup again with --force: the game's code and data are generated again
        /// from the disc image and the game is rebuilt. The player's saves and settings are
        /// not in the folder and are kept.
        private void DoRepair()
        {
            // Without a downloaded game there is nothing to rebuild, so this turns into a normal
            // install.
            if (!Game.Downloaded) { DoInstall(); return; }
            if (!Yes("This generates the game's code and data again from your disc image,"
                    + " and rebuilds the game. It takes as long as the first setup."
                    + " Your saves and settings are kept.\n\nSet up again?", "Set up again")) return;
            // The Play page is shown before AskIso may open its dialog, so the player is already
            // where the progress will appear.
            tabs.SelectedIndex = 0;
            DoSetup("--force");
        }

        // Movie subtitles (opt-in): the setup's --movie-subtitles step runs speech to text from
        // the game's disc audio.

        /// After every movie-subtitle change: saves the choice, and the language boxes follow
        /// the box that turns them on.
        private void SaveMovieSubtitles()
        {
            // Runs after a change to the main box or to any language box, so enablement and the
            // stored string follow the boxes each time.
            foreach (var b in chkSubLangs) b.Enabled = chkSubs.Checked;
            // Choice folds the on/off box and the per-language flags, in SubtitlePack.Languages
            // order, into the one stored string.
            ctl.Settings.MovieSubtitles = SubtitlePack.Choice(chkSubs.Checked,
                chkSubLangs.Select(b => b.Checked).ToArray());
            ctl.Settings.Save();
        }

        /// "Make movie subtitles": off by default in the setup; this turns the choice on and
        /// runs the step (the text languages picked with it: all of them when none are).
        private void DoMovieSubtitles()
        {
            if (!Game.Downloaded) { DoInstall(); return; }
            // Built as if subtitles were on; a result of "off" means no language is ticked, and is
            // turned into "all" so every language is made.
            string want = SubtitlePack.Choice(true, chkSubLangs.Select(b => b.Checked).ToArray());
            if (want == "off") want = "all";
            if (!Yes("This makes subtitles for the movies with speech to text (Whisper), on this computer,"
                    + " from your disc, in " + (want == "all" ? "every language of its sound tracks" : want)
                    + ". The first time it installs the speech to text (about 470 MB, and a 1.6 GB model);"
                    + " then it takes a while (about half an hour on a fast CPU). The next setups make only"
                    + " what is missing; files you edited are never written again. They show with"
                    + " Options > Language > Movie Subtitles.\n\nMake them now?", "Movie subtitles"))
                return;
            // Ticking the box fires SaveMovieSubtitles, which stores the boxes' choice; the next
            // line then stores want, which can be "all" where the boxes have none ticked, so this
            // order matters.
            chkSubs.Checked = true;
            ctl.Settings.MovieSubtitles = want; ctl.Settings.Save();
            tabs.SelectedIndex = 0;
            DoSetup("--movie-subtitles " + want);
        }

        /// Installs a ready-made movie-subtitle pack (a zip of subtitle files).
        private void InstallSubtitlePack()
        {
            if (!Game.Downloaded) { DoInstall(); return; }
            var d = new OpenFileDialog { Title = "Choose a movie subtitle pack (.zip)",
                Filter = "Zip archive (*.zip)|*.zip" };
            using (d)
            {
                if (d.ShowDialog(this) != DialogResult.OK) return;
                try
                {
                    // Install returns how many subtitle files it put in and how many other zip
                    // entries it left out; any exception is shown and nothing more happens.
                    var (files, skipped) = SubtitlePack.Install(Game, d.FileName);
                    Say(string.Format("{0} subtitle files installed into\n{1}", files, SubtitlePack.Dir(Game))
                        + (skipped > 0 ? string.Format("\n({0} other files in the zip left out)", skipped) : "")
                        + "\n\nIn the game: Options > Language > Movie Subtitles: On. They follow the text language.",
                        "Movie subtitles");
                }
                catch (Exception e)
                {
                    Say("The pack could not be installed: " + e.Message, "Movie subtitles", MessageBoxIcon.Error);
                }
            }
        }

        /// A git clone, or a folder that can run the setup, updates in place through the setup;
        /// any other install needs the download and the setup again.
        private void DoUpdate()
        {
            // Without a downloaded game there is nothing to update, so this turns into a normal
            // install.
            if (!Game.Downloaded) { DoInstall(); return; }
            string iso = AskIso();
            if (iso == null) return;
            tabs.SelectedIndex = 0;
            // An install that is neither a git clone nor able to run the setup here gets a fresh
            // download and then the setup; the others update in place through the setup.
            if (!Game.IsGitClone && !Platform.CanRunSetup(Game))
            {
                ctl.Latest = null; // download the new version
                // With &&, the setup runs only after Download succeeds.
                RunTask("Updating", r => ctl.Download(r, cancel.Token) && ctl.Setup(r, iso, ""));
            }
            else
                // --channel pins the main installs to the chosen channel (the dev branch or the releases)
                RunTask("Updating", r => ctl.Setup(r, iso, "--update --channel " + Channel.Name));
        }

        private void Play()
        {
            // A second click while the game runs does nothing.
            if (gameProc != null && !gameProc.HasExited) return;
            // A start that throws is reported and leaves the button and window as they were.
            try { gameProc = ctl.StartGame(); }
            catch (Exception e) { Say("The game could not be started (" + e.Message + ").", "Play", MessageBoxIcon.Error); return; }
            // Kept for the exit handler's check on how long the game ran.
            DateTime started = DateTime.Now;
            btnMain.Enabled = false; btnMain.Text = "Playing...";
            // Minimised while the game runs; the exit handler restores and activates it.
            WindowState = FormWindowState.Minimized;
            // Exited is raised only with EnableRaisingEvents set, and comes on a pool thread,
            // hence the BeginInvoke inside.
            gameProc.EnableRaisingEvents = true;
            gameProc.Exited += delegate
            {
                BeginInvoke(new Action(delegate
                {
                    // Read inside the posted delegate, after the process has exited.
                    int code = gameProc.ExitCode;
                    WindowState = FormWindowState.Normal; Activate();
                    btnMain.Enabled = true;
                    // Shows the state from before the game ran, with no due note; now that the
                    // game has exited, ShowState also puts back the button's text.
                    ShowState(state, "");
                    // Comes after ShowState so the fallback note replaces the detail line rather
                    // than being overwritten by it.
                    ShowRendererFallback();
                    CheckUpdates(false);
                    // Only a non-zero exit within 20 seconds of the start counts as a failed start
                    // and gets a message; a later non-zero exit, or a normal quit, does not.
                    if (code != 0 && (DateTime.Now - started).TotalSeconds < 20)
                        Say(ctl.GameClosedMessage(code), "Play", MessageBoxIcon.Warning);
                }));
            };
        }

        /// After the game ran: shows and logs the controller's note on a renderer fallback,
        /// when it has one.
        private void ShowRendererFallback()
        {
            // Null means there was no fallback, and the detail line keeps what ShowState put
            // there.
            string msg = ctl.RendererFallback();
            if (msg == null) return;
            lblDetail.Text = msg;
            ctl.Log(msg);
        }

        // long tasks
        private void RunTask(string what, Func<Runner, bool> work)
        {
            // One job at a time: a start while one runs is ignored.
            if (runner != null) return;
            runner = new Runner();
            // A new token source per job, so a cancelled one cannot cancel the next.
            cancel = new CancellationTokenSource();
            tabs.SelectedIndex = 0;
            btnMain.Enabled = false; btnMain.Text = what + "...";
            lblStatus.Text = what + "...";
            lblDetail.Text = "This takes a while (the first time, often 20 to 40 minutes)."
                + " You can use the PC meanwhile; keep this window open. Cancel stops it, and the next run continues from where it stopped.";
            btnCancel.Visible = true; btnCancel.Enabled = true;
            bar.Visible = true; bar.Style = ProgressBarStyle.Marquee;
            updatePanel.Visible = false;
            foreach (Control c in busyDisabled) c.Enabled = false;
            // BeginTask names the job to the controller; TaskDone's EndTask closes it.
            ctl.BeginTask(what);
            // The local r is what the worker and TaskDone use, so both see this job's runner even
            // as the field changes.
            Runner r = runner;
            Task.Run(delegate
            {
                bool ok;
                // Any exception becomes a failure message and a logged stack trace with ok false,
                // so the job still ends through TaskDone.
                try { ok = work(r); }
                catch (Exception e) { ctl.Fail("Something went wrong: " + e.Message); ctl.Log(e.ToString()); ok = false; }
                BeginInvoke(new Action(delegate { TaskDone(ok, r.Cancelled); }));
            });
        }

        private void TaskDone(bool ok, bool cancelled)
        {
            // FlushLog comes first so the last lines are in the box before any dialog; runner must
            // be null before RefreshState, which returns early otherwise.
            FlushLog(); ctl.EndTask(); runner.Dispose(); runner = null;
            btnCancel.Visible = false; bar.Visible = false;
            foreach (Control c in busyDisabled) c.Enabled = true;
            // On failure the step line keeps the last step, showing where it stopped; success
            // clears it.
            lblStep.Text = cancelled ? "Cancelled." : (ok ? "" : lblStep.Text);
            RefreshState();
            if (ok)
            {
                if (Yes("Ratchet & Clank is ready. Start the game now?", "Ready", MessageBoxIcon.Information))
                {
                    // Set by hand because RefreshState answers later, and the game's exit handler
                    // shows this state.
                    state = GameState.Ready; Play();
                }
            }
            else if (!cancelled)
            {
                // The controller's failure message, or a general line when it has none.
                string msg = ctl.Failure ?? "The setup failed.";
                chkLog.Checked = true; // so the log box is on screen
                if (Yes(msg + "\n\nYour saves and settings are safe. You can try again with the button on the Play page."
                        + "\n\nCopy the full log to the clipboard, for a bug report on GitHub?", "Something went wrong", MessageBoxIcon.Error))
                {
                    try { Clipboard.SetText(ctl.FullLog.ToString()); } catch (Exception) { }
                    Platform.OpenUrl("https://rac1-native.example/issues");
                }
            }
        }

        private void CancelTask()
        {
            // Without a running job there is nothing to stop.
            if (runner == null) return;
            if (!Yes("Stop now? What was done so far is kept: the next run continues from there.", "Cancel")) return;
            // The button goes off so a second click cannot ask again; the token stops the
            // downloads, and TaskDone later reads r.Cancelled to show "Cancelled.".
            btnCancel.Enabled = false; cancel?.Cancel(); runner?.Cancel();
        }

        private void OnClosing(object sender, FormClosingEventArgs e)
        {
            // Without a task or a data disc removal running, the form closes without asking.
            if (runner == null && removal == null) return;
            // The question names the task that is running; a no keeps the window open.
            if (!Yes(runner != null ? "The setup is still running. Stop it and close? It continues from where it stopped next time."
                    : "A data disc is still being removed. Stop it and close?",
                    "Close", MessageBoxIcon.Warning)) { e.Cancel = true; return; }
            // Signals whichever of them is running; the form then closes without waiting for them
            // to stop.
            cancel?.Cancel(); runner?.Cancel(); removal?.Cancel();
        }

        // the view

        public void Step(string text) { BeginInvoke(new Action(delegate
        {
            // Posted, not waited for, so a worker reporting steps never blocks on the UI.
            lblStep.Text = text;
            // A new step goes back to the marquee until Progress gives a percentage.
            bar.Style = ProgressBarStyle.Marquee;
        })); }

        /// <summary>
        /// Changes only the text; the bar keeps its style and value.
        /// </summary>
        public void StepDetail(string text) { BeginInvoke(new Action(delegate { lblStep.Text = text; })); }

        public void Progress(int pct) { BeginInvoke(new Action(delegate
        {
            // Clamped because ProgressBar throws for a value outside its 0..100 range: 130 shows
            // 100, -5 shows 0.
            bar.Style = ProgressBarStyle.Continuous; bar.Value = Math.Max(0, Math.Min(100, pct));
        })); }

        /// <summary>
        /// Callable from any thread; it does no UI work, FlushLog shows the line.
        /// </summary>
        public void Log(string line) { pending.Enqueue(line); }

        public bool Ask(string title, string text)
        {
            // Invoke rather than BeginInvoke: the worker waits until the player answers and gets
            // the answer back.
            return (bool)Invoke(new Func<bool>(() => Yes(text, title, MessageBoxIcon.Question)));
        }

        private void FlushLog()
        {
            // Drains every line that arrived since the last tick into one string.
            if (pending.IsEmpty) return;
            var sb = new System.Text.StringBuilder();
            string line;
            while (pending.TryDequeue(out line)) sb.Append(line).Append("\r\n");
            // Past 1,048,576 characters only the last 524,288 are kept before the new lines go in,
            // so the box stays bounded.
            if (txtLog.TextLength > 1 << 20) txtLog.Text = txtLog.Text.Substring(txtLog.TextLength - (1 << 19));
            txtLog.AppendText(sb.ToString());
        }

        // Disc images (Settings page)
        private void RefreshDiscs()
        {
            // The folder is noted so a list computed for a folder the player has since changed is
            // thrown away.
            GameDir d = Game;
            lblDiscs.Text = "Looking at the disc images...";
            Task.Run(delegate
            {
                List<DiscEntry> list = ctl.Discs();
                BeginInvoke(new Action(delegate
                {
                    if (d != Game) return; // the folder changed meanwhile
                    // A null list means the tools are not ready; it is replaced by an empty list
                    // so RemoveDisc's index check still works.
                    discs = list ?? new List<DiscEntry>();
                    lstDiscs.BeginUpdate(); lstDiscs.Items.Clear();
                    foreach (DiscEntry e in discs)
                    {
                        // An empty Path means the image file is gone, and the Image column says so
                        // instead of showing nothing.
                        var item = new ListViewItem(new[] { Controller.RoleText(e), e.What, e.Why,
                            e.Path == "" ? "(its image is gone)" : e.Path });
                        item.ToolTipText = e.What + (e.Why != "" ? ": " + e.Why : "")
                            + (e.Path != "" ? "\n" + e.Path : "");
                        // Images the setup does not use are shown in grey.
                        if (e.Role == "unused") item.ForeColor = SystemColors.GrayText;
                        lstDiscs.Items.Add(item);
                    }
                    lstDiscs.EndUpdate();
                    // The help text depends on null (tools not ready) versus a list, and adds a
                    // note when the list is empty.
                    lblDiscs.Text = list == null
                        ? "The list shows once the game is installed and its tools are ready (after the first setup)."
                        : "The setup picks the game's disc and the data discs among the images in the game folder's"
                          + " assets\\iso folder and the ones added here (nothing is copied). A data disc adds"
                          + " something the game's disc lacks: the Japanese disc, its voices."
                          + (discs.Count == 0 ? " No disc image found yet." : "");
                }));
            });
        }

        private void AddDisc()
        {
            // Disc images need an installed game.
            if (!Game.Downloaded) { Say("Install the game first.", "Disc images"); return; }
            string path;
            using (var d = new OpenFileDialog { Title = "Add a Ratchet & Clank disc image (.iso)",
                Filter = "Disc images (*.iso)|*.iso|All files (*.*)|*.*", CheckFileExists = true })
            {
                if (d.ShowDialog(this) != DialogResult.OK) return;
                path = d.FileName;
            }
            // AddDisc returns an error text, or null when the image was taken.
            string err = ctl.AddDisc(path);
            if (err != null) { Say(err, "Disc images", MessageBoxIcon.Warning); return; }
            Cursor = Cursors.WaitCursor;
            // Asked here on the UI thread, with the wait cursor, to learn the new image's role for
            // the message; RefreshDiscs then reloads the list on its own.
            var list = ctl.Discs();
            Cursor = Cursors.Default;
            RefreshDiscs(); RefreshState();
            // Compared as a full path, ignoring case, to find this image's entry.
            string full = Path.GetFullPath(path);
            DiscEntry mine = list == null ? null : list.FirstOrDefault(x =>
                string.Equals(x.Path, full, StringComparison.OrdinalIgnoreCase));
            Say(mine == null ? "Added: the next setup looks at it."
                : mine.Role == "data" ? mine.What + ": a data disc (" + mine.Why + "). The setup adds it"
                      + " at its next run: click Set up on the Play page."
                : mine.Role == "game" ? mine.What + ": the game's disc."
                : mine.What + ": not used (" + mine.Why + ").", "Disc images");
        }

        private async void RemoveDisc()
        {
            // Not while a RunTask job runs.
            if (runner != null) return;
            // The index is checked against discs, which the rows mirror; anything but exactly one
            // selected row gives null.
            DiscEntry e = lstDiscs.SelectedIndices.Count == 1 && lstDiscs.SelectedIndices[0] < discs.Count
                ? discs[lstDiscs.SelectedIndices[0]] : null;
            if (e == null || e.Role != "data") { Say("Select a data disc in the list first.", "Disc images"); return; }
            if (!Yes("Remove the data disc " + e.What + "? Its files in the game folder are deleted (your disc image is kept),"
                    + " and the setup no longer takes it, until it is added again here.", "Disc images")) return;
            // The busy buttons go off here and come back only after the removal ends.
            foreach (Control c in busyDisabled) c.Enabled = false;
            ctl.BeginTask("Removing a data disc");
            // The removal runs off the UI thread with its own runner, which a close stops, and the
            // busy buttons stay off until it ends.
            Runner r = removal = new Runner();
            // The using disposes this runner on the worker when the removal ends.
            bool ok = await Task.Run(() => { using (r) return ctl.RemoveDataDisc(r, e); });
            // After the await the code runs on the UI thread again, so fields and controls can be
            // touched.
            removal = null;
            ctl.EndTask();
            if (IsDisposed) return;   // closed meanwhile
            foreach (Control c in busyDisabled) c.Enabled = true;
            if (!ok) Say(ctl.Failure ?? "The data disc could not be removed.", "Disc images", MessageBoxIcon.Warning);
            RefreshDiscs(); RefreshState();
        }

        // Saves
        private void RefreshSaves()
        {
            // The label is rebuilt each time, so an error from an earlier refresh does not stay.
            lblCard.Text = "Your saves are in " + Saves.CardDir + ". Back them up before trying something new; a deleted slot goes to the Recycle Bin.";
            // The list is cleared and rebuilt on each refresh.
            lstSaves.Items.Clear();
            try
            {
                // An exception while listing keeps the slots added so far and adds its message to
                // the label.
                foreach (SaveSlot s in Saves.List())
                {
                    // Sizes round up to whole KB: 1 byte shows 1 KB, 1024 shows 1 KB, 1025 shows 2
                    // KB; the Tag keeps the slot for DeleteSave.
                    var item = new ListViewItem(new[] { s.Region, s.Slot.ToString(), s.Saved.ToString("g"),
                        string.Format("{0} KB", (s.Size + 1023) / 1024) });
                    item.Tag = s;
                    lstSaves.Items.Add(item);
                }
            }
            catch (Exception e) { lblCard.Text += "\n(" + e.Message + ")"; }
            // The placeholder row has no Tag, so choosing it and deleting asks for a slot instead.
            if (lstSaves.Items.Count == 0)
                lstSaves.Items.Add(new ListViewItem(new[] { "No saves yet", "", "", "" }));
        }

        private void BackupSaves()
        {
            // Without the card folder there is nothing to back up.
            if (!Directory.Exists(Saves.CardDir)) { Say("There are no saves yet.", "Saves"); return; }
            // The suggested name carries today's date as yyyy-MM-dd, and the dialog starts in the
            // user's documents folder.
            using (var d = new SaveFileDialog { Title = "Back up the saves", Filter = "Zip archive (*.zip)|*.zip",
                FileName = "rac1-saves-" + DateTime.Now.ToString("yyyy-MM-dd") + ".zip",
                InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal) })
            {
                if (d.ShowDialog(this) != DialogResult.OK) return;
                try { Saves.Backup(d.FileName); Say("The saves were backed up to\n" + d.FileName, "Saves"); }
                catch (Exception e) { Say("The backup failed: " + e.Message, "Saves", MessageBoxIcon.Error); }
            }
        }

        private void RestoreSaves()
        {
            // Not while the game runs.
            if (gameProc != null && !gameProc.HasExited) { Say("Close the game first.", "Saves"); return; }
            using (var d = new OpenFileDialog { Title = "Restore saves from a backup", Filter = "Zip archive (*.zip)|*.zip" })
            {
                if (d.ShowDialog(this) != DialogResult.OK) return;
                if (!Yes("The saves in the backup replace the ones with the same slot now."
                        + " The saves as they are now are backed up first, into\n" + Saves.BackupDir + "\n\nRestore?",
                        "Saves")) return;
                // RefreshSaves and the confirmation run only when Restore did not throw.
                try { Saves.Restore(d.FileName); RefreshSaves(); Say("The saves were restored.", "Saves"); }
                catch (Exception e) { Say("The restore failed: " + e.Message, "Saves", MessageBoxIcon.Error); }
            }
        }

        private void DeleteSave()
        {
            // The placeholder row has no SaveSlot in its Tag, so "as" gives null and the player is
            // asked to choose.
            SaveSlot s = lstSaves.SelectedItems.Count > 0 ? lstSaves.SelectedItems[0].Tag as SaveSlot : null;
            if (s == null) { Say("Choose a slot in the list first.", "Saves"); return; }
            // Not while the game runs.
            if (gameProc != null && !gameProc.HasExited) { Say("Close the game first.", "Saves"); return; }
            if (!Yes(string.Format("Delete slot {0} ({1}, saved {2:g})? It goes to {3}.",
                    s.Slot, s.Region, s.Saved, Platform.TrashName),
                    "Saves", MessageBoxIcon.Warning)) return;
            try { Saves.Delete(s); } catch (Exception e) { Say("The slot could not be deleted: " + e.Message, "Saves", MessageBoxIcon.Error); }
            RefreshSaves();
        }

        // Settings pieces
        private void ChangeGameDir()
        {
            // The dialog starts in the current game folder when that still exists.
            using (var d = new FolderBrowserDialog { Description = "Choose the game's folder: an empty folder for a new install,"
                + " or a folder that already has the game.",
                SelectedPath = Directory.Exists(Game.Dir) ? Game.Dir : "",
                ShowNewFolderButton = true })
            {
                if (d.ShowDialog(this) != DialogResult.OK) return;
                string subfolder;
                string chosen = Controller.GameFolderFor(d.SelectedPath, out subfolder);
                // subfolder is set when the chosen folder is not empty; a "no" keeps the old
                // folder.
                if (subfolder != null)
                {
                    if (!Yes("This folder is not empty. Install into a new folder inside it?\n" + subfolder, "Game folder")) return;
                    chosen = subfolder;
                }
                // A path that is not plain only warns; the folder is still used.
                if (!GameDir.Plain(chosen))
                    Say("This folder's path has spaces or special letters in it. It should work, but if"
                        + " the setup has trouble, a plain path (like C:\\Games\\rac1-native) is the first thing to try.", "Game folder");
                // The controller takes the new folder first; the text box and the state refresh
                // then follow it.
                ctl.UseGameDir(chosen);
                txtDir.Text = chosen;
                RefreshState();
            }
        }

        private void CreateShortcuts(bool userAsked)
        {
            try
            {
                string lnk = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                    "Ratchet & Clank (rac1-native).lnk");
                // When the player asked, the desktop shortcut is always made; otherwise it asks
                // only when that .lnk is not on the desktop yet, and passes false when it is.
                bool desktop = userAsked || (!File.Exists(lnk) && Yes("Put a shortcut to the game on the desktop?", "Shortcut"));
                Platform.InstallLauncher(Game, Application.ExecutablePath, desktop);
                if (userAsked) Say("The shortcuts are on the desktop and in the Start menu.", "Shortcuts");
            }
            catch (Exception e)
            {
                // Shown when the player asked; during an install it only goes to the log, so the
                // job is not interrupted.
                if (userAsked) Say("The shortcuts could not be made: " + e.Message, "Shortcuts", MessageBoxIcon.Error);
                else ctl.Log("The shortcuts could not be made: " + e.Message);
            }
        }
    }
}
