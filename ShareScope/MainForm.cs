/*
 * Main window of a read-only share auditor. It lets the user build a list of target servers, runs
 * an asynchronous scan through the injected audit session, and shows the results in a share grid
 * with a details area below it. Bind copies each scan's audits into `_audits` and into grid rows,
 * storing each audit in its row's Tag. Selecting a row fills the banner, the meta line, both ACL
 * grids and the risk notes from that audit. Export and "Who has access" work from `_audits` and
 * need a scan first. In demo mode the constructor scans synchronously, and the Shown handler then
 * picks a starting row.
 */
using System.ComponentModel;
using ShareScope.Core;

namespace ShareScope
{
    internal sealed class MainForm : Form
    {
        /// <summary>
        /// True when the form was opened for demo data. It turns subfolder scanning on by default,
        /// and the constructor scans the demo catalog before the form is shown.
        /// </summary>
        private readonly bool _demo;
        private readonly IAuditSession _session;
        private readonly IGroupMembershipResolver _groups;
        private readonly IComputerDirectory _directory;
        /// <summary>
        /// Bold copy of the UI font for Risk cells. The form owns it, and OnFormClosed disposes it.
        /// </summary>
        private readonly Font _riskFont;
        /// <summary>
        /// These three buttons start out null-forgiven. BuildToolbar assigns `_scan` and `_cancel`,
        /// and BuildDetails assigns the rest, all from the constructor before any code reads them.
        /// </summary>
        private Button _scan = null!;
        private Button _cancel = null!;
        private Button _open = null!;
        private Button _copyUnc = null!;
        private Button _copyDetails = null!;
        /// <summary>
        /// Non-null only while ScanAsync is running. The Cancel button and OnFormClosed use `?.` so
        /// that clicking or closing with no scan running does nothing.
        /// </summary>
        private CancellationTokenSource? _scanCancellation;
        /// <summary>
        /// Re-entrancy guard, so a second Scan click cannot start an overlapping scan while one is
        /// awaited.
        /// </summary>
        private bool _scanning;
        /// <summary>
        /// Audits of the last bound scan, in the order their rows were first added to `_grid`.
        /// </summary>
        private readonly List<ShareAudit> _audits = new();
        private readonly ListBox _targets = new();
        private readonly DataGridView _grid = new();
        private readonly DataGridView _shareAcl = new();
        private readonly DataGridView _ntfsAcl = new();
        private readonly DataGridView _risks = new();
        private readonly Label _status = new();
        private readonly Label _banner = new();
        private readonly Label _meta = new();
        private readonly Label _empty = new();
        private readonly ProgressBar _progress = new();
        private readonly CheckBox _hideAdmin = new();
        private readonly CheckBox _deep = new();
        private readonly NumericUpDown _depth = new();

        public MainForm(bool demo, IAuditSession session, IGroupMembershipResolver groups, IComputerDirectory directory)
        {
            _demo = demo;
            _session = session;
            _groups = groups;
            _directory = directory;
            // Created once here, so the grid formatting handler does not allocate a new Font for
            // every cell it paints.
            _riskFont = new Font(Theme.Ui, FontStyle.Bold);

            AutoScaleMode = AutoScaleMode.Dpi;
            AutoScaleDimensions = new SizeF(96, 96);
            Font = Theme.Ui;
            Text = "ShareScope";
            StartPosition = FormStartPosition.CenterScreen;
            Size = new Size(1280, 800);
            MinimumSize = new Size(1100, 720);
            BackColor = Theme.Page;
            Theme.EnableDoubleBuffer(this);

            // The builders must run before the state setup below, because that setup touches
            // `_cancel` and the detail buttons they create.
            var header = BuildHeader();
            var toolbar = BuildToolbar();
            var status = BuildStatus();
            var details = BuildDetails();
            var body = BuildBody();

            toolbar.Dock = DockStyle.Top;
            status.Dock = DockStyle.Bottom;
            details.Dock = DockStyle.Bottom;
            body.Dock = DockStyle.Fill;

            // WinForms docks controls in reverse z-order, so the last added is docked first. The
            // header therefore takes the top edge, the toolbar sits under it, status takes the
            // bottom edge with details above it, and body, added first, fills what remains.
            Controls.Add(body);
            Controls.Add(details);
            Controls.Add(status);
            Controls.Add(toolbar);
            Controls.Add(header);

            _hideAdmin.Checked = true;
            // Demo mode starts with subfolder scanning on, and the depth box follows the checkbox
            // state from the start.
            _deep.Checked = demo;
            // Set after BuildToolbar has set the Minimum and Maximum, so the value 2 is checked
            // against the real range.
            _depth.Value = 2;
            _depth.Enabled = _deep.Checked;
            _cancel.Enabled = false;
            SetDetailButtons(false);

            if (demo)
            {
                foreach (var name in DemoCatalog.ServerNames) _targets.Items.Add(name);
                // The call blocks until the demo scan completes, so the grid already holds rows
                // when the form first appears and the Shown handler has something to select.
                var outcome = _session.ScanAsync(CurrentRequest(), null, CancellationToken.None)
                    .GetAwaiter().GetResult();
                Bind(outcome);
                _status.Text = "Demo data for a fictional Contoso network. No servers were contacted. Read-only.";
            }
            else
            {
                // In live mode the list starts with only the local machine name and the grid shows
                // its empty-state label.
                _targets.Items.Add(Environment.MachineName);
                ShowEmpty();
                _status.Text = "Add servers and scan. The local computer is included. Read-only — permissions are never changed.";
            }

            // Row selection is deferred to Shown so that it runs on a laid-out, visible grid.
            Shown += (_, _) => SelectPreferredShare();
        }

