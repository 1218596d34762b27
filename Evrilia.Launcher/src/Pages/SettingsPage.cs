/*
 * Builds the launcher settings screen: profiles, language, theme, store mirror and download
 * progress, launcher updates, autostart and the data folder. The constructor assembles every
 * section once. After that, only the profile list and the download rows are rebuilt, when launcher
 * events fire or the page is shown again. Event handlers are attached in the constructor and in
 * Shown and detached in Hidden, so a hidden page does no rebuilding. Language and theme changes go
 * through Launcher.ChangeSettings with rebuild set. While any store download exists, the mirror
 * controls are disabled.
 */
using Evrilia.Core.Store;
using Evrilia.Core.Profiles;
using Evrilia.Launcher.Services;
using Evrilia.Windows;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Evrilia.Launcher.Pages;

internal sealed class SettingsPage : LauncherPage
{
    private readonly StackPanel profiles = new() { Spacing = 4 };
    private readonly InfoBar profileStatus = new() { IsClosable = true };
    private readonly LauncherUpdateCard launcherCard;
    private readonly TextBox mirrorDomain = new() { MinWidth = 220, MaxLength = 253 };
    private readonly InfoBar mirrorStatus = new() { IsClosable = true };
    private readonly StackPanel downloadList = new() { Spacing = 8 };
    /// <summary>
    /// Holds one row of controls per download, keyed by Repo with ordinal comparison, so
    /// ShowDownloads updates existing rows in place instead of recreating them.
    /// </summary>
    private readonly Dictionary<string, DownloadRow> downloadRows = new(StringComparer.Ordinal);
    private readonly TextBlock emptyDownloads = Ui.Secondary(Strings.NoDownloads);
    /// <summary>
    /// Assigned by StoreSection while the constructor builds the page, which happens before
    /// ShowDownloads first reads it.
    /// </summary>
    private StackPanel mirrorControls = null!;

    private sealed record DownloadRow(
        StackPanel Container,
        TextBlock Status,
        ProgressBar Progress,
        Button Cancel);

    public SettingsPage(Services.Launcher launcher)
        : base(launcher)
    {
        // Must exist before the page stack below is built, because the card is placed directly in
        // it.
        launcherCard = new LauncherUpdateCard(launcher.Updates);

        StackPanel page = Ui.Stack(28,
            Ui.Title(Strings.Settings),
            ProfilesSection(),
            LanguageSection(),
            AppearanceSection(),
            StoreSection(),
            launcherCard,
            SystemSection());

        Content = Ui.Page(page);

        // Only profile changes are subscribed here. Download changes are first subscribed in
        // Shown.
        launcher.Profiles.Changed += OnProfilesChanged;
        BuildProfiles();
        ShowDownloads();
    }

    /// <summary>
    /// Defers to the UI dispatcher so that BuildProfiles touches controls on the UI thread,
    /// whatever thread raised the event.
    /// </summary>
    private void OnProfilesChanged(object? sender, EventArgs e)
        => DispatcherQueue.TryEnqueue(BuildProfiles);

    private void OnDownloadsChanged(object? sender, EventArgs e)
        => ShowDownloads();

    /// <summary>
    /// Detaches both handlers so a hidden page is not rebuilt. Shown attaches them again.
    /// </summary>
    public override void Hidden()
    {
        Launcher.Profiles.Changed -= OnProfilesChanged;
        Launcher.StoreDownloadsChanged -= OnDownloadsChanged;
    }

    public override void Shown()
    {
        // Each remove before an add means that repeated Shown calls, or the constructor's earlier
        // subscription, leave exactly one handler. Removing a handler that is not attached does
        // nothing.
        Launcher.Profiles.Changed -= OnProfilesChanged;
        Launcher.Profiles.Changed += OnProfilesChanged;
        Launcher.StoreDownloadsChanged -= OnDownloadsChanged;
        Launcher.StoreDownloadsChanged += OnDownloadsChanged;
        // Rebuilds both lists, because events raised while the page was hidden were not handled.
        BuildProfiles();
        ShowDownloads();
    }

    /// Checks for launcher updates.
    public override void Refresh()
        => Launcher.Updates.CheckAsync();

