/*
 * Runs a six-page Windows Forms setup wizard that gathers language, edition, account, component
 * options and licence consent, then runs the installation on a background task and reports the
 * result as a process exit code. ShowPage rebuilds each page's controls inside _content, Collect
 * copies the visible controls back into the choice fields before any page change, and CheckPage
 * validates those fields before OnNext moves forward. The licences page (3) is skipped in both
 * directions when no third-party download was chosen. On the progress page, BuildChoices freezes
 * the fields into a SetupChoices record for Program.Execute, whose log lines and final result are
 * marshalled back to the UI thread with BeginInvoke. RunCompletionSmoke builds the finishing pages
 * without installing anything and writes pass/fail flags as JSON.
 */
using System.Diagnostics;
using System.Drawing.Drawing2D;
using CydaTro.Core;
using CydaTro.Core.Tools;
#pragma warning disable CA1416 // Windows-only GUI, built for net10.0-windows

namespace CydaTro.Setup;

/// <summary>First-run wizard. Steps: language/edition → account → options → licences → summary → progress.</summary>
internal sealed class SetupWizard : Form
{
    private static readonly Color Charcoal = Color.FromArgb(22, 25, 32);
    private static readonly Color Orange = Color.FromArgb(180, 54, 27);
    private static readonly Color Surface = Color.FromArgb(250, 247, 245);
    private static readonly Color Border = Color.FromArgb(221, 214, 210);
    private const float BodyFontSize = 10f;
    private const float InputFontSize = 11f;
    /// <summary>
    /// Minimum heights in pixels for checkbox and radio choices and for text inputs, shared by
    /// Option, PageAccount and the option pages.
    /// </summary>
    private const int ChoiceTouchHeight = 52;
    private const int InputTouchHeight = 44;

    /// <summary>
    /// Panel that paints its image scaled to cover the whole client area, cropping the overflow
    /// instead of leaving bars at the sides.
    /// </summary>
    private sealed class PhotoBanner : Panel
    {
        /// <summary>
        /// The panel owns the photo and disposes it with itself, so callers must not dispose it; a
        /// null photo gives a plain charcoal panel.
        /// </summary>
        internal PhotoBanner(Bitmap? photo)
        {
            BackgroundImage = photo;
            // A full repaint on every resize is needed because the crop depends on the current
            // client size.
            ResizeRedraw = true;
            BackColor = Charcoal;
            if (photo is not null)
            {
                Disposed += (_, _) => photo.Dispose();
            }
        }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            var image = BackgroundImage;
            // With no image, or a zero-sized client, the base painting fills with BackColor; the
            // size check also keeps the cover factor below from being zero.
            if (image is null || ClientSize.Width == 0 || ClientSize.Height == 0)
            {
                base.OnPaintBackground(e);
                return;
            }