        private Panel BuildHeader()
        {
            var header = new Panel
            {
                BackColor = Theme.Navy,
                Dock = DockStyle.Top,
                Height = 78,
                MinimumSize = new Size(0, 68)
            };
            var badge = new MarkBadge { Location = new Point(16, 18), Size = new Size(40, 40) };
            var title = new Label
            {
                Text = AppInfo.Name,
                Font = Theme.Title,
                ForeColor = Color.White,
                AutoSize = true,
                BackColor = Theme.Navy,
                Location = new Point(68, 12)
            };
            var tagline = new Label
            {
                Text = AppInfo.Tagline,
                Font = Theme.Tagline,
                ForeColor = Color.FromArgb(203, 213, 225),
                AutoSize = true,
                BackColor = Theme.Navy,
                Location = new Point(70, 44)
            };
            var version = new Label
            {
                Text = "v" + AppInfo.Version,
                Font = Theme.UiBold,
                ForeColor = Color.FromArgb(153, 246, 228),
                AutoSize = true,
                BackColor = Theme.Navy,
                Anchor = AnchorStyles.Top | AnchorStyles.Right
            };
            header.Controls.Add(badge);
            header.Controls.Add(title);
            header.Controls.Add(tagline);
            header.Controls.Add(version);
            header.Resize += (_, _) =>
            {
                // Keeps the version label 16 px from the right edge but never closer than 12 px to
                // the title. With a client width of 1264 and a label 60 px wide, Left becomes 1188
                // unless the title ends past 1176.
                version.Left = Math.Max(title.Right + 12, header.ClientSize.Width - version.Width - 16);
                version.Top = 26;
            };
            return header;
        }

        private Control BuildToolbar()
        {
            var panel = new FlowLayoutPanel
            {
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                WrapContents = true,
                Dock = DockStyle.Top,
                Padding = new Padding(8, 6, 8, 6),
                MinimumSize = new Size(0, 84),
                BackColor = Theme.Page
            };
            _scan = Theme.Primary("Scan shares");
            // The async lambda returns to the UI thread after each await. ScanAsync catches its
            // own errors, so nothing escapes into the event handler.
            _scan.Click += async (_, _) => await ScanAsync();
            _cancel = Theme.Secondary("Cancel");
            // Only signals the token. ScanAsync's finally block resets the buttons once the
            // session returns.
            _cancel.Click += (_, _) => _scanCancellation?.Cancel();
            var access = Theme.Secondary("Who has access");
            access.Click += (_, _) => ShowAccess();
            var csv = Theme.Secondary("Export CSV");
            csv.Click += (_, _) => Export(false);
            var html = Theme.Secondary("Export HTML");
            html.Click += (_, _) => Export(true);
            var about = Theme.Secondary("About");
            about.Click += (_, _) =>
            {
                using var dialog = new AboutForm();
                dialog.ShowDialog(this);
            };

            _hideAdmin.Text = "Hide admin and hidden shares";
            _hideAdmin.AutoSize = true;
            _hideAdmin.Margin = new Padding(12, 8, 4, 4);
            _hideAdmin.Font = Theme.Ui;
            _deep.Text = "Scan subfolders";
            _deep.AutoSize = true;
            _deep.Margin = new Padding(8, 8, 4, 4);
            // The depth box is usable only while subfolder scanning is checked. CurrentRequest
            // sends depth 0 otherwise.
            _deep.CheckedChanged += (_, _) => _depth.Enabled = _deep.Checked;
            var depthLabel = new Label
            {
                Text = "Depth",
                AutoSize = true,
                Margin = new Padding(8, 10, 2, 4),
                Font = Theme.Ui
            };
            _depth.Minimum = 1;
            // The upper bound comes from the command-line parser, so the GUI and CLI accept the
            // same maximum depth.
            _depth.Maximum = CliParser.MaxDepth;
            _depth.Width = 56;
            _depth.Margin = new Padding(2, 6, 4, 4);
            _depth.Font = Theme.Ui;

            panel.Controls.Add(_scan);
            panel.Controls.Add(_cancel);
            panel.Controls.Add(_hideAdmin);
            panel.Controls.Add(_deep);
            panel.Controls.Add(depthLabel);
            panel.Controls.Add(_depth);
            panel.Controls.Add(access);
            panel.Controls.Add(csv);
            panel.Controls.Add(html);
            panel.Controls.Add(about);
            return panel;
        }