    /// Refreshes the launcher-update card.
    public void ShowLauncherUpdate()
        => launcherCard.Refresh();

    private StackPanel StoreSection()
    {
        mirrorDomain.Header = Strings.MirrorDomain;
        mirrorDomain.Text = Launcher.MirrorDomain;
        mirrorControls = Ui.Stack(8, mirrorDomain, Ui.Row(8,
            Ui.Button(Strings.Save, () => SaveMirror(mirrorDomain.Text)),
            Ui.Button(Strings.RestoreOfficialSource, () => SaveMirror(StoreMirror.OfficialDomain))));

        return Ui.Stack(8,
            Ui.Subtitle(Strings.Store),
            Ui.Card(mirrorControls),
            mirrorStatus,
            Ui.Strong(Strings.DownloadCenter),
            emptyDownloads,
            downloadList);
    }

    private void SaveMirror(string value)
    {
        try
        {
            // A null result means the input is not an acceptable domain. The error is shown and
            // nothing is saved.
            string? domain = StoreMirror.Domain(value);
            if (domain is null)
            {
                mirrorStatus.Severity = InfoBarSeverity.Error;
                mirrorStatus.Message = Strings.MirrorInvalid;
                mirrorStatus.IsOpen = true;
                return;
            }

            Launcher.SetStoreMirror(domain);
            // Shows the value the launcher now reports rather than the raw input.
            mirrorDomain.Text = Launcher.MirrorDomain;
            mirrorStatus.IsOpen = false;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            mirrorStatus.Severity = InfoBarSeverity.Error;
            mirrorStatus.Message = Strings.Error(error);
            mirrorStatus.IsOpen = true;
        }
    }

    /// <summary>
    /// Matches the row controls to the launcher's current downloads. For example, with rows for A
    /// and B and downloads now [B, C], A's row is removed, B's row is updated and a row for C is
    /// appended.
    /// </summary>
    private void ShowDownloads()
    {
        // Takes a snapshot so the loops and the length checks below all see the same list.
        Services.Launcher.StoreDownload[] downloads = Launcher.StoreDownloads.ToArray();

        // Remove rows whose download ended.
        foreach (string repo in downloadRows.Keys.Where(repo => !downloads.Any(d => d.Repo == repo)).ToArray())
        {
            // The key list was copied with ToArray before this loop, because removing from
            // downloadRows while enumerating its Keys would throw.
            downloadList.Children.Remove(downloadRows[repo].Container);
            downloadRows.Remove(repo);
        }

        foreach (Services.Launcher.StoreDownload download in downloads)
        {
            if (!downloadRows.TryGetValue(download.Repo, out DownloadRow? row))
            {
                var status = Ui.Secondary(Strings.Downloading);
                var progress = new ProgressBar { Maximum = 100, Width = 180, HorizontalAlignment = HorizontalAlignment.Left };
                // The lambda keeps this download's Repo, so each Cancel button targets only its
                // own download.
                var cancel = Ui.Button(Strings.CancelDownload, () => Launcher.CancelStoreDownload(download.Repo));
                StackPanel container = Ui.Stack(4, Ui.Strong(download.Name), status, progress, cancel);
                row = new DownloadRow(container, status, progress, cancel);
                downloadRows.Add(download.Repo, row);

                downloadList.Children.Add(container);
            }

            // Cancelling takes precedence over installing when both are set.
            row.Status.Text = download.Cancelling ? Strings.DownloadCancelling : download.Installing ? Strings.Installing : Strings.Downloading;
            row.Progress.IsIndeterminate = download.Fraction is null;
            // A null Fraction gives an indeterminate bar with value 0. A fraction of 0.42 shows as
            // 42 out of the maximum of 100.
            row.Progress.Value = (download.Fraction ?? 0) * 100;
            row.Progress.Visibility = download.Installing || download.Cancelling ? Visibility.Collapsed : Visibility.Visible;
            // Cancel is offered only while the download is plainly downloading.
            row.Cancel.IsEnabled = !download.Installing && !download.Cancelling;
        }

        emptyDownloads.Visibility = downloads.Length == 0 ? Visibility.Visible : Visibility.Collapsed;

        // The mirror text box is a Control and is disabled directly. The buttons sit in a nested
        // StackPanel, so they are disabled through the second check.
        foreach (UIElement child in mirrorControls.Children)
        {
            if (child is Control control)
                control.IsEnabled = downloads.Length == 0;
            if (child is StackPanel actions)
                foreach (Button button in actions.Children.OfType<Button>())
                    button.IsEnabled = downloads.Length == 0;
        }
    }

