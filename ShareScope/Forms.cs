/*
 * Builds the app's small modal windows: a text prompt that returns the typed text or null, an
 * About window, an optional Active Directory import that fills a Computers list, and a window that
 * lists share access for a user or group. All of them use Theme fonts and colors and scale by DPI
 * from a 96 dpi baseline. The import and access windows do their directory work through interfaces
 * passed to their constructors, so the caller chooses the implementation. Layout in each window
 * relies on WinForms docking order, so the order of Controls.Add calls decides where each part
 * appears.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using ShareScope.Core;

namespace ShareScope;

/// <summary>A simple text input used in place of VB's InputBox.</summary>
internal static class PromptDialog
{
    /// <summary>Returns the typed text, or null if the user cancels.</summary>
    public static string? Ask(IWin32Window owner, string title, string label, bool multiline = false)
    {
        using Form form = new()
        {
            Text = title,
            StartPosition = FormStartPosition.CenterParent,
            MinimizeBox = false,
            MaximizeBox = false,
            ShowInTaskbar = false,
            AutoScaleMode = AutoScaleMode.Dpi,
            AutoScaleDimensions = new SizeF(96, 96),
            Font = Theme.Ui,
            BackColor = Theme.Page,
            MinimumSize = multiline ? new Size(480, 320) : new Size(420, 180),
            ClientSize = multiline ? new Size(520, 360) : new Size(460, 168)
        };

        // A MaximumSize height of 0 leaves the height unbounded, so AutoSize wraps long prompts at
        // 640 px and grows taller instead of wider.
        Label lbl = new() { Text = label, Dock = DockStyle.Top, AutoSize = true,
                            Padding = new Padding(12, 12, 12, 6), MaximumSize = new Size(640, 0) };
        TextBox box = new()
        {
            Dock = DockStyle.Fill,
            Multiline = multiline,
            ScrollBars = multiline ? ScrollBars.Vertical : ScrollBars.None,
            Font = Theme.Ui,
            Margin = new Padding(12)
        };

        FlowLayoutPanel buttons = new()
        {
            Dock = DockStyle.Bottom,
            FlowDirection = FlowDirection.RightToLeft,
            AutoSize = true,
            Padding = new Padding(12)
        };
        // With RightToLeft flow the first button added sits at the right edge, so OK ends up right
        // of Cancel.
        Button ok = Theme.Primary("OK");
        Button cancel = Theme.Secondary("Cancel");
        ok.DialogResult = DialogResult.OK;
        cancel.DialogResult = DialogResult.Cancel;
        buttons.Controls.Add(ok);
        buttons.Controls.Add(cancel);
        // Enter presses OK and Esc presses Cancel, so the dialog can be used from the keyboard
        // alone.
        form.AcceptButton = ok;
        form.CancelButton = cancel;

        // WinForms docks controls in reverse order of addition, so the label added last takes the
        // top first, the buttons take the bottom, and the Fill text box added first gets whatever
        // space remains.
        form.Controls.Add(box);
        form.Controls.Add(buttons);
        form.Controls.Add(lbl);

        // Closing with the title-bar X also yields Cancel and returns null. OK on an empty box
        // returns an empty string, so callers can tell "cancelled" apart from "left blank".
        return form.ShowDialog(owner) == DialogResult.OK ? box.Text : null;
    }
}

/// <summary>A real About window.</summary>
internal sealed class AboutForm : Form
{
    public AboutForm()
    {
        AutoScaleMode = AutoScaleMode.Dpi;
        AutoScaleDimensions = new SizeF(96, 96);
        Font = Theme.Ui;
        Text = "About ShareScope";
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = false;
        MaximizeBox = false;
        ShowInTaskbar = false;
        BackColor = Theme.Page;
        MinimumSize = new Size(480, 360);
        ClientSize = new Size(520, 420);

        Panel header = new()
        {
            Dock = DockStyle.Top,
            Height = 72,
            BackColor = Theme.Navy,
            Padding = new Padding(16, 12, 16, 12)
        };
        Label title = new()
        {
            Text = AppInfo.Name + "  v" + AppInfo.Version,
            ForeColor = Color.White,
            Font = Theme.Title,
            AutoSize = true,
            Dock = DockStyle.Top,
            BackColor = Theme.Navy
        };
        Label tagline = new()
        {
            Text = AppInfo.Tagline,
            ForeColor = Color.FromArgb(203, 213, 225),
            AutoSize = true,
            Dock = DockStyle.Top,
            BackColor = Theme.Navy
        };
        // Both labels dock to the top, and the one added last is docked first, so the title
        // appears above the tagline.
        header.Controls.Add(tagline);
        header.Controls.Add(title);

        Label body = new()
        {
            Dock = DockStyle.Fill,
            AutoSize = false,
            Padding = new Padding(16),
            Text = string.Join(Environment.NewLine + Environment.NewLine,
            [
                "ShareScope audits SMB file shares and the permissions on them, then "
                + "flags access that is broader than it should be.",

                "ShareScope is read-only. It never changes share permissions, NTFS "
                + "permissions, ownership, or files. Opening a share in Explorer only "
                + "launches the shell. Copy and export write a file you chose. Nothing "
                + "else is modified.",

                "It belongs with the Scope family of Windows IT tools: FolderScope, "
                + "NetScope, ADScope, EventScope, SysScope, PingScope, and CertScope.",

                "Scheduled audits can use the command line:",
                "ShareScope.exe --scan servers.txt --csv out.csv --html out.html",
                "The process returns exit code 1 when any High-risk share is found."
            ])
        };

        Button ok = Theme.Primary("Close");
        ok.DialogResult = DialogResult.OK;
        FlowLayoutPanel buttons = new()
        {
            Dock = DockStyle.Bottom,
            FlowDirection = FlowDirection.RightToLeft,
            AutoSize = true,
            Padding = new Padding(12)
        };
        buttons.Controls.Add(ok);
        AcceptButton = ok;
        // Esc and Enter both map to Close, so the window has no other result than OK.
        CancelButton = ok;

        // Same reverse docking rule: header and buttons claim their edges before the Fill body
        // takes the middle.
        Controls.Add(body);
        Controls.Add(buttons);
        Controls.Add(header);
    }
}

/// <summary>
/// Optional Active Directory import. ShareScope never requires it, and it
/// reports plainly when this PC is not domain-joined.
/// </summary>
internal sealed class DirectoryImportForm : Form
{
    private readonly IComputerDirectory _directory;
    /// <summary>
    /// Checked by default, so a query run without touching the options uses the Servers OU scope.
    /// Both radios live in the same panel, which makes them mutually exclusive.
    /// </summary>
    private readonly RadioButton _serversOu = new()
    {
        Text = "Computers in the Servers OU",
        AutoSize = true,
        Checked = true
    };
    private readonly RadioButton _allServers = new()
    {
        Text = "All Windows Server computers",
        AutoSize = true
    };
    private readonly Label _message = new()
    {
        AutoSize = true,
        MaximumSize = new Size(460, 0),
        Padding = new Padding(0, 8, 0, 0)
    };

    /// <summary>
    /// Starts empty and is replaced by each query, including failed ones. Callers should read it
    /// only after the dialog returns OK.
    /// </summary>
    public IReadOnlyList<string> Computers { get; private set; } = Array.Empty<string>();

    public DirectoryImportForm(IComputerDirectory directory)
    {
        _directory = directory;
        AutoScaleMode = AutoScaleMode.Dpi;
        AutoScaleDimensions = new SizeF(96, 96);
        Font = Theme.Ui;
        Text = "Active Directory";
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = false;
        MaximizeBox = false;
        ShowInTaskbar = false;
        BackColor = Theme.Page;
        MinimumSize = new Size(460, 240);
        ClientSize = new Size(480, 260);
        Padding = new Padding(16);

        Label note = new()
        {
            Text = "Optional. If this PC is not domain-joined, ShareScope leaves "
                 + "the target list alone.",
            AutoSize = true,
            MaximumSize = new Size(440, 0),
            Dock = DockStyle.Top
        };
        FlowLayoutPanel options = new()
        {
            Dock = DockStyle.Top,
            FlowDirection = FlowDirection.TopDown,
            AutoSize = true,
            Padding = new Padding(0, 12, 0, 0)
        };
        options.Controls.Add(_serversOu);
        options.Controls.Add(_allServers);

        _message.Dock = DockStyle.Top;
        _message.Text = "Choose a scope, then query.";

        FlowLayoutPanel buttons = new()
        {
            Dock = DockStyle.Bottom,
            FlowDirection = FlowDirection.RightToLeft,
            AutoSize = true
        };
        Button add = Theme.Primary("Add computers");
        // Stays disabled until a query succeeds with at least one computer, so OK can never hand
        // back an empty or failed list.
        add.Enabled = false;
        Button query = Theme.Secondary("Query");
        Button cancel = Theme.Secondary("Cancel");
        cancel.DialogResult = DialogResult.Cancel;

        query.Click += (_, _) =>
        {
            // True selects the Servers OU scope and false selects all server computers. The call
            // runs synchronously in the click handler, so the window does not respond until it
            // returns.
            ComputerQueryResult result = _directory.Query(_serversOu.Checked);
            _message.Text = result.Message;
            Computers = result.Computers;
            add.Enabled = result.Succeeded && result.Computers.Count > 0;
        };
        // Setting DialogResult on a modal form closes it and returns OK to the caller of
        // ShowDialog.
        add.Click += (_, _) => DialogResult = DialogResult.OK;

        buttons.Controls.Add(add);
        buttons.Controls.Add(query);
        buttons.Controls.Add(cancel);
        // No AcceptButton is set, so Enter does not add computers before a query has run.
        CancelButton = cancel;

        Controls.Add(buttons);
        Controls.Add(_message);
        Controls.Add(options);
        Controls.Add(note);
    }
}

/// <summary>Answers "who can get in" for a user or group, including group membership.</summary>
internal sealed class WhoHasAccessForm : Form
{
    /// <summary>
    /// Queries run against this list as it was passed in, so results reflect the last scan the
    /// caller supplied.
    /// </summary>
    private readonly IReadOnlyList<ShareAudit> _shares;
    private readonly IGroupMembershipResolver _resolver;
    private readonly TextBox _identity = new() { Width = 280, Font = Theme.Ui };
    private readonly Label _note = new()
    {
        AutoSize = true,
        MaximumSize = new Size(860, 0),
        ForeColor = Theme.Muted,
        Padding = new Padding(0, 6, 0, 6)
    };
    private readonly DataGridView _grid = new();

    public WhoHasAccessForm(IReadOnlyList<ShareAudit> shares, IGroupMembershipResolver resolver)
    {
        _shares = shares;
        _resolver = resolver;

        AutoScaleMode = AutoScaleMode.Dpi;
        AutoScaleDimensions = new SizeF(96, 96);
        Font = Theme.Ui;
        Text = "Who has access";
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = false;
        ShowInTaskbar = false;
        BackColor = Theme.Page;
        MinimumSize = new Size(760, 460);
        ClientSize = new Size(920, 560);

        FlowLayoutPanel bar = new()
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            WrapContents = true,
            Padding = new Padding(12, 12, 12, 4)
        };
        Label lbl = new() { Text = "User or group", AutoSize = true, Margin = new Padding(0, 8, 6, 0) };
        Button go = Theme.Primary("Show access");
        go.Click += (_, _) => RunQuery();
        bar.Controls.Add(lbl);
        bar.Controls.Add(_identity);
        bar.Controls.Add(go);

        _note.Dock = DockStyle.Top;
        _note.Padding = new Padding(12, 0, 12, 8);
        _note.Text = "Enter an account such as CONTOSO\\jsmith. Group expansion uses "
                   + "Active Directory when this computer can reach it.";

        // Styling is applied before columns are added so the grid's look is in place when the
        // columns are created.
        Theme.StyleGrid(_grid);
        _grid.Dock = DockStyle.Fill;
        // FillWeight splits width in proportion when columns fill the grid. The weights total 106,
        // so Path's 22 takes about a fifth of the width and never shrinks below 140 px.
        Add("Server", 14, 90);
        Add("Share", 12, 80);
        Add("Path", 22, 140);
        Add("Level", 10, 70);
        Add("Rights", 12, 80);
        Add("Type", 8, 60);
        Add("Via", 14, 90);
        Add("Applies to", 14, 100);

        FlowLayoutPanel buttons = new()
        {
            Dock = DockStyle.Bottom,
            FlowDirection = FlowDirection.RightToLeft,
            AutoSize = true,
            Padding = new Padding(12)
        };
        Button close = Theme.Secondary("Close");
        close.DialogResult = DialogResult.OK;
        buttons.Controls.Add(close);

        CancelButton = close;
        // Enter in the identity box runs the query, while Esc closes the window.
        AcceptButton = go;
        Controls.Add(_grid);
        Controls.Add(buttons);
        Controls.Add(_note);
        Controls.Add(bar);
    }

    /// <summary>
    /// Sorting is turned off so rows keep the order returned by AccessQuery.Find.
    /// </summary>
    private void Add(string name, float weight, int min) => _grid.Columns.Add(
        new DataGridViewTextBoxColumn
        {
            Name = name,
            HeaderText = name,
            FillWeight = weight,
            MinimumWidth = min,
            SortMode = DataGridViewColumnSortMode.NotSortable
        });

    /// <summary>
    /// Expands the typed identity into its group memberships, finds matching access entries across
    /// the shares, and refills the grid with a status line.
    /// </summary>
    private void RunQuery()
    {
        string who = _identity.Text.Trim();
        // On empty input only the note changes, so any earlier results stay in the grid.
        if (who.Length == 0)
        {
            _note.Text = "Type a user or group name first.";
            return;
        }

        // Membership is resolved first so that Find can also match entries granted through a
        // group. The note from the expansion is shown whether or not any hits are found.
        GroupExpansion membership = _resolver.Expand(who);
        IReadOnlyList<AccessHit> hits = AccessQuery.Find(_shares, who, membership);

        // Cleared before filling so results from earlier queries do not pile up.
        _grid.Rows.Clear();
        foreach (AccessHit hit in hits)
        {
            // Values must stay in the same order as the columns added in the constructor, from
            // Server through Applies to. Effect is turned into display text by AuditText.
            _grid.Rows.Add(hit.Server, hit.Share, hit.Path, hit.Layer.ToString(),
                hit.Rights, AuditText.Effect(hit.Effect), hit.Via, hit.AppliesTo);
        }
        // For example, 3 hits give "3 matching entries. " followed by the membership note. With no
        // hits the note comes first, followed by the no-match sentence.
        _note.Text = hits.Count == 0
            ? membership.Note + " No matching access entries were found."
            : $"{hits.Count} matching entries. {membership.Note}";
    }
}
