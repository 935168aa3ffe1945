using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Windows.Forms;

namespace EventLens
{
    partial class MainForm : Form
    {
        // Sidebar widths: names shown, or icons only. 58 is the header toggle's 44 px plus 7 on each
        // side.
        const int NavWide = 200, NavNarrow = 58;
        // The width of the Learn page's cards.
        const int LearnWidth = 860;

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, string lParam);

        // ---- scan and window ----
        readonly bool isAdmin;
        readonly string startupFile;
        readonly ScanState scan;
        List<EvRow> events = new List<EvRow>();
        string scanDescription = "";
        bool isStatic, silentScan;
        DateTime t0;
        BackgroundWorker bw;
        Timer autoTimer = new Timer(), searchTimer = new Timer(), noteTimer = new Timer(), logTimer = new Timer(), svcTimer = new Timer();
        Panel header, content;
        List<Panel> pages = new List<Panel>();
        int currentPage;
        List<NavItem> navButtons = new List<NavItem>();
        bool navCollapsed, navUserCollapsed;
        ToolTip navTip = new ToolTip();
        Button btnMore, btnOptions, btnRescan, btnCancel;
        ComboBox cmbAuto;
        Label lblNew, lblScanInfo;
        StatusStrip statusBar;
        ToolStripStatusLabel statusLbl;
        ToolStripProgressBar prog;

        // ---- dashboard ----
        FlowLayoutPanel dashFlow;
        List<Control> fullWidth = new List<Control>();
        TimelineChart dashChart;

        // ---- events page and its detail panel ----
        DataTable dt;
        DataView view;
        BufferedGrid grid, gridFields, gridRel;
        TextBox txtSearch, txtNote;
        RadioButton lvAll, chkCrit, chkErr, chkWarn, chkInfo;
        Label lblCount, lblFilterInfo, lblDTitle, lblDMeta, lblRelInfo;
        Panel filterBar, detHeader;
        Panel[] detPanels;
        int[] setIdx;
        string setLabel = "";
        bool keepFilters, suppressDetail, loadingNote;
        Dictionary<string, TypeStat> typeStats = new Dictionary<string, TypeStat>();
        StatusPill pillLevel, pillTag;
        Button btnFix, btnWeb, btnCopy, btnAI;
        TabStrip detTabs;
        RichTextBox rtOver, rtRaw;
        CheckBox chkMark;
        EvRow detailEv;

        // ---- timeline ----
        TimelineChart chart;
        BufferedGrid gridBucket;
        Label lblBucketHead, lblInsight;
        Button btnBucketOpen;
        ComboBox cmbBucket;
        List<EvRow> bucketEvents = new List<EvRow>();

        // ---- logons ----
        DataTable dtLog;
        DataView viewLog;
        BufferedGrid gridLog;
        Card logGridCard, logEmptyCard;
        Label logEmptyTitle, logEmptyBody, lblLogShown, lblLogTop;
        Button btnLogReset;
        TextBox txtLogSearch;
        CheckBox chkOkOnly, chkFailedOnly, chkHideSys, chkRemoteOnly;
        StatTile tileOk, tileFail, tileAcc, tileRemote;
        bool logBulk;

        // ---- services ----
        DataTable dtSvc;
        DataView viewSvc;
        BufferedGrid gridSvc;
        Card svcGridCard, svcEmptyCard, svcDetailCard, svcAuditCard;
        Label svcEmptyTitle, svcEmptyBody, lblSvcAuditTitle, lblSvcAuditBody, lblSvcSub, lblSvcStatus, lblSvcTop;
        Button svcEmptyHow, btnSvcLoad, btnSvcFile;
        FlowLayoutPanel svcRoleSearch, svcTilesPanel;
        Panel svcFilterBar, svcAuditGap, svcTabGap;
        RichTextBox rtSvc;
        TextBox txtSvcSearch;
        CheckBox chkSvcProblems;
        StatTile[] svcTiles = new StatTile[4];
        TabStrip svcTabs;
        List<int> svcVisible = new List<int>();
        int svcTab;
        string svcTileTag;
        SvcResult svcData;
        BackgroundWorker svcBw;
        bool svcStale, svcFilling;
        DateTime svcT0;

        // ---- compare ----
        DataTable dtCmp;
        BufferedGrid gridCmp;
        DateTimePicker cmpPivot;
        CheckBox cmpInfo;
        Label lblCmpSummary;
        bool cmpBusy, cmpUserSet;

        // file: an .evtx or .elsnap to open instead of the live scan (OnShown), or null.
        public MainForm(string file)
        {
            startupFile = file;
            // Mono and restricted accounts may not answer; they count as not administrator.
            try { isAdmin = new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator); } catch { }
            scan = new ScanState(isAdmin);
            Settings.LoadScan(scan);