    private StackPanel ProfilesSection()
    {
        var add = Ui.Button(Strings.NewProfile, () => CreateProfileAsync(), "\uE8FA");
        return Ui.Stack(8, Ui.Subtitle(Strings.Profiles), Ui.Secondary(Strings.ProfilesHelp, "BodyTextBlockStyle"), profileStatus, profiles, add);
    }

    private void BuildProfiles()
    {
        // Rebuilds every card from scratch on each call, so the buttons' lambdas always capture
        // the current Profile objects.
        profiles.Children.Clear();
        string currentId = Launcher.Profile.Id;
        foreach (Profile profile in Launcher.Profiles.List())
        {
            // The current profile gets a badge and no Switch or Delete buttons, so the active
            // profile cannot be switched to or deleted from this list.
            bool current = profile.Id == currentId;

            var name = Ui.Row(8, Ui.Glyph("\uE77B", 16), Ui.Strong(profile.Name, false));
            if (current)
                name.Children.Add(Ui.Badge(Strings.CurrentProfile, true));

            var actions = Ui.Row(8);
            if (!current)
                actions.Children.Add(Ui.Button(Strings.SwitchTo, () => Switch(profile)));
            var rename = Ui.Button(Strings.Rename, () => RenameAsync(profile), "\uE8AC");
            actions.Children.Add(rename);
            if (!current)
                actions.Children.Add(Ui.Button(Strings.Delete, () => DeleteAsync(profile), "\uE74D"));

            var grid = new Grid();
            // The name takes the star column and the actions take the auto column, which keeps the
            // buttons at the right edge of each card.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            name.VerticalAlignment = VerticalAlignment.Center;
            grid.Children.Add(name);
            Grid.SetColumn(actions, 1);
            grid.Children.Add(actions);

            profiles.Children.Add(Ui.Card(grid, 12));
        }
    }

    private void Switch(Profile profile)
    {
        // InvalidOperationException shows its own message. An EvriliaException is formatted through
        // Strings.Error.
        try { Launcher.SwitchProfile(profile.Id); }
        catch (Exception error) when (error is InvalidOperationException or EvriliaException)
            { ShowProfileError(error is EvriliaException known ? Strings.Error(known) : error.Message); }
    }

    private async Task CreateProfileAsync()
    {
        string? name = await Ui.AskAsync(XamlRoot, Strings.NewProfile, Strings.ProfileName, "", Strings.Save);
        // A null answer ends without creating anything.
        if (name is null) return;
        try { Launcher.Profiles.Create(name); }
        catch (EvriliaException error) { ShowProfileError(Strings.Error(error)); }
    }

    private async Task RenameAsync(Profile profile)
    {
        string? name = await Ui.AskAsync(XamlRoot, Strings.Rename, Strings.ProfileName, profile.Name, Strings.Save);
        // Skips the save when the dialog is dismissed or the name is unchanged.
        if (name is null || name == profile.Name) return;
        try
        {
            Launcher.Profiles.Rename(profile.Id, name);
            // When renaming the active profile, refresh the displayed copy too.
            if (profile.Id == Launcher.Profile.Id)
                Launcher.ReloadProfile();
        }
        catch (EvriliaException error) { ShowProfileError(Strings.Error(error)); }
    }

    private async Task DeleteAsync(Profile profile)
    {
        if (!await Ui.ConfirmAsync(XamlRoot, Strings.DeleteProfileTitle(profile.Name), Strings.DeleteProfileBody, Strings.Delete, destructive: true))
            return;
        // Delete runs off the UI thread. Its exceptions are rethrown at the await, so the catch
        // below still handles them.
        try { await Task.Run(() => Launcher.Profiles.Delete(profile.Id)); }
        catch (Exception error) when (error is EvriliaException or IOException or UnauthorizedAccessException)
        { ShowProfileError(Strings.Error(error)); }
    }

