/*
 * Runs an offered update from a dialog. Submit downloads the package through Updater while showing
 * a progress bar, asks before disconnecting any open SessionWindow, closes those windows and
 * passes the installer to Updater.Launch. Two fields gate this flow: _download is non-null while a
 * download runs, and _installing is true while the sessions close and the installer starts. A
 * second Submit therefore does nothing, and Window_Closing either cancels the download or refuses
 * to close. On failure Failed restores the buttons for a retry; on success Launched is set and the
 * dialog closes with DialogResult true.
 */
using System.Windows;
using System.Windows.Controls;
using VdiClient.Core;

namespace VdiClient;

/// Предложенное обновление: «Обновить» — докачать, закрыть сеансы и поставить; «Позже» — отложить.
internal sealed class UpdateDialog : FormDialog
{
    private readonly UpdateOffer _offer;
    private readonly Button _later;
    private readonly ProgressBar _bar;
    private readonly TextBlock _status;
    private CancellationTokenSource? _download;
    private bool _installing;

    /// Установщик уже запущен: приложение закроется, сеансы ещё живы — главное окно не открывают.
    public bool Launched { get; private set; }

    public UpdateDialog(UpdateOffer offer, bool now)
        : base("Обновление Pribenex", Ui.Download, Caption(offer), "Обновить", 448)
    {
        _offer = offer;
        // The base dialog's first button is reused as the secondary one: it reads Later while idle
        // and Cancel during a download.
        _later = (Button)Buttons.Children[0];
        _later.Content = "Позже";
        _bar = new ProgressBar { Minimum = 0, Maximum = 1, Height = 6, Margin = new Thickness(0, 18, 0, 0), Visibility = Visibility.Collapsed };
        _status = Ui.Text("", 12, "Muted", wrap: true).With(t => t.Margin = new Thickness(0, 8, 0, 0));
        _status.Visibility = Visibility.Collapsed;
        Fields.Children.Add(_bar);
        Fields.Children.Add(_status);
        Closing += Window_Closing;
        // Сервер требует эту версию — загрузка начинается сразу.
        if (now) ContentRendered += (_, _) => Submit();
    }

    static string Caption(UpdateOffer offer)
    {
        var (newer, running) = UpdateManifest.Versions(offer, Updater.OwnVersion, Updater.OwnBuild);
        return $"Доступна новая версия Pribenex {newer} (у вас {running}).";
    }

    void Status(string text, bool error = false)
    {
        _status.Text = text;
        _status.Foreground = Ui.B(error ? "Error" : "Muted");
        _status.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Whole megabytes from 10 MiB up, one decimal below that: 3,670,016 bytes shows as 3.5 and
    /// 157,286,400 bytes as 150.
    /// </summary>
    static string Mb(long bytes) => (bytes / 1048576.0).ToString(bytes < 10 << 20 ? "0.0" : "0");

    protected override async void Submit()
    {
        // Re-entry guard: a click or the ContentRendered auto-start during a download or an
        // install is ignored.
        if (_download != null || _installing) return;
        // The token is also kept in a local, so the progress callback and the checks after the
        // await test this download's token even after _download is cleared.
        var cancel = _download = new CancellationTokenSource();
        Primary.IsEnabled = false;
        _later.Content = "Отмена";
        _bar.Value = 0;
        _bar.Visibility = Visibility.Visible;
        Status("Загружаю: 0 из " + Mb(_offer.Size) + " МБ");

        Updater.Installer installer;
        try
        {
            var progress = new Progress<long>(done =>
            {
                // Progress reports are posted to the UI thread and can arrive after a cancel;
                // dropping them keeps the status from reappearing.
                if (cancel.IsCancellationRequested) return;
                // The bar runs from 0 to 1, so its value is the downloaded fraction: 25 MB of 100
                // MB gives 0.25.
                _bar.Value = (double)done / _offer.Size;
                Status($"Загружаю: {Mb(done)} из {Mb(_offer.Size)} МБ");
            });
            installer = await Updater.DownloadAsync(_offer, progress, cancel.Token);
        }
        catch (Exception exc)
        {
            _download = null;
            // A cancelled download ends silently because the dialog is already closing.
            if (cancel.IsCancellationRequested) return;
            Failed(exc is UpdateException { Corrupt: true }
                ? "Загруженный файл не прошёл проверку и удалён. Попробуем снова позже."
                : "Не удалось загрузить обновление. Попробуем снова позже.");
            return;
        }
        _download = null;
        // The download can finish just as the dialog closes; the installer is then disposed
        // instead of launched.
        if (cancel.IsCancellationRequested) { installer.Dispose(); return; }

        var sessions = System.Windows.Application.Current.Windows.OfType<SessionWindow>().ToList();
        // The prompt appears only when sessions are open. Declining disposes the installer and
        // returns the dialog to idle without an error.
        if (sessions.Count > 0 && MessageBox.Show(this,
            "Открытые рабочие столы будут отключены. Программы на рабочих местах продолжат "
                + "работать — после обновления подключитесь снова.",
            "Обновление Pribenex", MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK)
        {
            installer.Dispose();
            Ready();
            return;
        }

        // Set before the sessions close, so that Window_Closing refuses to close the dialog while
        // the installer starts.
        _installing = true;
        _later.IsEnabled = false;
        Status("Устанавливаю новую версию…");
        foreach (var window in sessions) window.CloseForSignOut();
        try
        {
            Updater.Launch(installer);
        }
        catch (Exception exc)
        {
            Log.Info("обновление: установщик не запустился: " + exc.Message);
            installer.Dispose();
            _installing = false;
            _later.IsEnabled = true;
            Failed("Не удалось запустить установку. Попробуем снова позже.");
            return;
        }
        Launched = true;
        // Cleared before DialogResult is set, because that closes the window and Window_Closing
        // would otherwise cancel the close.
        _installing = false;
        DialogResult = true;
    }

    void Failed(string text)
    {
        // Ready hides the status, so it is shown again here in the error colour. The Retry label
        // persists because Ready does not reset it.
        Ready();
        Primary.Content = "Повторить";
        Status(text, true);
    }

    void Ready()
    {
        _bar.Visibility = Visibility.Collapsed;
        _status.Visibility = Visibility.Collapsed;
        Primary.IsEnabled = true;
        _later.Content = "Позже";
    }

    void Window_Closing(object? s, System.ComponentModel.CancelEventArgs e)
    {
        if (_installing) e.Cancel = true;    // пошёл установщик — он сам закроет окна
        else _download?.Cancel();
    }

    void Primary_Click(object s, RoutedEventArgs e) => Submit();
}