        private Control BuildBody()
        {
            var body = new Panel { Padding = new Padding(8, 0, 8, 0), BackColor = Theme.Page };

            var left = new Panel
            {
                Dock = DockStyle.Left,
                Width = 230,
                MinimumSize = new Size(200, 0),
                Padding = new Padding(0, 0, 8, 0),
                BackColor = Theme.Page
            };
            var targetsLabel = new Label
            {
                Text = "Targets",
                Dock = DockStyle.Top,
                AutoSize = true,
                Font = Theme.UiBold,
                ForeColor = Theme.Navy,
                Padding = new Padding(0, 0, 0, 4)
            };
            var buttons = new FlowLayoutPanel
            {
                Dock = DockStyle.Bottom,
                AutoSize = true,
                WrapContents = true,
                Padding = new Padding(0, 6, 0, 0)
            };
            AddTargetButton(buttons, "Add", (_, _) => AddServer());
            AddTargetButton(buttons, "Remove", (_, _) => RemoveServer());
            AddTargetButton(buttons, "Paste list", (_, _) => PasteServers());
            AddTargetButton(buttons, "Import", (_, _) => ImportServers());
            AddTargetButton(buttons, "From Active Directory", (_, _) => ImportDirectory());
            AddTargetButton(buttons, "Save list", (_, _) => SaveTargets());
            AddTargetButton(buttons, "Load list", (_, _) => LoadTargets());
            // `_targets` is added first so that it fills the space left after the button strip
            // docks to the bottom and the label docks to the top.
            _targets.Dock = DockStyle.Fill;
            _targets.IntegralHeight = false;
            _targets.Font = Theme.Ui;
            _targets.BorderStyle = BorderStyle.FixedSingle;
            left.Controls.Add(_targets);
            left.Controls.Add(buttons);
            left.Controls.Add(targetsLabel);

            Theme.StyleGrid(_grid);
            _grid.Dock = DockStyle.Fill;
            AddColumn(_grid, "Server", 16f, 100);
            AddColumn(_grid, "Share", 12f, 90);
            AddColumn(_grid, "Path", 20f, 140);
            AddColumn(_grid, "Type", 9f, 70);
            AddColumn(_grid, "Description", 16f, 110);
            AddColumn(_grid, "Connections", 10f, 90);
            AddColumn(_grid, "Risk", 8f, 70);
            AddColumn(_grid, "Notes", 22f, 160);
            // Every selection change, including the one triggered when rows are cleared, refreshes
            // the detail area from the current row.
            _grid.SelectionChanged += (_, _) => ShowSelected();
            _grid.CellFormatting += OnGridFormatting;
            // Risk and Connections get custom ordering. Other columns fall back to the grid's
            // default text comparison.
            _grid.SortCompare += OnSortCompare;

            _empty.Text = "No shares yet. Add a server, or paste a list, then scan.";
            _empty.Dock = DockStyle.Fill;
            _empty.TextAlign = ContentAlignment.MiddleCenter;
            _empty.ForeColor = Theme.Muted;
            _empty.Font = Theme.Ui;
            _empty.Visible = false;
            _empty.BackColor = Theme.Card;
            // `_empty` and `_grid` both fill this panel. Bind and ShowEmpty toggle their Visible
            // flags so that exactly one of them shows.
            var center = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Card, Padding = new Padding(1) };
            center.Controls.Add(_empty);
            center.Controls.Add(_grid);

            body.Controls.Add(center);
            body.Controls.Add(left);
            return body;
        }

        private Control BuildDetails()
        {
            var panel = new Panel
            {
                Height = 268,
                MinimumSize = new Size(0, 200),
                Padding = new Padding(8, 4, 8, 8),
                BackColor = Theme.Page
            };

            _banner.Dock = DockStyle.Top;
            _banner.AutoSize = true;
            _banner.MaximumSize = new Size(1400, 0);
            _banner.Padding = new Padding(10, 8, 10, 8);
            _banner.Margin = new Padding(0, 0, 0, 4);
            _banner.Font = Theme.UiBold;
            _banner.Text = "Select a share to see permissions and risk notes.";
            _banner.BackColor = Theme.Card;
            _banner.ForeColor = Theme.Ink;

            var strip = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                WrapContents = true,
                Padding = new Padding(0, 4, 0, 4)
            };
            _meta.AutoSize = true;
            _meta.MaximumSize = new Size(760, 0);
            _meta.Margin = new Padding(0, 8, 12, 4);
            _meta.ForeColor = Theme.Muted;
            _meta.Text = "Owner and path appear here.";
            _open = Theme.Secondary("Open in Explorer");
            _open.Click += (_, _) => OpenExplorer();
            _copyUnc = Theme.Secondary("Copy UNC path");
            _copyUnc.Click += (_, _) => CopyText(SelectedAudit()?.Share.UncPath, "UNC path copied.");
            _copyDetails = Theme.Secondary("Copy details");
            _copyDetails.Click += (_, _) =>
            {
                var audit = SelectedAudit();
                if (audit is not null) CopyText(AuditText.FormatDetails(audit), "Share details copied.");
            };
            strip.Controls.Add(_meta);
            strip.Controls.Add(_open);
            strip.Controls.Add(_copyUnc);
            strip.Controls.Add(_copyDetails);