    private void ShowProfileError(string message)
    {
        profileStatus.Severity = InfoBarSeverity.Error;
        profileStatus.Message = message;
        profileStatus.IsOpen = true;
    }

    private StackPanel LanguageSection()
    {
        var choices = new RadioButtons();
        Ui.AutomationName(choices, Strings.LanguageHeading);
        // Indexes must line up with the Items added below: index 0 is "system", index 1 is "en",
        // and so on.
        string[] values = ["system", "en", "ja", "zh-CN", "zh-TW"];
        choices.Items.Add(Strings.FollowWindows);
        choices.Items.Add("English");
        choices.Items.Add("日本語");
        choices.Items.Add("简体中文");
        choices.Items.Add("繁體中文");
        // A stored language missing from values gives -1, which Math.Max turns into 0, the Follow
        // Windows choice.
        choices.SelectedIndex = Math.Max(0, Array.IndexOf(values, Launcher.Settings.Language));
        choices.SelectionChanged += (_, _) =>
        {
            // Math.Max maps a cleared selection (-1) to the first value.
            string value = values[Math.Max(0, choices.SelectedIndex)];
            if (value == Launcher.Settings.Language) return;
            // Deferred so the selection handler returns before the settings change and rebuild
            // run.
            DispatcherQueue.TryEnqueue(() => Launcher.ChangeSettings(s => s with { Language = value }, rebuild: true));
        };
        return Ui.Stack(8, Ui.Subtitle(Strings.LanguageHeading), Ui.Card(choices));
    }

    private StackPanel AppearanceSection()
    {
        var choices = new RadioButtons();
        Ui.AutomationName(choices, Strings.Appearance);
        // The order matches the three Items added below, so a selected index maps straight to its
        // ThemeChoice.
        ThemeChoice[] values = [ThemeChoice.System, ThemeChoice.Light, ThemeChoice.Dark];
        choices.Items.Add(Strings.ThemeSystem);
        choices.Items.Add(Strings.ThemeLight);
        choices.Items.Add(Strings.ThemeDark);
        choices.SelectedIndex = Array.IndexOf(values, Launcher.Settings.Theme);
        choices.SelectionChanged += (_, _) =>
        {
            ThemeChoice value = values[Math.Max(0, choices.SelectedIndex)];
            if (value == Launcher.Settings.Theme) return;
            DispatcherQueue.TryEnqueue(() => Launcher.ChangeSettings(s => s with { Theme = value }, rebuild: true));
        };
        return Ui.Stack(8, Ui.Subtitle(Strings.Appearance), Ui.Card(choices));
    }

    private StackPanel SystemSection()
    {
        var autostart = new ToggleSwitch { Header = Strings.StartWithWindows, IsOn = Autostart.Enabled };
        autostart.Toggled += (_, _) =>
        {
            // If Autostart.Set fails with an access, I/O or security error, the switch is reset to
            // the state that Autostart reports.
            try { Autostart.Set(autostart.IsOn); }
            catch (Exception error) when (error is UnauthorizedAccessException or IOException or System.Security.SecurityException)
                { autostart.IsOn = Autostart.Enabled; }
        };

        var dataFolder = new Grid { ColumnSpacing = 16 };
        dataFolder.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        dataFolder.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // Shows the launcher's data root path under the heading. The button beside it opens that
        // same path in Explorer.
        var folderText = Ui.Stack(2, Ui.Strong(Strings.DataFolder), Ui.Secondary(Launcher.Layout.Root, "CaptionTextBlockStyle", false));
        dataFolder.Children.Add(folderText);
        var openFolder = Ui.Button(Strings.OpenFolder, () => Services.Launcher.OpenInExplorer(Launcher.Layout.Root), "\uE838");
        openFolder.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(openFolder, 1);
        dataFolder.Children.Add(openFolder);

        return Ui.Stack(8, Ui.Card(autostart), Ui.Card(dataFolder));
    }
}
