namespace ShareScope;

/// <summary>
/// ShareScope visual language: warm off-white page, navy headers, teal accents,
/// flat controls, and semantic High/Review/OK status colours that hold
/// their meaning at a glance.
/// </summary>
internal static class Theme
{
    public static readonly Color Navy = Color.FromArgb(11, 37, 69);
    public static readonly Color NavyHeader = Color.FromArgb(15, 42, 74);
    public static readonly Color Teal = Color.FromArgb(13, 148, 136);
    public static readonly Color TealDark = Color.FromArgb(15, 118, 110);

    public static readonly Color Page = Color.FromArgb(244, 247, 251);
    public static readonly Color Card = Color.White;
    public static readonly Color Line = Color.FromArgb(218, 226, 236);

    public static readonly Color Ink = Color.FromArgb(15, 23, 42);
    public static readonly Color Muted = Color.FromArgb(71, 85, 105);

    public static readonly Color High = Color.FromArgb(153, 27, 27);
    public static readonly Color HighBg = Color.FromArgb(254, 226, 226);
    public static readonly Color Review = Color.FromArgb(146, 64, 14);
    public static readonly Color ReviewBg = Color.FromArgb(254, 243, 199);
    public static readonly Color Ok = Color.FromArgb(6, 95, 70);
    public static readonly Color OkBg = Color.FromArgb(209, 250, 229);

    /// <summary>
    /// These fonts are shared by every control that uses them, so callers must never dispose them.
    /// </summary>
    public static readonly Font Ui = FontAt(9f, FontStyle.Regular);
    public static readonly Font UiBold = FontAt(9f, FontStyle.Bold);
    public static readonly Font Title = FontAt(18f, FontStyle.Bold);
    public static readonly Font Tagline = FontAt(9.5f, FontStyle.Regular);

    // One place decides the UI font family so a missing "Segoe UI" (some minimal
    // Windows installs) falls back gracefully to the generic sans-serif family.
    public static Font FontAt(float size, FontStyle style)
    {
        try { return new Font("Segoe UI", size, style, GraphicsUnit.Point); }
        catch (ArgumentException) { return new Font(FontFamily.GenericSansSerif, size, style, GraphicsUnit.Point); }
    }

    public static Button Primary(string text)
    {
        Button button = Base(text);
        button.BackColor = Teal;
        button.ForeColor = Color.White;
        button.FlatAppearance.BorderSize = 0;
        // Hover swaps to the darker teal, and leaving restores the base teal. Code that changes
        // BackColor later will be overwritten on the next mouse move.
        button.MouseEnter += (_, _) => button.BackColor = TealDark;
        button.MouseLeave += (_, _) => button.BackColor = Teal;
        return button;
    }

    public static Button Secondary(string text)
    {
        Button button = Base(text);
        button.BackColor = Card;
        button.ForeColor = Navy;
        button.FlatAppearance.BorderColor = Line;
        button.FlatAppearance.BorderSize = 1;
        return button;
    }

    private static Button Base(string text)
    {
        // UseVisualStyleBackColor is off so the BackColor set by Primary and Secondary is painted
        // instead of the system button style.
        var button = new Button
        {
            Text = text,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Padding = new Padding(10, 6, 10, 6),
            Margin = new Padding(4, 3, 4, 3),
            FlatStyle = FlatStyle.Flat,
            UseVisualStyleBackColor = false,
            Cursor = Cursors.Hand,
            Font = Ui
        };
        return button;
    }

    /// <summary>Common grid chrome: navy header band, alternating rows, no focus rectangle.</summary>
    public static void StyleGrid(DataGridView grid)
    {
        grid.BackgroundColor = Card;
        grid.BorderStyle = BorderStyle.None;
        grid.RowHeadersVisible = false;
        grid.AllowUserToAddRows = false;
        grid.AllowUserToDeleteRows = false;
        grid.AllowUserToResizeRows = false;
        grid.ReadOnly = true;
        grid.MultiSelect = false;
        grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        grid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
        // Without this, the system header style is drawn and the navy header colours below are
        // ignored.
        grid.EnableHeadersVisualStyles = false;

        grid.ColumnHeadersDefaultCellStyle.BackColor = NavyHeader;
        grid.ColumnHeadersDefaultCellStyle.ForeColor = Color.White;
        grid.ColumnHeadersDefaultCellStyle.Font = UiBold;
        grid.ColumnHeadersDefaultCellStyle.Padding = new Padding(4, 6, 4, 6);

        grid.DefaultCellStyle.Font = Ui;
        grid.DefaultCellStyle.ForeColor = Ink;
        // The pale teal selection keeps the Ink text readable, where the default dark highlight
        // would not.
        grid.DefaultCellStyle.SelectionBackColor = Color.FromArgb(204, 251, 241);
        grid.DefaultCellStyle.SelectionForeColor = Ink;
        grid.DefaultCellStyle.Padding = new Padding(2, 2, 2, 2);

        grid.AlternatingRowsDefaultCellStyle.BackColor = Color.FromArgb(248, 250, 252);
        grid.GridColor = Line;
        grid.RowTemplate.Height = 28;
        // Columns must be added explicitly. Binding a data source will not create any.
        grid.AutoGenerateColumns = false;
        EnableDoubleBuffer(grid);
    }

    /// <summary>
    /// Turns on double buffering for heavy owner-drawn controls. The flag is a
    /// protected Control property, so this sets it via reflection rather
    /// than relying on a public API the framework does not expose.
    /// </summary>
    public static void EnableDoubleBuffer(Control control)
    {
        // If the property lookup finds nothing, the null-conditional skips the call and the
        // control simply stays unbuffered.
        typeof(Control).GetProperty("DoubleBuffered", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
            ?.SetValue(control, true);
    }
}