            Text = "EventLens";
            Font = Theme.F; BackColor = Theme.Bg; ForeColor = Theme.Text;
            MinimumSize = new Size(960, 640);
            StartPosition = FormStartPosition.CenterScreen;
            // The restore size saved by OnClosingMain; maximized is a state on top of it.
            Size = new Size(Math.Max(960, Settings.GetInt("win.w", 1360)), Math.Max(640, Settings.GetInt("win.h", 860)));
            if (Settings.GetBool("win.max", false)) WindowState = FormWindowState.Maximized;
            KeyPreview = true; KeyDown += OnHotKey;
            AllowDrop = true; DragEnter += OnDragEnter; DragDrop += OnDrop;
            Resize += OnResize;
            FormClosing += OnClosingMain;
            Shown += OnShown;
            autoTimer.Tick += OnAutoLive;
            navUserCollapsed = Settings.GetBool("nav.collapsed", false);

            SuspendLayout();
            // Docking runs from the last control added to the first: the status bar and header
            // take the full width, the sidebar the left of what is left, and content the rest.
            content = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Bg };
            Controls.Add(content);
            Panel nav = new Panel { Dock = DockStyle.Left, Width = NavWide, BackColor = Theme.Chrome };
            nav.Controls.Add(new Panel { Dock = DockStyle.Right, Width = 1, BackColor = Theme.Border });
            for (int i = 0; i < NavNames.Length; i++)
            {
                int k = i;
                NavItem b = new NavItem { Glyph = NavIcons[i], Fallback = NavGlyphs[i], Text = NavNames[i] };
                b.Location = new Point(7, 14 + i * 48); b.Size = new Size(NavWide - 14, 42);
                b.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
                b.Click += (s, e) => ShowPage(k);
                navButtons.Add(b); nav.Controls.Add(b);
            }
            Controls.Add(nav);
            BuildHeader();
            BuildStatus();

            // One page per sidebar entry, in NavNames order.
            Action<Panel>[] builders = { BuildDashboard, BuildEvents, BuildTimeline, BuildLogons, BuildServices, BuildCompare, BuildLearn };
            foreach (Action<Panel> build in builders)
            {
                Panel p = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Bg, Visible = false };
                pages.Add(p); content.Controls.Add(p);
                build(p);
                KeepColumns(p);
                // Mono places a grid's scroll bars only while they can be seen, so the grids of a
                // page that was laid out hidden lay out again when it shows.
                p.VisibleChanged += (s, e) => { if (p.Visible) LayoutGrids(p); };
            }
            Theme.Skin(this);
            ResumeLayout(true);
            ShowPage(0);
            UpdateNavState(false);
            SetStatus("Ready.");
        }

        // Mono rebuilds a bound grid's columns when the grid is shown again; a column that comes
        // back under the same name keeps the look its page gave it.
        static void KeepColumns(Control c)
        {
            foreach (Control k in c.Controls)
            {
                DataGridView g = k as DataGridView;
                if (g == null) { KeepColumns(k); continue; }
                Dictionary<string, DataGridViewColumn> gone = new Dictionary<string, DataGridViewColumn>();
                g.ColumnRemoved += (s, e) => gone[e.Column.Name] = e.Column;
                g.ColumnAdded += (s, e) =>
                {
                    DataGridViewColumn o;
                    if (!gone.TryGetValue(e.Column.Name, out o)) return;
                    e.Column.Visible = o.Visible; e.Column.HeaderText = o.HeaderText; e.Column.DefaultCellStyle = o.DefaultCellStyle;
                    e.Column.AutoSizeMode = o.AutoSizeMode; e.Column.MinimumWidth = o.MinimumWidth; e.Column.Width = o.Width;
                };
            }
        }

        static void LayoutGrids(Control c)
        {
            foreach (Control k in c.Controls)
                if (k is DataGridView) k.PerformLayout(); else LayoutGrids(k);
        }

        // Names beside the icons at NavWide, or icons only at NavNarrow. A small window narrows
        // the sidebar by itself; a click on the header toggle (user) shows exactly the user's choice.
        void UpdateNavState(bool user)
        {
            if (navButtons.Count == 0) return;
            bool narrow = navUserCollapsed || (!user && ClientSize.Width < 1100);
            Control bar = navButtons[0].Parent;
            int from = bar.Width, to = narrow ? NavNarrow : NavWide;
            if (narrow == navCollapsed && from == to) return;
            navCollapsed = narrow;
            // NavItem draws its name only when wider than its icon; icons alone get it as a tooltip.
            for (int i = 0; i < navButtons.Count; i++) navTip.SetToolTip(navButtons[i], narrow ? NavNames[i] : null);
            if (user && Visible) Animator.Run(this, bar, 160, t => bar.Width = from + (int)Math.Round((to - from) * t));
            else bar.Width = to;
        }
    }
}
