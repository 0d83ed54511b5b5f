using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace SubtitleStudioSetup;

// The main window: gathers InstallerOptions, runs the engine and shows its progress and outcome.
internal sealed class SetupForm : Form
{
    private readonly bool _english;
    private readonly Label _title = new Label();
    private readonly Label _folderLabel = new Label();
    private readonly TextBox _folder = new TextBox();
    private readonly Button _browse = new Button();
    private readonly CheckBox _transcription = new CheckBox();
    private readonly CheckBox _translation = new CheckBox();
    private readonly CheckBox _desktopShortcut = new CheckBox();
    private readonly CheckBox _launch = new CheckBox();
    private readonly LinkLabel _notices = new LinkLabel();
    private readonly ProgressBar _progress = new ProgressBar();
    private readonly Label _status = new Label();
    private readonly TextBox _log = new TextBox();
    private readonly Button _install = new Button();
    private readonly Button _cancel = new Button();
    private InstallerEngine? _engine;
    private CancellationTokenSource? _cancellation;
    private bool _closeWhenDone;

    public SetupForm(bool english)
    {
        _english = english;
        Text = L("Установка Subtitle Studio Alpha", "Subtitle Studio Alpha Setup");
        ClientSize = new Size(640, 560);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = InstallerUi.Background;
        ForeColor = InstallerUi.Text;
        Font = new Font("Segoe UI", 10F);
        Icon = InstallerUi.LoadIconSafe();

        _title.Text = "Subtitle Studio Alpha 0.6.1";
        _title.Font = new Font("Segoe UI", 15F, FontStyle.Bold);
        _title.AutoSize = true;
        _title.Location = new Point(22, 16);
        _folderLabel.Text = L("Папка установки", "Install folder");
        _folderLabel.ForeColor = InstallerUi.Muted;
        _folderLabel.AutoSize = true;
        _folderLabel.Location = new Point(22, 64);
        // Per-user, so setup needs no administrator rights.
        _folder.Text = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "Subtitle Studio");
        InstallerUi.StyleTextBox(_folder);
        _folder.SetBounds(22, 92, 480, 28);
        InstallerUi.StyleButton(_browse);
        _browse.Text = L("Обзор…", "Browse…");
        _browse.SetBounds(514, 88, 104, 36);
        _browse.Click += (_, _) => Browse();
        Option(_transcription, L("Модели распознавания речи (Qwen3-ASR и выравнивание)", "Speech recognition models (Qwen3-ASR and the aligner)"), 136);
        Option(_translation, L("Модель перевода (Qwen3)", "Translation model (Qwen3)"), 164);
        Option(_desktopShortcut, L("Ярлык на рабочем столе", "Desktop shortcut"), 192);
        Option(_launch, L("Запустить Subtitle Studio после установки", "Launch Subtitle Studio when setup ends"), 220);
        _notices.Text = L("Лицензии сторонних компонентов", "Third-party notices");
        _notices.LinkColor = InstallerUi.Accent;
        _notices.ActiveLinkColor = InstallerUi.Alpha;
        _notices.AutoSize = true;
        _notices.Location = new Point(22, 254);
        _notices.LinkClicked += (_, _) => InstallerUi.ShowThirdPartyNotices(this, _english);
        _progress.SetBounds(22, 288, 596, 16);
        _status.Text = L("Всё готово к установке.", "Ready to install.");
        _status.ForeColor = InstallerUi.Muted;
        _status.SetBounds(22, 312, 596, 24);
        _log.Multiline = true;
        _log.ReadOnly = true;
        _log.ScrollBars = ScrollBars.Vertical;
        InstallerUi.StyleTextBox(_log);
        _log.SetBounds(22, 342, 596, 150);
        InstallerUi.StyleButton(_install, true);
        _install.Text = L("Установить", "Install");
        _install.SetBounds(366, 508, 120, 36);
        _install.Click += (_, _) => Install();
        InstallerUi.StyleButton(_cancel);
        _cancel.Text = L("Отмена", "Cancel");
        _cancel.SetBounds(498, 508, 120, 36);
        _cancel.Click += (_, _) => { if (_engine is null) Close(); else CancelInstall(); };
        AcceptButton = _install;
        Controls.AddRange([_title, _folderLabel, _folder, _browse, _transcription, _translation, _desktopShortcut, _launch, _notices, _progress, _status, _log, _install, _cancel]);
    }

    /// <summary>
    /// Closing while setup runs cancels it and closes the window once the engine has stopped, so
    /// no progress report reaches a disposed window.
    /// </summary>
    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        if (_engine is not null)
        {
            e.Cancel = true;
            _closeWhenDone = true;
            CancelInstall();
        }
        base.OnFormClosing(e);
    }

    private void Option(CheckBox box, string text, int top)
    {
        box.Text = text;
        box.Checked = true;
        box.ForeColor = InstallerUi.Text;
        box.SetBounds(22, top, 596, 26);
    }

    private void Browse()
    {
        using var dialog = new FolderBrowserDialog { Description = _folderLabel.Text, SelectedPath = _folder.Text };
        if (dialog.ShowDialog(this) == DialogResult.OK) _folder.Text = dialog.SelectedPath;
    }

    private async void Install()
    {
        var options = new InstallerOptions
        {
            InstallDirectory = _folder.Text.Trim(),
            InstallTranscriptionModels = _transcription.Checked,
            InstallTranslationModel = _translation.Checked,
            CreateDesktopShortcut = _desktopShortcut.Checked,
            LaunchAfterInstall = _launch.Checked
        };
        using var cancellation = new CancellationTokenSource();
        using var engine = new InstallerEngine(_english);
        _cancellation = cancellation;
        _engine = engine;
        SetRunning(true);
        _log.Clear();
        // Progress posts each report back to this window's thread while the engine runs on the
        // thread pool, so the window stays responsive.
        var progress = new Progress<InstallProgress>(ShowProgress);
        try
        {
            await Task.Run(() => engine.InstallAsync(options, progress, cancellation.Token));
            _status.Text = L("Установка завершена.", "Setup complete.");
            _cancel.Text = L("Закрыть", "Close");
        }
        catch (OperationCanceledException)
        {
            _status.Text = L("Установка отменена.", "Setup was cancelled.");
        }
        catch (Exception exception)
        {
            _status.Text = L("Ошибка: ", "Error: ") + exception.Message;
            _log.AppendText(exception.Message + Environment.NewLine);
            if (engine.LogPath.Length > 0) _log.AppendText(L("Журнал установки: ", "Setup log: ") + engine.LogPath + Environment.NewLine);
        }
        finally
        {
            _engine = null;
            _cancellation = null;
            SetRunning(false);
        }
        if (_closeWhenDone) Close();
    }

    private void CancelInstall()
    {
        _status.Text = L("Отмена…", "Cancelling…");
        _cancellation?.Cancel();
        _engine?.CancelActiveProcess();
    }

    private void ShowProgress(InstallProgress progress)
    {
        _progress.Value = progress.Percent;
        _status.Text = progress.Status;
        if (!string.IsNullOrWhiteSpace(progress.LogLine)) _log.AppendText(progress.LogLine + Environment.NewLine);
    }

    private void SetRunning(bool running)
    {
        foreach (Control control in new Control[] { _folder, _browse, _transcription, _translation, _desktopShortcut, _launch, _install }) control.Enabled = !running;
    }

    private string L(string russian, string english) => _english ? english : russian;
}