            // cover is the larger scale ratio so the image fills both dimensions; width and height
            // are the source rectangle in image pixels. Example: a 1200×800 photo in an 860×153
            // banner gives ratios 0.717 and 0.191, so cover is 0.717 and the source is 1200×213.4
            // pixels.
            float cover = Math.Max(ClientSize.Width / (float)image.Width, ClientSize.Height / (float)image.Height);
            float width = ClientSize.Width / cover;
            float height = ClientSize.Height / cover;
            // The horizontal crop is centred; in the example above x = (1200 − 1200) / 2 = 0.
            float x = (image.Width - width) / 2;
            // Show more of the subject while preserving the packaged aspect ratio.
            float y = (image.Height - height) / 3;
            e.Graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
            // The pixel source rectangle is stretched onto the full ClientRectangle.
            e.Graphics.DrawImage(image, ClientRectangle, x, y, width, height, GraphicsUnit.Pixel);
        }
    }

    /// <summary>
    /// Langs and LangLabels are parallel arrays: a combo box index is used to look up the code, so
    /// their orders must match. Editions must likewise follow the order of the three items added in
    /// PageStart.
    /// </summary>
    private static readonly string[] Langs = { "nl", "en", "de", "fr" };
    private static readonly string[] LangLabels = { "Nederlands", "English", "Deutsch", "Français" };
    private static readonly string[] Editions = { "booth", "share_station", "display" };

    private readonly Label _title = new()
    {
        Dock = DockStyle.Top, Height = 58, ForeColor = Charcoal,
        Font = new Font("Segoe UI", 16f, FontStyle.Bold),
        Padding = new Padding(24, 0, 16, 0),
        TextAlign = ContentAlignment.MiddleLeft,
        AccessibleRole = AccessibleRole.StaticText,
    };
    /// <summary>
    /// Host for the current page; Stack and PageInstall clear and refill it on every page change,
    /// and AutoScroll lets long pages scroll.
    /// </summary>
    private readonly Panel _content = new()
    {
        Dock = DockStyle.Fill,
        Padding = new Padding(24, 16, 24, 8),
        AutoScroll = true,
    };
    private readonly Button _back = new() { Width = 140, Height = 48, FlatStyle = FlatStyle.Flat };
    private readonly Button _next = new()
    {
        Width = 160, Height = 48, BackColor = Orange, ForeColor = Color.White, FlatStyle = FlatStyle.Flat,
    };
    private readonly Button _cancel = new() { Width = 140, Height = 48, FlatStyle = FlatStyle.Flat };
    /// <summary>
    /// Index 0–5 of the page on show; Collect and CheckPage use it to decide which controls and
    /// rules apply.
    /// </summary>
    private int _page;
    /// <summary>
    /// Returned by RunWizard: it stays 2 when the window is closed before an installation finishes,
    /// and Done sets 0 on success or 1 on failure.
    /// </summary>
    private int _exitCode = 2;
    /// <summary>
    /// True while the background installation runs; the FormClosing handler cancels every close
    /// request during that time.
    /// </summary>
    private bool _installing;
    /// <summary>
    /// Both checks run once at construction; components found installed are neither offered nor
    /// counted later.
    /// </summary>
    private readonly bool _digiCamInstalled = SetupDigiCam.IsInstalled();
    private readonly bool _ci2Installed = SetupCi2Keystroke.IsInstalled();
    /// <summary>
    /// Maps each licence shown on page 3 to its accept checkbox; Collect reads it back by licence.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<
        ThirdPartyLicense, CheckBox> _licBoxes = new System.Collections.Generic.Dictionary<ThirdPartyLicense, CheckBox>();

    // Collected choices
    private string _lang = BuildInfo.DefaultLanguage;
    /// <summary>
    /// An edition set in the environment variable wins over the build default and, in the
    /// constructor, over the remembered edition.
    /// </summary>
    private string _edition = Environment.GetEnvironmentVariable("TORRINIA_SETUP_EDITION") ?? BuildInfo.Edition;
    /// <summary>
    /// Index into _accountRadios; AccountUser, CheckPage and BuildChoices all branch on it.
    /// </summary>
    private int _accountMode;   // 0 current, 1 existing, 2 new
    private string _accountName = "";
    private string _accountPassword = "";
    /// <summary>
    /// The two booth-only flags start from the values Program reports as current.
    /// </summary>
    private bool _greenscreen = Program.CurrentGreenscreenBeta();
    private CheckBox? _gsBox;
    private bool _nativePilot = Program.CurrentNativePilot();
    private CheckBox? _npBox;
    private bool _kiosk = true;
    private bool _autologon;
    private bool _vdd;
    private bool _openRgb;
    private bool _digiCam;
    private bool _ci2;
    private bool _vcAccept;
    /// <summary>
    /// Auto-logon password for a current or existing account, typed on the options page.
    /// </summary>
    private string _autologonPassword = "";

    // Controls referenced when collecting
    private readonly VcRuntimeVerdict _vc = SetupCryptoRuntime.Detect();
    /// <summary>
    /// Invoked only when the user ticks the restart box after a successful install; the smoke test
    /// injects a counter here.
    /// </summary>
    private readonly Action _restart;
    /// <summary>
    /// These fields point at the controls of the most recently built page and are replaced on each
    /// rebuild, so Collect reads only the ones belonging to _page.
    /// </summary>
    private ComboBox? _langBox, _editionBox;
    private RadioButton[]? _accountRadios;
    private TextBox? _nameBox, _pwBox, _autoPwBox;
    private CheckBox? _kioskBox, _autoBox, _vddBox, _rgbBox, _dccBox, _ci2Box, _vcBox;
    private TextBox? _log;
    private CheckBox? _restartBox;
    /// <summary>
    /// Licence answers kept across visits, so returning to page 3 restores the boxes.
    /// </summary>
    private bool _dccLicense, _ci2License;

    /// <summary>
    /// Runs the form on this thread's message loop and returns _exitCode once it closes.
    /// </summary>
    public static int RunWizard()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        using var wizard = new SetupWizard();
        Application.Run(wizard);
        return wizard._exitCode;
    }

    /// <summary>Only the booth edition asks for booth-only components.</summary>
    private bool BoothEdition => _edition is not ("display" or "share_station");
    /// <summary>
    /// Offered only on the booth edition and only when not already installed; ChosenLicenses,
    /// CheckPage and BuildChoices use the same gates, so a stale choice from another edition has no
    /// effect.
    /// </summary>
    private bool DigiCamAsked => BoothEdition && !_digiCamInstalled;
    private bool Ci2Asked => BoothEdition && !_ci2Installed;

    /// <summary>
    /// Looks up text for the current _lang at build time, so a language change takes effect only
    /// after the page is rebuilt.
    /// </summary>
    private string T(string key) => Strings.Get(_lang, key);

    /// <summary>Builds every finishing page's normalized layout without touching installed state.</summary>
    internal static int RunCompletionSmoke(string path)
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        // Each entry is one named check; the JSON file lists them all and the return value is 0
        // only when every check passed.
        var results = new Dictionary<string, bool>();
        using (var probe = new SetupWizard())
        {
            // Page 4 builds the summary, putting the terms box, its link and the header controls
            // into the tree where Find locates them by Name.
            probe.ShowPage(4);
            var termsPanel = probe.Controls.Find("ProductTerms", true).SingleOrDefault() as TextBox;
            results["bundled_terms_visible"] = termsPanel is not null
                && termsPanel.ReadOnly
                && termsPanel.Multiline
                && termsPanel.Text == ProductTerms.Text
                && termsPanel.Text.Contains("1. Definities", StringComparison.Ordinal)
                && termsPanel.Text.Contains("23. Toepasselijk recht en geschillen", StringComparison.Ordinal);
            var termsLink = probe.Controls.Find("ProductTermsLink", true).SingleOrDefault() as LinkLabel;
            results["terms_website_link"] = termsLink?.Text == "https://terms.example/voorwaarden/";
            var wordmark = probe.Controls.Find("SetupWordmark", true).SingleOrDefault() as PictureBox;
            results["brand_wordmark"] = wordmark?.Image is not null;
            var artwork = probe.Controls.Find("SetupArtwork", true).SingleOrDefault();
            results["photobooth_artwork"] = artwork is Panel panel && panel.BackgroundImage is not null;
        }
        // Three finishing scenarios: success without opting in, success with the restart box
        // ticked, and a failed run. Each uses a fresh wizard whose restart delegate only counts
        // calls.
        foreach ((string label, bool restart, bool optIn) in new[] { ("default", true, false), ("opt_in", true, true), ("failed", false, false) })
        {
            int restartCount = 0;
            // Setting _page to 5 and supplying a _log directly lets Done and OnNext run without
            // PageInstall, so nothing is installed.
            using var wizard = new SetupWizard(restart: () => restartCount++) { _page = 5, _log = new TextBox() };
            wizard._content.Controls.Add(wizard._log);
            using var bar = new ProgressBar();
            wizard.Done(bar, restart, "fixture");
            // On success the restart box must exist and start unchecked; on failure it must not
            // exist at all.
            results[$"{label}_choice"] = restart ? wizard._restartBox is { Checked: false } : wizard._restartBox is null;
            results[$"{label}_before_finish"] = restartCount == 0; // rendering a choice must not restart
            if (optIn)
            {
                wizard._restartBox!.Checked = true;
            }
            // On page 5 OnNext is the Finish path: it calls the restart delegate only when the box
            // is ticked, then closes.
            wizard.OnNext();
            results[$"{label}_after_finish"] = restartCount == (optIn ? 1 : 0);
        }
        File.WriteAllText(path, System.Text.Json.JsonSerializer.Serialize(results));
        return results.Values.All(static passed => passed) ? 0 : 1;
    }

    /// <summary>
    /// Restart defaults to Program.RestartAfterInstall when no delegate is given.
    /// </summary>
    private SetupWizard(Action? restart = null)
    {
        _restart = restart ?? Program.RestartAfterInstall;
        // Settings from an earlier install override the defaults; language and edition are taken
        // only when they match a known code.
        var remembered = Program.ReadInstalledSettings();
        // Reruns are repairs first: preselect the installed account.
        if (!string.IsNullOrEmpty(remembered.User))
        {
            _accountMode = 1;
            _accountName = remembered.User!;
        }
        // When no kiosk value was remembered, the default of true stays.
        _kiosk = remembered.Kiosk is { } kiosk ? kiosk : _kiosk;
        _autologon = remembered.Autologon;
        if (Array.IndexOf(Langs, remembered.Language) >= 0)
        {
            _lang = remembered.Language!;
        }
        // A set environment variable blocks the remembered edition, keeping the explicit edition.
        if (Environment.GetEnvironmentVariable("TORRINIA_SETUP_EDITION") is null
            && Array.IndexOf(Editions, remembered.Edition) >= 0)
        {
            _edition = remembered.Edition!;
        }
        Text = $"CydaTro {BuildInfo.Version}";
        AutoScaleMode = AutoScaleMode.Dpi;
        ClientSize = new Size(860, 640);
        MinimumSize = new Size(640, 500);
        // Keep the intended size, but work with the monitor it is shown on.
        StartPosition = FormStartPosition.CenterScreen;
        // Base font; Text_ and Option derive their bold variants from it.
        Font = new Font("Segoe UI", BodyFontSize);
        BackColor = Color.White;
        ForeColor = Charcoal;
        _next.FlatAppearance.BorderSize = 0;
        _back.FlatAppearance.BorderColor = Border;
        _cancel.FlatAppearance.BorderColor = Border;
        // Enter triggers Next and Escape triggers Cancel on every page.
        AcceptButton = _next;
        CancelButton = _cancel;
        var footer = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom,
            Height = 68,
            FlowDirection = FlowDirection.RightToLeft,
            Padding = new(16, 7, 16, 7),
            WrapContents = false,
            BackColor = Surface,
        };
        // Right-to-left flow puts _next at the far right, then _back, then _cancel.
        footer.Controls.AddRange(new Control[] { _next, _back, _cancel });
        // Add order matters for docking: the last-added control is laid out first, so the header
        // sits above the title, the footer takes the bottom, and _content, added first, fills what
        // is left.
        Controls.Add(_content);
        Controls.Add(footer);
        Controls.Add(_title);
        Controls.Add(CreateHeader());
        if (LoadEmblem() is { } emblem)
        {
            Icon = emblem;
        }
        // Back stores the current page's input first so it survives the rebuild; going back from
        // page 4 lands on page 2 when no licence applies.
        _back.Click += (_, _) =>
        {
            Collect();
            int back = _page - 1;
            if (back == 3 && !ChosenLicenses().Any())
            {
                back = 2; // Licences are skipped when no third party was chosen.
            }
            ShowPage(back);
        };
        _next.Click += (_, _) => OnNext();
        _cancel.Click += (_, _) => Close();
        // Blocks the title-bar close button, Escape and Cancel alike while installing.
        FormClosing += (_, e) => { if (_installing) { e.Cancel = true; } };
        // Page 0 is built here so the form has content before it is shown and so the smoke test
        // can construct a wizard without showing it.
        ShowPage(0);
    }


    /// <summary>
    /// Once the form is placed, shrinks its minimum and current size to the working area of its
    /// monitor and re-centres it. Example: a form scaled to 1300×1000 on a 1366×728 working area
    /// becomes 1300×728 at x = 33, y = 0 within the area.
    /// </summary>
    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        var workingArea = Screen.FromControl(this).WorkingArea;
        MinimumSize = new Size(Math.Min(MinimumSize.Width, workingArea.Width), Math.Min(MinimumSize.Height, workingArea.Height));
        var target = new Size(Math.Min(Width, workingArea.Width), Math.Min(Height, workingArea.Height));
        if (target != Size)
        {
            Bounds = new Rectangle(
                workingArea.X + ((workingArea.Width - target.Width) / 2),
                workingArea.Y + ((workingArea.Height - target.Height) / 2),
                target.Width,
                target.Height);
        }
    }

    /// <summary>
    /// Builds the header: photo banner filling the area, wordmark docked left, and a three-pixel
    /// accent strip at the bottom; the strip and wordmark are docked before the banner fills the
    /// rest.
    /// </summary>
    private Panel CreateHeader()
    {
        var header = new Panel { Dock = DockStyle.Top, Height = 153, BackColor = Charcoal };
        var photo = LoadBitmap("Photobooth.jpg");
        var art = new PhotoBanner(photo) { Dock = DockStyle.Fill, Name = "SetupArtwork" };
        var wordmark = LoadBitmap("Wordmark.png");
        var emblem = new PictureBox
        {
            Name = "SetupWordmark", Dock = DockStyle.Left, Width = 218, Padding = new(18),
            SizeMode = PictureBoxSizeMode.Zoom, Image = wordmark, BackColor = Charcoal,
            AccessibleName = "CydaTro", TabStop = false,
        };
        // The PictureBox owns the wordmark bitmap, as PhotoBanner owns its photo.
        if (wordmark is not null) { emblem.Disposed += (_, _) => wordmark.Dispose(); }
        header.Controls.Add(art);
        header.Controls.Add(emblem);
        header.Controls.Add(new Panel { Dock = DockStyle.Bottom, Height = 3, BackColor = Color.FromArgb(230, 83, 45) });
        return header;
    }

    /// <summary>
    /// Loads an embedded resource named namespace plus file name, returning null when absent.
    /// Copying into a new Bitmap lets the stream and intermediate image be disposed, since an image
    /// read from a stream needs that stream kept open.
    /// </summary>
    private static Bitmap? LoadBitmap(string name)
    {
        using var stream = typeof(SetupWizard).Assembly.GetManifestResourceStream($"{typeof(SetupWizard).Namespace}.{name}");
        if (stream is null) { return null; }
        using var loaded = Image.FromStream(stream);
        return new Bitmap(loaded);
    }

    /// <summary>
    /// Uses the icon of the running executable; any failure leaves the default form icon.
    /// </summary>
    private static Icon? LoadEmblem()
    {
        try { return Icon.ExtractAssociatedIcon(Environment.ProcessPath ?? Application.ExecutablePath); }
        catch { return null; }
    }

    /// <summary>
    /// Label factory: AutoSize with a maximum width makes text wrap, and bold labels get a larger
    /// top margin so they read as section headings. Stack's relayout later replaces the 640-pixel
    /// width.
    /// </summary>
    private Label Text_(string text, bool muted = false, bool bold = false) => new()
    {
        Text = text, AutoSize = true, MaximumSize = new Size(640, 0),
        Margin = new Padding(0, bold ? 12 : 2, 0, 4),
        ForeColor = muted ? Color.DimGray : Charcoal,
        Font = bold
            ? new Font(Font, FontStyle.Bold)
            : Font,
    };

    /// <summary>
    /// Starts every page: clears _content and adds a top-docked vertical panel, so controls of the
    /// previous page no longer show.
    /// </summary>
    private FlowLayoutPanel Stack()
    {
        var panel = new FlowLayoutPanel
        {
            Dock = DockStyle.Top, AutoSize = true,
            FlowDirection = FlowDirection.TopDown, WrapContents = false,
        };
        _content.Controls.Clear();
        _content.Controls.Add(panel);
        // Labels word-wrap only if they have a maximum width. Constrain each control
        // when it is added and again whenever the panel changes size.
        void Relayout()
        {
            // Width for a row: the content width minus padding, scrollbar width and 8 pixels,
            // never below 160. Example: 860 − 48 − 17 − 8 = 787.
            int width = Math.Max(160, _content.ClientSize.Width - _content.Padding.Horizontal - SystemInformation.VerticalScrollBarWidth - 8);
            foreach (Control control in panel.Controls)
            {
                int availableWidth = Math.Max(120, width - control.Margin.Horizontal);
                // Text controls get a maximum size so AutoSize wraps them; other controls are only
                // narrowed when too wide, never widened.
                if (control is Label or CheckBox or RadioButton)
                {
                    control.MaximumSize = new Size(availableWidth, 0);
                }
                else if (control.Width > availableWidth)
                {
                    control.Width = availableWidth;
                }
            }
        }
        // Relayout runs over every control on each addition and on each resize.
        panel.ControlAdded += (_, _) => Relayout();
        panel.SizeChanged += (_, _) => Relayout();
        return panel;
    }

    /// <summary>
    /// Adds a bold checkbox with an optional grey, indented explanation beneath and returns the box
    /// for Collect to read.
    /// </summary>
    private CheckBox Option(FlowLayoutPanel p, string question, string? explain, bool value)
    {
        var box = new CheckBox
        {
            Text = question, Checked = value, AutoSize = true,
            MinimumSize = new Size(0, ChoiceTouchHeight),
            MaximumSize = new Size(640, 0),
            Padding = new Padding(0, 8, 0, 8),
            Margin = new Padding(0, 8, 0, 0),
            Font = new Font(Font, FontStyle.Bold),   // The question weighs more than the explanation below it
        };
        p.Controls.Add(box);
        if (explain is not null)
        {
            p.Controls.Add(new Label
            {
                Text = explain, AutoSize = true, MaximumSize = new Size(610, 0),
                ForeColor = Color.DimGray, Margin = new Padding(20, 0, 0, 0),
            });
        }
        return box;
    }

    /// <summary>
    /// Negative pages clamp to 0. Next reads Install on page 4, Back is disabled on the first and
    /// progress pages, and Cancel is hidden on the progress page.
    /// </summary>
    private void ShowPage(int page)
    {
        _page = Math.Max(0, page);
        _back.Text = T("wizBack");
        _cancel.Text = T("wizCancel");
        _next.Text = _page == 4 ? T("wizInstall") : T("wizNext");
        _back.Enabled = _page is > 0 and < 5;
        _cancel.Visible = _page < 5;
        switch (_page)
        {
            case 0: PageStart(); break;
            case 1: PageAccount(); break;
            case 2: PageOptions(); break;
            case 3: PageLicenses(); break;
            case 4: PageSummary(); break;
            case 5: PageInstall(); break;
        }
    }

    private void PageStart()
    {
        _title.Text = T("title");
        var p = Stack();
        p.Controls.Add(Text_(T("wizWelcome")));

        p.Controls.Add(Text_(T("chooseLanguage"), bold: true));
        _langBox = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 300, Height = InputTouchHeight, Font = new Font(Font.FontFamily, InputFontSize), ItemHeight = 32 };
        _langBox.Items.AddRange(LangLabels);
        // An unknown _lang falls back to the first language.
        _langBox.SelectedIndex = Math.Max(0, Array.IndexOf(Langs, _lang));
        // Collect reads both combo boxes before the rebuild, so the edition choice survives a
        // language change.
        _langBox.SelectedIndexChanged += (_, _) => { Collect(); ShowPage(0); }; // re-render labels live
        p.Controls.Add(_langBox);

        p.Controls.Add(Text_(T("editionQuestion"), bold: true));
        _editionBox = new ComboBox
        {
            DropDownStyle = ComboBoxStyle.DropDownList, Width = 540, Height = InputTouchHeight,
            Font = new Font(Font.FontFamily, InputFontSize), ItemHeight = 32,
        };
        // Item order must follow Editions so Collect can map the index back to a code.
        _editionBox.Items.AddRange(new object[] { T("editionBooth"), T("editionShareStation"), T("editionDisplay") });
        _editionBox.SelectedIndex = Math.Max(0, Array.IndexOf(Editions, _edition));
        p.Controls.Add(_editionBox);
    }

    private void PageAccount()
    {
        _title.Text = T("accountQuestion");
        var p = Stack();
        // Radio order fixes the _accountMode values: 0 current, 1 existing, 2 new.
        _accountRadios = new[]
        {
            new RadioButton { Text = T("accountCurrent") + " (" + Environment.UserName + ")", AutoSize = true },
            new RadioButton { Text = T("accountExisting"), AutoSize = true },
            new RadioButton { Text = T("accountNew"), AutoSize = true },
        };
        _accountRadios[_accountMode].Checked = true;
        foreach (var radio in _accountRadios)
        {
            radio.MinimumSize = new Size(0, ChoiceTouchHeight);
            radio.Padding = new Padding(0, 8, 0, 8);
            radio.MaximumSize = new Size(640, 0);
            p.Controls.Add(radio);
            radio.CheckedChanged += (_, _) => UpdateAccountFields();
        }
        p.Controls.Add(Text_(T("accountName"), bold: true));
        _nameBox = new TextBox { Width = 300, Height = InputTouchHeight, AutoSize = false, Text = _accountName, Font = new Font(Font.FontFamily, InputFontSize) };
        p.Controls.Add(_nameBox);
        p.Controls.Add(Text_(T("accountPassword") + " (min. 8)", bold: true));
        _pwBox = new TextBox { Width = 300, Height = InputTouchHeight, AutoSize = false, UseSystemPasswordChar = true, Text = _accountPassword, Font = new Font(Font.FontFamily, InputFontSize) };
        p.Controls.Add(_pwBox);
        UpdateAccountFields();
    }

    /// <summary>
    /// The name is editable except for the current account, and the password only for a new
    /// account; a blank name for a new account gets a default.
    /// </summary>
    private void UpdateAccountFields()
    {
        // Returns quietly until the radios and both text boxes exist.
        if (_accountRadios is null || _nameBox is null || _pwBox is null) { return; }
        _nameBox.Enabled = !_accountRadios[0].Checked;
        _pwBox.Enabled = _accountRadios[2].Checked;
        if (_accountRadios[2].Checked && string.IsNullOrWhiteSpace(_nameBox.Text))
        {
            _nameBox.Text = "cydatro";
        }
    }

    /// <summary>
    /// Every box starts from its stored field so revisits keep earlier answers; options not offered
    /// get a null box, which Collect reads as off.
    /// </summary>
    private void PageOptions()
    {
        _title.Text = T("wizComponents");
        var p = Stack();
        p.Controls.Add(Text_(T("wizComponentsExplain"), muted: true));
        _kioskBox = Option(p, T("kioskQuestion"), null, _kiosk);
        _autoBox = Option(p, T("autologonQuestion"), T("autologonWarn"), _autologon);
        if (_accountMode != 2)
        {
            // New accounts receive their password on the account page;
            // existing/current accounts need it entered here for auto-logon.
            p.Controls.Add(new Label
            {
                Text = $"{T("accountPassword")} ({AccountUser()})",
                AutoSize = true, Margin = new Padding(20, 4, 0, 0),
            });
            _autoPwBox = new TextBox
            {
                Width = 280, Height = InputTouchHeight, AutoSize = false, UseSystemPasswordChar = true,
                Text = _autologonPassword,
                Font = new Font(Font.FontFamily, InputFontSize),
                Margin = new Padding(20, 0, 0, 0),
            };
            p.Controls.Add(_autoPwBox);
            // The password box is enabled only while auto-logon is ticked, and follows it live.
            _autoPwBox.Enabled = _autoBox.Checked;
            _autoBox.CheckedChanged += (_, _) => _autoPwBox.Enabled = _autoBox.Checked;
        }
        else
        {
            _autoPwBox = null;
        }
        _vddBox = Option(p, T("vddQuestion"), T("vddExplain"), _vdd);
        _rgbBox = BuildInfo.IncludesOpenRgb ? Option(p, T("openRgbQuestion"), T("openRgbExplain"), _openRgb) : null;
        _dccBox = DigiCamAsked ? Option(p, T("dccQuestion"), T("dccExplain"), _digiCam) : null;
        _ci2Box = Ci2Asked ? Option(p, T("ci2Question"), T("ci2Explain"), _ci2) : null;
        // These two need _edition to be exactly "booth", which is stricter than BoothEdition.
        _gsBox = _edition == "booth" ? Option(p, T("gsQuestion"), T("gsExplain"), _greenscreen) : null;
        _npBox = _edition == "booth" ? Option(p, T("npQuestion"), T("npExplain"), _nativePilot) : null;
        // The consent section appears only while the runtime is not reported present.
        if (_vc.State != VcRuntimeState.Present)
        {
            p.Controls.Add(Text_(T("vcMissing") + " (" + _vc.Detail + ")", bold: true));
            var vcLink = new LinkLabel
            {
                Text = "https://visualstudio.microsoft.com/license-terms/vs2022-cruntime/",
                AutoSize = true,
            };
            // A failure to open the browser is ignored.
            vcLink.LinkClicked += (_, _) => { try { Process.Start(new ProcessStartInfo("https://visualstudio.microsoft.com/license-terms/vs2022-cruntime/") { UseShellExecute = true }); } catch { } };
            p.Controls.Add(vcLink);
            // Asked before anything is installed. The checkbox starts from the last
            // answer (unchecked by default, explicit consent) and is shown only while
            // the runtime is missing.
            _vcBox = Option(p, T("vcQuestion"), T("vcRequired"), _vcAccept);
        }
        else
        {
            _vcBox = null;
        }
    }

    /// <summary>
    /// Yields the licences of downloads that are both offered and ticked; Any() on this decides
    /// whether page 3 is shown, in both directions.
    /// </summary>
    private IEnumerable<(ThirdPartyLicense License, bool Asked)> ChosenLicenses()
    {
        if (DigiCamAsked && _digiCam) { yield return (ThirdPartyLicenses.DigiCamControl, true); }
        if (Ci2Asked && _ci2) { yield return (ThirdPartyLicenses.CashInterface2, true); }
    }

    private void PageLicenses()
    {
        _title.Text = T("wizLicenses");
        var p = Stack();
        // Cleared first so only currently chosen licences are mapped.
        _licBoxes.Clear();
        p.Controls.Add(Text_(T("licIntro")));
        foreach (var (license, _) in ChosenLicenses())
        {
            p.Controls.Add(Text_($"{license.Product} {license.Version}", bold: true));
            p.Controls.Add(Text_($"{T("licVendor")}: {license.Vendor}", muted: true));
            p.Controls.Add(Text_($"{T("licLicense")}: {license.License}", muted: true));
            if (license.NoteKey is not null)
            {
                p.Controls.Add(Text_(T(license.NoteKey), muted: true));
            }
            var link = new LinkLabel
            {
                Text = $"{T("licOpen")}: {license.Url}", AutoSize = true, MaximumSize = new Size(640, 0),
            };
            // Copied to a local so each handler opens its own licence address.
            string url = license.Url;
            link.LinkClicked += (_, _) => { try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); } catch { } };
            p.Controls.Add(link);
            // Downloading is opt-in per source: a checked box is the recorded
            // acceptance of that source's own terms.
            bool initial = ReferenceEquals(license, ThirdPartyLicenses.DigiCamControl) ? _dccLicense : _ci2License;
            // licAccept is a format string whose {0} receives the product name.
            _licBoxes[license] = Option(p, string.Format(T("licAccept"), license.Product), null, initial);
        }
        p.Controls.Add(Text_(T("licVendorNote"), muted: true));
    }

    /// <summary>
    /// Lists the stored fields, not controls, since Collect ran when leaving pages 2 and 3; the
    /// terms box and link carry names the smoke test searches for.
    /// </summary>
    private void PageSummary()
    {
        _title.Text = T("summary");
        var p = Stack();
        p.Controls.Add(Text_(T("productTerms"), bold: true));
        // The embedded text can be read without a network; the website is
        // only the current convenient copy.
        var terms = new TextBox
        {
            Name = "ProductTerms",
            AccessibleName = T("productTerms"),
            Multiline = true, ReadOnly = true, WordWrap = true,
            ScrollBars = ScrollBars.Vertical,
            Text = ProductTerms.Text,
            BorderStyle = BorderStyle.FixedSingle,
            BackColor = Surface,
            ForeColor = Charcoal,
            Width = 700, Height = 148,
            Margin = new Padding(0, 4, 0, 3),
        };
        p.Controls.Add(terms);
        var termsLink = new LinkLabel
        {
            Name = "ProductTermsLink", Text = "https://terms.example/voorwaarden/", AutoSize = true,
            LinkColor = Orange, Margin = new Padding(0, 4, 0, 12),
        };
        termsLink.LinkClicked += (_, _) =>
        {
            try { Process.Start(new ProcessStartInfo("https://terms.example/voorwaarden/") { UseShellExecute = true }); }
            catch (System.ComponentModel.Win32Exception) { MessageBox.Show(this, "https://terms.example/voorwaarden/", T("productTerms"), MessageBoxButtons.OK, MessageBoxIcon.Information); }
        };
        string YN(bool value) => value ? T("yes") : T("no");
        p.Controls.Add(termsLink);
        var summary = new List<string>
        {
            $"{T("edition")}: {Program.EditionName(_edition)}",
            $"{T("chooseLanguage").TrimEnd(':')} {LangLabels[Array.IndexOf(Langs, _lang)]}",
            $"{T("accountQuestion")} {AccountUser()}"
                + (_accountMode == 2 ? " (" + T("accountNew").ToLowerInvariant() + ")" : ""),
            $"{T("kioskQuestion")} {YN(_kiosk)}",
            $"{T("autologonQuestion")} {YN(_autologon)}",
            $"{T("vddQuestion")} {YN(_vdd)}",
        };
        if (BuildInfo.IncludesOpenRgb)
        {
            summary.Add($"{T("openRgbQuestion")} {YN(_openRgb)}");
        }
        // Summary lines follow the same conditions as the options page, so only offered choices
        // appear.
        if (DigiCamAsked)
        {
            summary.Add($"{T("dccQuestion")} {YN(_digiCam)}");
        }
        if (Ci2Asked)
        {
            summary.Add($"{T("ci2Question")} {YN(_ci2)}");
        }
        if (_edition == "booth")
        {
            summary.Add($"{T("gsQuestion")} {YN(_greenscreen)}");
            summary.Add($"{T("npQuestion")} {YN(_nativePilot)}");
        }
        foreach (string line in summary)
        {
            p.Controls.Add(Text_("•  " + line));
        }
        p.Controls.Add(Text_(T("wizReady"), bold: true));
    }

    /// <summary>
    /// Progress page: locks Next, sets _installing and runs Program.Execute on a thread-pool task;
    /// choices are built before the task so the worker never reads form fields.
    /// </summary>
    private void PageInstall()
    {
        _title.Text = T("wizInstalling");
        _content.Controls.Clear();
        _log = new TextBox
        {
            Dock = DockStyle.Fill, Multiline = true, ReadOnly = true,
            ScrollBars = ScrollBars.Vertical, Font = new Font("Consolas", 9.5f),
            BackColor = Color.White,
        };
        var bar = new ProgressBar { Dock = DockStyle.Top, Style = ProgressBarStyle.Marquee, Height = 18 };
        _content.Controls.Add(_log);
        _content.Controls.Add(bar);
        _next.Enabled = false;
        _next.Text = T("wizFinish");
        _installing = true;

        var choices = BuildChoices();
        _ = Task.Run(() =>
        {
            try
            {
                // Each log line is posted to the UI thread with BeginInvoke, since controls may
                // only be touched on the thread that created them.
                Program.Execute(choices, line => BeginInvoke(() =>
                {
                    _log!.AppendText(line + Environment.NewLine);
                }));
                // Queued after the log lines already posted, so the final state appears after the
                // log.
                BeginInvoke(() => Done(bar, true, null));
            }
            catch (Exception ex)
            {
                // Any exception ends the run as a failure carrying its message.
                BeginInvoke(() => Done(bar, false, ex.Message));
            }
        });
    }

    /// <summary>
    /// Runs on the UI thread. Ends the installing state, fills or empties the bar and sets the exit
    /// code; only a success adds the restart checkbox, unchecked so a restart needs opting in.
    /// </summary>
    private void Done(ProgressBar bar, bool ok, string? error)
    {
        _installing = false;
        bar.Style = ProgressBarStyle.Continuous;
        bar.Value = ok ? 100 : 0;
        // Only a complete installation gets the "done" title; a failed run
        // shows the failure and exits with code 1.
        _title.Text = ok ? T("done") : T("failed");
        if (!ok)
        {
            _log!.AppendText(Environment.NewLine + T("failed") + ": " + error + Environment.NewLine);
        }
        _exitCode = ok ? 0 : 1;
        if (ok)
        {
            _restartBox = new CheckBox
            {
                Text = T("setupRestartNow"), Checked = false, AutoSize = true,
                Dock = DockStyle.Bottom, Padding = new Padding(8),
            };
            // Docked at the bottom of _content, below the log.
            _content.Controls.Add(_restartBox);
        }
        _next.Enabled = true;
        _next.Text = T("wizFinish");
    }

    /// <summary>
    /// The current account uses the signed-in user name; the other modes use the trimmed name typed
    /// on page 1.
    /// </summary>
    private string AccountUser() => _accountMode == 0 ? Environment.UserName : _accountName.Trim();

    /// <summary>
    /// Copies the controls of _page into fields; it must run before _page changes, because only
    /// that page's controls are read. Pages 4 and 5 have nothing to collect.
    /// </summary>
    private void Collect()
    {
        switch (_page)
        {
            case 0:
                // Math.Max turns a SelectedIndex of −1 into the first entry.
                if (_langBox is not null) { _lang = Langs[Math.Max(0, _langBox.SelectedIndex)]; }
                if (_editionBox is not null) { _edition = Editions[Math.Max(0, _editionBox.SelectedIndex)]; }
                Program.Lang = _lang; // re-label any message boxes in the chosen language
                break;
            case 1:
                if (_accountRadios is not null)
                {
                    // The index of the first checked radio becomes the account mode.
                    _accountMode = Array.FindIndex(_accountRadios, r => r.Checked);
                }
                _accountName = _nameBox?.Text.Trim() ?? "";
                _accountPassword = _pwBox?.Text ?? "";
                break;
            case 2:
                _kiosk = _kioskBox?.Checked ?? _kiosk;
                _autologon = _autoBox?.Checked ?? _autologon;
                _autologonPassword = _autoPwBox?.Text ?? _autologonPassword;
                _vdd = _vddBox?.Checked ?? _vdd;
                // Options that were not offered read as false, while kiosk, auto-logon and the
                // other always-shown options keep their earlier value.
                _openRgb = _rgbBox?.Checked ?? false;
                _digiCam = _dccBox?.Checked ?? false;
                _ci2 = _ci2Box?.Checked ?? false;
                _greenscreen = _edition == "booth" && (_gsBox?.Checked ?? false);
                _nativePilot = _edition == "booth" && (_npBox?.Checked ?? false);
                // With no box, because the runtime is present, consent counts as given.
                _vcAccept = _vcBox?.Checked ?? true;
                break;
            case 3:
                if (_licBoxes.TryGetValue(ThirdPartyLicenses.DigiCamControl, out var dc)) { _dccLicense = dc.Checked; }
                if (_licBoxes.TryGetValue(ThirdPartyLicenses.CashInterface2, out var c2)) { _ci2License = c2.Checked; }
                break;
        }
    }

    /// <summary>
    /// Returns a localized error for the current page, or null when it may be left; it runs after
    /// Collect, so it checks fresh values.
    /// </summary>
    private string? CheckPage()
    {
        switch (_page)
        {
            case 1:
                // An existing account must exist locally; a new one needs a name and a password of
                // at least 8 characters, so a 7-character password is rejected.
                if (_accountMode == 1 && !LocalAccounts.Exists(_accountName))
                {
                    return T("wizAccountMissing");
                }
                if (_accountMode == 2 && (string.IsNullOrWhiteSpace(_accountName)
                                          || _accountPassword.Length < 8))
                {
                    return T("wizPasswordShort");
                }
                break;
            case 2:
                // No setup may start without the accepted prerequisite.
                if (_vc.State != VcRuntimeState.Present && !_vcAccept)
                {
                    return T("vcRequired");
                }
                // A new account already has its password; other accounts need it
                // entered unless the stored auto-logon can be kept.
                if (_autologon && _accountMode != 2 && string.IsNullOrEmpty(_autologonPassword)
                    && !Program.CanKeepAutoLogon(AccountUser()))
                {
                    return T("wizAutologonPassword");
                }
                break;
            case 3:
                // A chosen download needs its licence accepted.
                if ((DigiCamAsked && _digiCam && !_dccLicense)
                    || (Ci2Asked && _ci2 && !_ci2License))
                {
                    return T("licRequired");
                }
                break;
        }
        return null;
    }

    /// <summary>
    /// Next on pages 0–4 collects, validates and advances; leaving page 4 builds the progress page
    /// and so starts the installation. On page 5 it is the Finish button.
    /// </summary>
    private void OnNext()
    {
        if (_page == 5) // done → close
        {
            // Restarting is optional. If the restart handoff fails, the wizard
            // stays open instead of closing.
            if (_exitCode == 0 && (_restartBox?.Checked ?? false))
            {
                // If the restart handoff throws, the warning is shown and the box unchecked, so
                // the next Finish just closes.
                try { _restart(); }
                catch (Exception ex)
                {
                    MessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    _restartBox!.Checked = false;
                    return; // Keep the completed setup visible so the user can exit cleanly.
                }
            }
            Close();
            return;
        }
        Collect();
        string? error = CheckPage();
        if (error is not null)
        {
            MessageBox.Show(this, error, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        // Example: from page 2 with no download ticked, next becomes 3 and then 4.
        int next = _page + 1;
        if (next == 3 && !ChosenLicenses().Any())
        {
            next = 4; // Skip the licences page when nothing needs downloading.
        }
        ShowPage(next);
    }

    /// <summary>
    /// Combines the fields with the same offering gates used on the pages, so a download counts
    /// only when offered, ticked and its licence accepted, and the booth flags need the "booth"
    /// edition.
    /// </summary>
    private Program.SetupChoices BuildChoices()
    {
        var account = new Program.AccountChoice(
            AccountUser(),
            Create: _accountMode == 2,
            Password: _accountMode == 2 ? _accountPassword : null);
        // A new account already carries its password; only named or existing
        // accounts need the extra secret.
        string? autologonPassword = _autologon
            ? _accountMode == 2 ? _accountPassword
                : string.IsNullOrEmpty(_autologonPassword) ? null : _autologonPassword
            : null;
        // Consent is passed as true whenever the runtime was already present.
        return new Program.SetupChoices(
            _lang, _edition, account,
            Kiosk: _kiosk,
            VirtualDisplay: _vdd,
            OpenRgb: BuildInfo.IncludesOpenRgb && _openRgb,
            DigiCam: DigiCamAsked && _digiCam && _dccLicense,
            Ci2: Ci2Asked && _ci2 && _ci2License,
            VcBefore: _vc,
            VcConsent: _vc.State == VcRuntimeState.Present || _vcAccept,
            Autologon: _autologon,
            AutologonPassword: autologonPassword,
            GreenscreenBeta: _edition == "booth" && _greenscreen,
            NativePilot: _edition == "booth" && _nativePilot);
    }
}