            var grids = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 3,
                RowCount = 1,
                BackColor = Theme.Page
            };
            grids.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 34f));
            grids.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 34f));
            grids.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 32f));
            grids.Controls.Add(AcePanel("Share permissions", _shareAcl), 0, 0);
            grids.Controls.Add(AcePanel("NTFS permissions", _ntfsAcl), 1, 0);
            grids.Controls.Add(RiskPanel(), 2, 0);

            // Caps label widths so that AutoSize labels wrap instead of growing past the panel.
            // With a client width of 1000, the banner gets 984 px and meta gets 524 px, which
            // keeps 460 px of the strip's row for the buttons that follow it. Both caps stop at
            // 200 px.
            panel.Resize += (_, _) =>
            {
                int width = Math.Max(200, panel.ClientSize.Width - 16);
                _banner.MaximumSize = new Size(width, 0);
                _meta.MaximumSize = new Size(Math.Max(200, width - 460), 0);
            };
            // Added in reverse of the visual order: the banner, added last, docks at the very top,
            // the button strip sits under it, and the ACL and risk grids fill the rest.
            panel.Controls.Add(grids);
            panel.Controls.Add(strip);
            panel.Controls.Add(_banner);
            return panel;
        }

        private Control AcePanel(string title, DataGridView grid)
        {
            var panel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(0, 0, 6, 0), BackColor = Theme.Page };
            var label = SectionLabel(title);
            Theme.StyleGrid(grid);
            grid.Dock = DockStyle.Fill;
            AddColumn(grid, "Identity", 28f, 90);
            AddColumn(grid, "Rights", 18f, 70);
            AddColumn(grid, "Type", 14f, 60);
            AddColumn(grid, "Inherited", 18f, 80);
            AddColumn(grid, "Applies to", 22f, 90);
            panel.Controls.Add(grid);
            panel.Controls.Add(label);
            return panel;
        }

        private Control RiskPanel()
        {
            var panel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(0), BackColor = Theme.Page };
            var label = SectionLabel("Risk notes");
            Theme.StyleGrid(_risks);
            _risks.Dock = DockStyle.Fill;
            // Rows grow to fit wrapped note text, so long explanations stay readable in the narrow
            // third column.
            _risks.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllCells;
            _risks.DefaultCellStyle.WrapMode = DataGridViewTriState.True;
            AddColumn(_risks, "Severity", 22f, 70);
            AddColumn(_risks, "Note", 78f, 120);
            _risks.CellFormatting += (_, e) =>
            {
                // Only data cells of the Severity column are colored. Header cells (row -1) and
                // non-string values are skipped.
                if (e.RowIndex >= 0 && e.CellStyle is not null && _risks.Columns[e.ColumnIndex].Name == "Severity"
                    && e.Value is string severity)
                    PaintRisk(e.CellStyle, severity);
            };
            panel.Controls.Add(_risks);
            panel.Controls.Add(label);
            return panel;
        }

        private static Label SectionLabel(string text)
        {
            return new Label
            {
                Text = text,
                Dock = DockStyle.Top,
                AutoSize = true,
                Font = Theme.UiBold,
                ForeColor = Theme.TealDark,
                Padding = new Padding(0, 0, 0, 4)
            };
        }

        private Control BuildStatus()
        {
            var panel = new Panel
            {
                AutoSize = true,
                Padding = new Padding(10, 6, 10, 6),
                BackColor = Color.White
            };
            var table = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                ColumnCount = 3,
                BackColor = Color.White
            };
            // The status text takes all leftover width, the progress bar gets a fixed 180 px, and
            // the badge sizes to its text.
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 180f));
            table.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            _status.AutoSize = true;
            _status.Dock = DockStyle.Fill;
            _status.TextAlign = ContentAlignment.MiddleLeft;
            _status.ForeColor = Theme.Ink;
            _progress.Dock = DockStyle.Fill;
            _progress.Height = 18;
            _progress.Margin = new Padding(8, 4, 8, 4);
            _progress.Minimum = 0;
            // A range of 0 to 1 until the first progress report supplies the real server total.
            _progress.Maximum = 1;
            var badge = new Label
            {
                Text = "Read-only",
                AutoSize = true,
                Font = Theme.UiBold,
                ForeColor = Theme.TealDark,
                TextAlign = ContentAlignment.MiddleRight,
                Margin = new Padding(8, 6, 0, 0)
            };
            table.Controls.Add(_status, 0, 0);
            table.Controls.Add(_progress, 1, 0);
            table.Controls.Add(badge, 2, 0);
            panel.Controls.Add(table);
            return panel;
        }

        private static void AddTargetButton(FlowLayoutPanel panel, string text, EventHandler click)
        {
            var button = Theme.Secondary(text);
            button.Margin = new Padding(0, 2, 4, 2);
            button.Click += click;
            panel.Controls.Add(button);
        }

        private static void AddColumn(DataGridView grid, string name, float weight, int minWidth)
        {
            // Columns use fill weights relative to the other columns in the same grid, with a
            // pixel floor. Automatic sort mode lets header clicks sort, routed through
            // OnSortCompare for the main grid.
            grid.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = name,
                HeaderText = name,
                FillWeight = weight,
                MinimumWidth = minWidth,
                SortMode = DataGridViewColumnSortMode.Automatic
            });
        }

        private ScanRequest CurrentRequest()
        {
            // Each list item is converted to a string. A null ToString becomes an empty entry
            // instead of throwing.
            var targets = _targets.Items.Cast<object>().Select(item => item.ToString() ?? "").ToList();
            // Depth 0 means shares only. Otherwise the spinner value (1 up to the parser's
            // maximum) sets how deep subfolders are checked.
            int depth = _deep.Checked ? (int)_depth.Value : 0;
            // The fourth ScanRequest argument is fixed at 4 here, whatever the UI state.
            return new ScanRequest(targets, _hideAdmin.Checked, depth, 4);
        }

        private async Task ScanAsync()
        {
            if (_scanning) return;
            var request = CurrentRequest();
            // Refuses to scan an empty target list and leaves all UI state untouched.
            if (request.Servers.Count == 0)
            {
                MessageBox.Show(this, "Add at least one server name or IP address.", "ShareScope",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            _scanning = true;
            _scan.Enabled = false;
            _cancel.Enabled = true;
            // Marquee shows activity until a progress report gives a server total.
            _progress.Style = ProgressBarStyle.Marquee;
            _status.Text = "Scanning…";
            _scanCancellation = new CancellationTokenSource();
            // Progress<T> is created on the UI thread, so its callback runs there and may touch
            // controls directly.
            var progress = new Progress<ScanProgress>(update =>
            {
                _status.Text = update.Message;
                if (update.TotalServers > 0)
                {
                    _progress.Style = ProgressBarStyle.Continuous;
                    _progress.Maximum = update.TotalServers;
                    // Clamped so that a completed count above the total cannot push Value past
                    // Maximum. For example, 3 of 5 servers gives Maximum 5 and Value 3.
                    _progress.Value = Math.Min(update.CompletedServers, update.TotalServers);
                }
            });
            try
            {
                var outcome = await _session.ScanAsync(request, progress, _scanCancellation.Token);
                // Partial results are bound even when the scan was canceled, and the summary then
                // ends with "Scan canceled."
                Bind(outcome);
                int high = outcome.Count(ShareRisk.High);
                int review = outcome.Count(ShareRisk.Review);
                int ok = outcome.Count(ShareRisk.Ok);
                string cancelNote = outcome.Canceled ? " Scan canceled." : "";
                _status.Text = $"Shares {outcome.Shares.Count}. High {high}. Review {review}. OK {ok}.{cancelNote}";
                // Per-server read problems are listed for finished scans only, capped at 8 lines
                // so the message box stays readable. A canceled scan shows no warning.
                if (outcome.Issues.Count > 0 && !outcome.Canceled)
                {
                    var text = string.Join(Environment.NewLine,
                        outcome.Issues.Take(8).Select(issue => issue.Server + ": " + issue.Message));
                    MessageBox.Show(this, text, "Some servers could not be read", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
            catch (Exception error)
            {
                // A thrown exception leaves the previously bound results in place and only updates
                // the status and shows the message.
                _status.Text = "Scan failed.";
                MessageBox.Show(this, error.Message, "ShareScope", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            finally
            {
                // Runs on success, cancel and failure alike, so the Scan button is always
                // re-enabled and the token source is released. Nulling it lets later Cancel clicks
                // and form closing skip it.
                _scanning = false;
                _scan.Enabled = true;
                _cancel.Enabled = false;
                _progress.Style = ProgressBarStyle.Continuous;
                _scanCancellation.Dispose();
                _scanCancellation = null;
            }
        }

        private void Bind(ScanOutcome outcome)
        {
            // Replaces the previous results entirely. `_audits` and the grid rows are rebuilt
            // together, so row i matches `_audits[i]` until the user sorts.
            _audits.Clear();
            _audits.AddRange(outcome.Shares);
            _grid.Rows.Clear();
            foreach (var audit in _audits)
            {
                int row = _grid.Rows.Add(new object[]
                {
                    audit.Share.Server,
                    audit.Share.Name,
                    audit.Share.Path,
                    ShareClassifier.Display(audit.Share.Kind),
                    audit.Share.Description,
                    audit.Share.CurrentConnections?.ToString() ?? "",
                    audit.OverallRisk.ToString(),
                    audit.TopTitle
                });
                // The row keeps its audit in Tag, so SelectedAudit stays correct after the user
                // re-sorts the grid.
                _grid.Rows[row].Tag = audit;
            }
            _empty.Visible = _grid.Rows.Count == 0;
            _grid.Visible = _grid.Rows.Count > 0;
            // With no shares, the detail area is reset, because no row can drive it.
            if (_grid.Rows.Count == 0) ClearDetails();
        }

        private void ShowEmpty()
        {
            _empty.Visible = true;
            _grid.Visible = false;
            ClearDetails();
        }

        /// <summary>
        /// Picks the starting row: first a share named Finance (any case) rated High, else the
        /// first High share, else row 0. It indexes grid rows by `_audits` position, which relies
        /// on the rows still being in bind order, as they are when Shown fires.
        /// </summary>
        private void SelectPreferredShare()
        {
            if (_grid.Rows.Count == 0) return;
            int index = -1;
            for (int i = 0; i < _audits.Count; i++)
            {
                if (_audits[i].Share.Name.Equals("Finance", StringComparison.OrdinalIgnoreCase) && _audits[i].OverallRisk == ShareRisk.High)
                { index = i; break; }
            }
            if (index < 0)
                for (int i = 0; i < _audits.Count; i++)
                    if (_audits[i].OverallRisk == ShareRisk.High) { index = i; break; }
            if (index < 0) index = 0;
            _grid.ClearSelection();
            _grid.Rows[index].Selected = true;
            _grid.CurrentCell = _grid.Rows[index].Cells[0];
            ShowSelected();
        }

        private ShareAudit? SelectedAudit()
        {
            // Reads the audit from the current row's Tag. With no current row, or a row without an
            // audit, the result is null.
            return _grid.CurrentRow?.Tag as ShareAudit;
        }

        private void ShowSelected()
        {
            var audit = SelectedAudit();
            // With no audit selected, buttons are disabled and all detail panes are reset instead
            // of showing stale data.
            if (audit is null) { ClearDetails(); return; }
            SetDetailButtons(true);
            var top = audit.TopFinding;
            // Uses the top finding's title and explanation when there is one. A share with no top
            // finding is reported as OK.
            _banner.Text = top is not null
                ? $"{audit.OverallRisk} — {top.Title}. {top.Explanation}"
                : "OK — no risk flags on this share.";
            // Banner colors follow the overall risk: Review and High get their own pairs, and any
            // other value uses the OK pair.
            var (background, foreground) = audit.OverallRisk switch
            {
                ShareRisk.Review => (Theme.ReviewBg, Theme.Review),
                ShareRisk.High => (Theme.HighBg, Theme.High),
                _ => (Theme.OkBg, Theme.Ok)
            };
            _banner.BackColor = background;
            _banner.ForeColor = foreground;
            string connections = audit.Share.CurrentConnections?.ToString() ?? "n/a";
            // Blank paths show "n/a" through Display, and a missing owner is spelled out, so the
            // meta line never has empty gaps.
            _meta.Text = $"{audit.Share.UncPath}    Path {Display(audit.Share.Path)}    Owner {audit.Owner ?? "not available"}    Connections {connections}";

            FillAcl(_shareAcl, audit.ShareAcl);
            FillAcl(_ntfsAcl, audit.NtfsAcl);
            _risks.Rows.Clear();
            // An explicit OK row keeps the risk grid from looking empty for clean shares.
            if (audit.Findings.Count == 0) _risks.Rows.Add("OK", "No risk flags.");
            else foreach (var finding in audit.Findings) _risks.Rows.Add(finding.Severity.ToString(), finding.Title + " — " + finding.Explanation);
            // Subfolder results are appended as Info rows. PaintRisk has no Info case, so these
            // rows take the default OK colors.
            foreach (var folder in audit.Subfolders)
            {
                string note = folder.InheritanceProtected ? "inheritance broken" : "checked";
                _risks.Rows.Add("Info", $"Subfolder {folder.RelativePath}: {note}.");
            }
        }

        private void ClearDetails()
        {
            SetDetailButtons(false);
            _banner.Text = "Select a share to see permissions and risk notes.";
            _banner.BackColor = Theme.Card;
            _banner.ForeColor = Theme.Ink;
            _meta.Text = "Owner and path appear here.";
            _shareAcl.Rows.Clear();
            _ntfsAcl.Rows.Clear();
            _risks.Rows.Clear();
        }

        /// <summary>
        /// Fills an ACL grid in one of three shapes: a single "Not read" row with the failure
        /// reason, a single "No access list" row when the DACL is reported absent, or one row per
        /// entry.
        /// </summary>
        private static void FillAcl(DataGridView grid, AclSnapshot acl)
        {
            grid.Rows.Clear();
            if (!acl.ReadSucceeded)
            {
                grid.Rows.Add("Not read", acl.FailureReason ?? "Unknown error", "", "", "");
                return;
            }
            // Only an explicit false means no DACL. Such a list is shown as unrestricted, not as
            // empty.
            if (acl.DaclPresent == false)
            {
                grid.Rows.Add("No access list", "Unrestricted", "", "", "");
                return;
            }
            foreach (var entry in acl.Entries)
            {
                grid.Rows.Add(
                    entry.Identity,
                    entry.Rights.Text,
                    AuditText.Effect(entry.Effect),
                    AuditText.Inherited(entry.Inherited),
                    entry.AppliesTo);
            }
            // A DACL that is present but has no entries gets a placeholder row, so it reads
            // differently from a failed read.
            if (grid.Rows.Count == 0) grid.Rows.Add("No entries", "", "", "", "");
        }

        private void SetDetailButtons(bool enabled)
        {
            _open.Enabled = enabled;
            _copyUnc.Enabled = enabled;
            _copyDetails.Enabled = enabled;
        }

        private void OnGridFormatting(object? sender, DataGridViewCellFormattingEventArgs e)
        {
            // Skips header cells, cells without a style, and every column except Risk.
            if (e.RowIndex < 0 || e.CellStyle is null) return;
            if (_grid.Columns[e.ColumnIndex].Name != "Risk") return;
            if (e.Value is not string risk) return;
            PaintRisk(e.CellStyle, risk);
            // Only the main grid's Risk cells are bolded. The risk-notes grid shares PaintRisk but
            // keeps its normal font.
            e.CellStyle.Font = _riskFont;
        }

        /// <summary>
        /// Values other than "High" and "Review" fall to the default branch, so "OK", "Info" and
        /// anything else get the OK colors. Selection colors match the normal ones, so a selected
        /// row keeps its risk coloring.
        /// </summary>
        private static void PaintRisk(DataGridViewCellStyle style, string risk)
        {
            switch (risk)
            {
                case "High":
                    style.ForeColor = Theme.High; style.BackColor = Theme.HighBg;
                    style.SelectionForeColor = Theme.High; style.SelectionBackColor = Theme.HighBg;
                    break;
                case "Review":
                    style.ForeColor = Theme.Review; style.BackColor = Theme.ReviewBg;
                    style.SelectionForeColor = Theme.Review; style.SelectionBackColor = Theme.ReviewBg;
                    break;
                default:
                    style.ForeColor = Theme.Ok; style.BackColor = Theme.OkBg;
                    style.SelectionForeColor = Theme.Ok; style.SelectionBackColor = Theme.OkBg;
                    break;
            }
        }

        private void OnSortCompare(object? sender, DataGridViewSortCompareEventArgs e)
        {
            // Sorting ascending on Risk puts High first, then Review, then OK, then anything else.
            // The order comes from ranks, not alphabetical text.
            if (e.Column.Name == "Risk")
            {
                e.SortResult = RiskRank(e.CellValue1).CompareTo(RiskRank(e.CellValue2));
                e.Handled = true;
            }
            else if (e.Column.Name == "Connections")
            {
                // Connection counts compare as numbers, so "12" sorts after "3", unlike a text
                // comparison.
                e.SortResult = ConnectionRank(e.CellValue1).CompareTo(ConnectionRank(e.CellValue2));
                e.Handled = true;
            }
        }

        private static int RiskRank(object? value)
        {
            // The rank follows the exact text in the cell. Any string without a case here,
            // including null, ranks 3 and sorts after all known levels.
            return (value?.ToString()) switch
            {
                "High" => 0,
                "Review" => 1,
                "OK" => 2,
                _ => 3
            };
        }

        private static int ConnectionRank(object? value)
        {
            // Blank or non-numeric values rank -1, below a real count of 0.
            return int.TryParse(value?.ToString(), out int count) ? count : -1;
        }

        private void AddServer()
        {
            var text = PromptDialog.Ask(this, "Add server", "Server name or IP address");
            // Cancel or blank input adds nothing. Otherwise the text goes through the same parser
            // as pasted lists, so one entry may yield several names.
            if (string.IsNullOrWhiteSpace(text)) return;
            AddNames(TargetListParser.Parse(text));
        }

        private void RemoveServer()
        {
            // Does nothing when no target is selected.
            if (_targets.SelectedIndex < 0) return;
            _targets.Items.RemoveAt(_targets.SelectedIndex);
        }

        private void PasteServers()
        {
            // The final true is passed to PromptDialog.Ask along with the title and prompt.
            var text = PromptDialog.Ask(this, "Paste servers", "One server per line, or a CSV export.", true);
            if (string.IsNullOrWhiteSpace(text)) return;
            AddNames(TargetListParser.Parse(text));
        }

        private void ImportServers()
        {
            using var dialog = new OpenFileDialog
            {
                Filter = "Server lists (*.txt;*.csv)|*.txt;*.csv|All files (*.*)|*.*",
                Title = "Import servers"
            };
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
            // Read or parse errors are shown in a warning box, and the target list is left as it
            // was.
            try { AddNames(TargetListParser.Parse(File.ReadAllText(dialog.FileName))); }
            catch (Exception error) { MessageBox.Show(this, error.Message, "ShareScope", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        }

        private void ImportDirectory()
        {
            using var dialog = new DirectoryImportForm(_directory);
            // Only a confirmed dialog adds its computers, and they go through the same
            // de-duplication as manual entries.
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
            AddNames(dialog.Computers);
        }

        private void SaveTargets()
        {
            using var dialog = new SaveFileDialog
            {
                Filter = "Text files (*.txt)|*.txt|CSV files (*.csv)|*.csv",
                Title = "Save target list",
                FileName = "servers.txt"
            };
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
            var names = _targets.Items.Cast<object>().Select(item => item.ToString() ?? "");
            try
            {
                // TargetListParser.Format turns the current names into the saved text, whichever
                // filter the user picked.
                File.WriteAllText(dialog.FileName, TargetListParser.Format(names));
                _status.Text = "Target list saved.";
            }
            catch (Exception error) { MessageBox.Show(this, error.Message, "ShareScope", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        }

        private void LoadTargets()
        {
            using var dialog = new OpenFileDialog
            {
                Filter = "Server lists (*.txt;*.csv)|*.txt;*.csv|All files (*.*)|*.*",
                Title = "Load target list"
            };
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
            try
            {
                // Parsing comes before Clear, so an unreadable file leaves the existing list
                // intact.
                var names = TargetListParser.Parse(File.ReadAllText(dialog.FileName));
                _targets.Items.Clear();
                AddNames(names);
                // Reports the parsed count, which can differ from the final list size when
                // AddNames skips repeated names.
                _status.Text = $"Loaded {names.Count} servers.";
            }
            catch (Exception error) { MessageBox.Show(this, error.Message, "ShareScope", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        }

        private void AddNames(IReadOnlyList<string> names)
        {
            // The lookup is seeded with the current targets and ignores case. Each name is added
            // to it as it is accepted, which also drops repeats within the same batch. For
            // example, with FS01 listed, the input "fs01, FS02" adds only FS02.
            var existing = new HashSet<string>(_targets.Items.Cast<object>().Select(item => item.ToString() ?? ""), StringComparer.OrdinalIgnoreCase);
            int added = 0;
            foreach (var name in names)
            {
                if (!existing.Add(name)) continue;
                _targets.Items.Add(name);
                added++;
            }
            // The "nothing found" message appears only when the parser returned no names. A batch
            // made entirely of duplicates still reports the target count.
            if (added == 0 && names.Count == 0)
            {
                _status.Text = "No server names found in that list.";
                return;
            }
            _status.Text = $"Targets: {_targets.Items.Count}.";
        }

        private void ShowAccess()
        {
            // Access lookups need scanned ACLs, so the dialog opens only after at least one scan
            // has bound results.
            if (_audits.Count == 0)
            {
                MessageBox.Show(this, "Scan shares before asking who has access.", "ShareScope",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            using var form = new WhoHasAccessForm(_audits, _groups);
            form.ShowDialog(this);
        }

        private void Export(bool html)
        {
            if (_audits.Count == 0)
            {
                MessageBox.Show(this, "Scan shares before exporting.", "ShareScope", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // Exports rebuild an outcome from the bound audits with an empty issue list and no
            // cancel flag, so server read problems from the scan are not written out.
            var outcome = new ScanOutcome(_audits, Array.Empty<ScanIssue>(), false);
            using var dialog = new SaveFileDialog
            {
                Filter = html ? "HTML report (*.html)|*.html" : "CSV files (*.csv)|*.csv",
                FileName = html ? "ShareScope-report.html" : "ShareScope-report.csv",
                Title = html ? "Export HTML report" : "Export CSV"
            };
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
            try
            {
                // Both exporters take the chosen path and the same rebuilt outcome. Write failures
                // are reported instead of crashing the form.
                if (html) HtmlExporter.Write(dialog.FileName, outcome);
                else CsvExporter.Write(dialog.FileName, outcome);
                _status.Text = "Exported " + dialog.FileName;
            }
            catch (Exception error)
            {
                MessageBox.Show(this, error.Message, "ShareScope", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        private void OpenExplorer()
        {
            var audit = SelectedAudit();
            if (audit is null) return;
            try
            {
                // The UNC path is wrapped in quotes so that share names with spaces reach Explorer
                // as one argument.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = "explorer.exe",
                    Arguments = "\"" + audit.Share.UncPath + "\"",
                    UseShellExecute = true
                });
            }
            catch (Exception error)
            {
                MessageBox.Show(this, "Explorer could not open " + audit.Share.UncPath + ". " + error.Message,
                    "ShareScope", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        private void CopyText(string? value, string confirmation)
        {
            // Null or blank text is ignored silently, for example when no row is selected for Copy
            // UNC path.
            if (string.IsNullOrWhiteSpace(value)) return;
            try
            {
                // Clipboard access can throw, for example when another process holds the
                // clipboard, so failures are shown instead of crashing the form.
                Clipboard.SetText(value);
                _status.Text = confirmation;
            }
            catch (Exception error)
            {
                MessageBox.Show(this, error.Message, "ShareScope", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Shows "n/a" for null, empty or whitespace-only values.
        /// </summary>
        private static string Display(string value) => string.IsNullOrWhiteSpace(value) ? "n/a" : value;

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // Signals any scan still running before the form goes away, then releases the bold
            // risk font this form created.
            _scanCancellation?.Cancel();
            _riskFont.Dispose();
            base.OnFormClosed(e);
        }
    }
}
