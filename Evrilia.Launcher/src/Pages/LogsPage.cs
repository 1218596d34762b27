/*
 * Shows the text returned by App.ReadLog in a read-only monospace box. Shown and the Refresh
 * button both reload it, Copy places the current text on the clipboard, and the copy button is
 * enabled only while the box holds text.
 */
using Evrilia.Launcher.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Evrilia.Launcher.Pages;

/// Redacted runtime traces, with shortcuts to copy them and to open a new issue report.
internal sealed class LogsPage : LauncherPage
{
    private readonly TextBox log = new() { IsReadOnly = true, AcceptsReturn = true, FontFamily = new Microsoft.UI.Xaml.Media.FontFamily("Consolas"), TextWrapping = TextWrapping.Wrap, Height = 360 };
    private readonly TextBlock status = Ui.Secondary("");
    private readonly Button copy;

    public LogsPage(Services.Launcher launcher)
        : base(launcher)
    {
        ScrollViewer.SetVerticalScrollBarVisibility(log, ScrollBarVisibility.Auto);
        Ui.AutomationName(log, Strings.Logs);
        copy = Ui.Button(Strings.CopyLogs, Copy);

        Content = Ui.Page(Ui.Stack(12,
            Ui.Title(Strings.Logs),
            Ui.Secondary(Strings.LogsIntro, "BodyTextBlockStyle"),
            Ui.Row(8, Ui.Button(Strings.Refresh, Refresh), copy, new HyperlinkButton { Content = Strings.OpenGitHubIssue, NavigateUri = new Uri("https://github.com/example/launcher/issues/new") }),
            log,
            status));
    }

    public override void Shown() => Refresh();

    public override void Refresh()
    {
        // An empty read shows the NoLogs notice, and a successful non-empty read clears any
        // earlier status. A read that fails with an I/O or access error empties the box and
        // reports LogReadFailed instead.
        try { log.Text = App.ReadLog(); status.Text = log.Text.Length == 0 ? Strings.NoLogs : ""; }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { log.Text = ""; status.Text = Strings.LogReadFailed; }
        // This runs after either branch, so a failed read, which leaves the box empty, also
        // disables copying.
        copy.IsEnabled = log.Text.Length > 0;
    }

    private void Copy()
    {
        var package = new global::Windows.ApplicationModel.DataTransfer.DataPackage();
        package.SetText(log.Text);
        global::Windows.ApplicationModel.DataTransfer.Clipboard.SetContent(package);
        // Flush keeps the copied text on the clipboard after the app closes.
        global::Windows.ApplicationModel.DataTransfer.Clipboard.Flush();
        status.Text = Strings.LogsCopied;
    }
}
