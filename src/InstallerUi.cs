/*
 * Holds the installer's shared dark colour palette and the helpers that apply it to buttons and
 * text boxes, plus an icon loader that returns null instead of throwing. The notices dialog and
 * the language picker both take their colours, fonts and icon from these members. The picker's
 * English property is read after it closes, and that value is what gets passed as the english flag
 * to localised screens such as the notices dialog.
 */
using System.Drawing;
using System.Reflection;
using System.Text.Json;
using System.Windows.Forms;

namespace SubtitleStudioSetup;

internal static class InstallerUi
{
    /// <summary>
    /// Palette shared by every form here; Field and Border are also the non-primary button fill and
    /// outline used by StyleButton.
    /// </summary>
    public static readonly Color Background = Color.FromArgb(16, 18, 22);
    public static readonly Color Panel = Color.FromArgb(25, 28, 35);
    public static readonly Color Field = Color.FromArgb(34, 39, 51);
    public static readonly Color Border = Color.FromArgb(70, 80, 97);
    public static readonly Color Text = Color.FromArgb(246, 247, 249);
    public static readonly Color Muted = Color.FromArgb(170, 178, 192);
    public static readonly Color Accent = Color.FromArgb(124, 92, 255);
    public static readonly Color Alpha = Color.FromArgb(255, 154, 61);

    /// <summary>
    /// Primary buttons get the Accent fill with a lighter outline and hover colour, and other
    /// buttons get Field and Border. The fixed height of 36 matches the height callers later pass
    /// to SetBounds.
    /// </summary>
    public static void StyleButton(Button button, bool primary = false)
    {
        button.Height = 36;
        button.Padding = new Padding(10, 0, 10, 0);
        button.BackColor = primary ? Accent : Field;
        button.ForeColor = Color.White;
        button.FlatStyle = FlatStyle.Flat;
        button.FlatAppearance.BorderColor = primary ? Color.FromArgb(156, 128, 255) : Border;
        button.FlatAppearance.BorderSize = 1;
        button.FlatAppearance.MouseOverBackColor = primary ? Color.FromArgb(142, 111, 255) : Color.FromArgb(46, 52, 66);
        button.Cursor = Cursors.Hand;
    }

    public static void StyleTextBox(TextBox box)
    {
        box.BackColor = Field;
        box.ForeColor = Color.White;
        box.BorderStyle = BorderStyle.FixedSingle;
    }

    /// <summary>
    /// Any failure, from a missing resource to an invalid icon stream, becomes null, so forms can
    /// assign the result to Icon without their own try block.
    /// </summary>
    public static Icon? LoadIconSafe()
    {
        try
        {
            using Stream? stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("SubtitleStudioSetup.app.ico");
            return stream is null ? null : new Icon(stream);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Reads the whole embedded notices text and shows it in a modal dialog owned by the caller.
    /// The english flag only switches the captions between English and Russian.
    /// </summary>
    public static void ShowThirdPartyNotices(IWin32Window owner, bool english)
    {
        using Stream resource = InstallerConstants.OpenResource("SubtitleStudioSetup.ThirdPartyNotices.txt");
        using StreamReader reader = new StreamReader(resource);
        using Form dialog = new Form
        {
            Text = english ? "Third-party notices" : "Лицензии сторонних компонентов",
            StartPosition = FormStartPosition.CenterParent,
            Size = new Size(760, 620),
            MinimumSize = new Size(600, 420),
            BackColor = Background,
            ForeColor = Text,
            Font = new Font("Segoe UI", 9F),
            Icon = LoadIconSafe(),
            ShowInTaskbar = false
        };
        TextBox notices = new TextBox
        {
            Multiline = true,
            ReadOnly = true,
            ScrollBars = ScrollBars.Both,
            WordWrap = true,
            Dock = DockStyle.Fill,
            Text = reader.ReadToEnd(),
            BackColor = Field,
            ForeColor = Text,
            BorderStyle = BorderStyle.None,
            Font = new Font("Consolas", 9F),
            Margin = new Padding(12)
        };
        // Docked right inside the footer's padding, so the button sits at the footer's right edge
        // with a 12-pixel gap.
        Button close = new Button
        {
            Text = english ? "Close" : "Закрыть",
            Dock = DockStyle.Right,
            Width = 120
        };
        StyleButton(close);
        close.Click += (_, _) => dialog.Close();
        Panel footer = new Panel { Dock = DockStyle.Bottom, Height = 52, Padding = new Padding(0, 8, 12, 8) };
        footer.Controls.Add(close);
        // The fill control is added before the bottom-docked footer because WinForms docks from
        // the back of the z-order. The footer therefore claims its strip first, and the text box
        // fills only what remains.
        dialog.Controls.Add(notices);
        dialog.Controls.Add(footer);
        // Blocks until the dialog closes; the using declarations then dispose the dialog, reader
        // and stream.
        dialog.ShowDialog(owner);
    }
}

/// <summary>
/// Small modal picker whose English property the caller reads after it closes.
/// </summary>
internal sealed class LanguageSelectionForm : Form
{
    /// <summary>
    /// Only index 1 (Русский) yields false, so both index 0 and "no selection" (-1) count as
    /// English.
    /// </summary>
    public bool English => _languages.SelectedIndex != 1;
    private readonly Label _label = new Label();
    private readonly ListBox _languages = new ListBox();
    private readonly Button _continue = new Button();

    public LanguageSelectionForm()
    {
        Text = "Select language";
        ClientSize = new Size(340, 190);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = true;
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = InstallerUi.Background;
        ForeColor = InstallerUi.Text;
        Font = new Font("Segoe UI", 10F);
        Icon = InstallerUi.LoadIconSafe();
        AcceptButton = _continue;

        _label.Text = "Installer language";
        _label.AutoSize = true;
        _label.SetBounds(22, 18, 260, 24);
        // Item order is tied to English, which treats index 1 as Russian.
        _languages.Items.AddRange(["English", "Русский"]);
        // Set before SelectedIndexChanged is subscribed, so ApplyLanguage does not run at startup;
        // the constructor writes the English captions directly instead.
        _languages.SelectedIndex = 0;
        _languages.BorderStyle = BorderStyle.FixedSingle;
        _languages.BackColor = InstallerUi.Field;
        _languages.ForeColor = Color.White;
        _languages.ItemHeight = 25;
        _languages.SetBounds(22, 50, 296, 58);
        _languages.SelectedIndexChanged += (_, _) => ApplyLanguage();
        _languages.DoubleClick += (_, _) => Confirm();
        InstallerUi.StyleButton(_continue, true);
        _continue.Text = "Continue";
        _continue.SetBounds(198, 132, 120, 36);
        _continue.Click += (_, _) => Confirm();
        Controls.AddRange([_label, _languages, _continue]);
    }

    /// <summary>
    /// Relabels the open form whenever the selection changes, so the picker itself previews the
    /// chosen language.
    /// </summary>
    private void ApplyLanguage()
    {
        Text = English ? "Select language" : "Выбор языка";
        _label.Text = English ? "Installer language" : "Язык установщика";
        _continue.Text = English ? "Continue" : "Продолжить";
    }

    /// <summary>
    /// Enter (through AcceptButton), a double-click and the button all end here with OK; closing
    /// from the title bar leaves a different DialogResult for the caller to detect.
    /// </summary>
    private void Confirm()
    {
        DialogResult = DialogResult.OK;
        Close();
    }
}
