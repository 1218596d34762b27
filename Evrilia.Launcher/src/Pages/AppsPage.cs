/*
 * Shows the launcher's installed apps as a list of tiles with a status bar and lets the user
 * import, start, update, favorite and uninstall them. The page rebuilds every tile from scratch
 * through Build whenever the launcher reports a change, when it is shown, and around each update.
 * Tile reads the shared busy set, the runner and the update list at build time, so a tile changes
 * only on the next rebuild. Every async action reports progress and failures through the one
 * shared InfoBar.
 */
using Microsoft.UI.Xaml.Controls.Primitives;

namespace Evrilia.Launcher.Pages;

sealed class AppsPage : LauncherPage
{
    /// <summary>
    /// Set while CheckAsync runs, so a second check started from the button or Refresh returns at
    /// once instead of overlapping.
    /// </summary>
    bool checking;
    readonly StackPanel body = new() { Spacing = 24 };
    readonly InfoBar status = new() { IsClosable = true };
    /// <summary>
    /// Ids of apps with an update in progress. Tile uses it to disable that app's actions and show
    /// a progress ring.
    /// </summary>
    readonly HashSet<string> busy = new(StringComparer.Ordinal);

    public AppsPage(Services.Launcher launcher) : base(launcher)
    {
        var import = Ui.Button(Strings.ImportPackage, () => _ = ImportAsync(), "\uE8E5");
        ToolTipService.SetToolTip(import, "Ctrl+O");

        var check = Ui.Button(Strings.CheckAppUpdates, () => _ = CheckAsync(), "\uE895");
        var top = new Grid();
        top.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        top.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        top.Children.Add(Ui.Title(Strings.Apps));
        var actions = Ui.Row(8, check, import);
        Grid.SetColumn(actions, 1);
        top.Children.Add(actions);

        Content = Ui.Page(Ui.Stack(16, top, status, body));

        // Subscribes here, and Shown re-subscribes, so the list also follows changes made outside
        // this page.
        launcher.AppsChanged += OnAppsChanged;

        Build();
    }

    /// <summary>
    /// The event can arrive on any thread, so the rebuild is queued onto the page's dispatcher,
    /// which owns the controls.
    /// </summary>
    void OnAppsChanged(object? sender, EventArgs e) =>
        DispatcherQueue.TryEnqueue(Build);

    /// <summary>
    /// Unsubscribes so a hidden page stops rebuilding on every change. Shown puts the handler back.
    /// </summary>
    public override void Hidden() => Launcher.AppsChanged -= OnAppsChanged;

    public override void Shown()
    {
        // Removing before adding keeps exactly one subscription, even on the first Shown after the
        // constructor has subscribed. Without this, each change would rebuild the page twice.
        Launcher.AppsChanged -= OnAppsChanged;
        Launcher.AppsChanged += OnAppsChanged;
        Build();
    }

    public override void Refresh() => _ = CheckAsync();

    void Build()
    {
        // Throws away all old tiles, so no per-tile state survives a rebuild. Anything that must
        // persist lives in fields such as busy.
        body.Children.Clear();

        var apps = Launcher.Library.List();
        if (apps.Count == 0)
        {
            body.Children.Add(Ui.Card(Ui.Stack(12,
                Ui.Secondary(Strings.NoApps, "BodyTextBlockStyle"),
                Ui.Row(8,
                    Ui.Button(Strings.GoToStore, () => Window.Navigate("store"), "\uE719", accent: true),
                    Ui.Button(Strings.ImportPackage, () => _ = ImportAsync(), "\uE8E5"))), 24));
            return;
        }

        // Favorites are shown in their own section and again under all apps, so a favorite app
        // gets two tiles.
        var favorites = apps.Where(a => Launcher.IsFavorite(a.Id)).ToList();
        if (favorites.Count > 0) body.Children.Add(Section(Strings.Favorites, favorites));
        body.Children.Add(Section(Strings.AllApps, apps));
    }

    StackPanel Section(string title, IEnumerable<InstalledApp> apps)
    {
        var list = new StackPanel { Spacing = 4 };
        foreach (var app in apps) list.Children.Add(Tile(app));
        return Ui.Stack(8, Ui.Subtitle(title), list);
    }

    /// <summary>
    /// Builds one app row: icon, name with badges, version and origin, then buttons. Every enabled
    /// flag and label is fixed at this moment.
    /// </summary>
    Border Tile(InstalledApp app)
    {
        var manifest = app.Manifest;
        var name = manifest.NameIn(Strings.Language);
        var running = Launcher.Runner.IsRunning(app.Id);
        var update = Launcher.AppUpdates.For(app.Id);
        var inProgress = busy.Contains(app.Id);

        // Passes no icon URI when the app has no icon path or the file is gone.
        var icon = Ui.AppIcon(
            app.IconPath is { } path && File.Exists(path) ? new Uri(path) : null,
            manifest.Color, name, 48);

        var badges = Ui.Row(6);
        if (running) badges.Children.Add(Ui.Badge(Strings.Running, accent: true));
        if (update is not null) badges.Children.Add(Ui.Badge(Strings.UpdateAvailable, accent: true));

        // An app installed from a store repository shows its repository name, for example " ·
        // owner/app". An imported package has no origin and shows the local-package text instead.
        var origin = app.Origin is { } o ? $" · {o.Repo}" : " · " + Strings.LocalPackage;
        var info = Ui.Stack(2,
            Ui.Row(8, Ui.Strong(name), badges),
            Ui.Secondary(Strings.Version(manifest.Version) + origin, "CaptionTextBlockStyle"));
        info.VerticalAlignment = VerticalAlignment.Center;

        // Starting is still allowed while the app runs. Only the label changes, and the button is
        // disabled just while an update is in progress.
        var open = Ui.Button(running ? Strings.Running : Strings.Open, () => Start(app), "\uE768", accent: true);
        open.IsEnabled = !inProgress;

        var favorite = new ToggleButton
        {
            IsChecked = Launcher.IsFavorite(app.Id),
            Content = Ui.Glyph(Launcher.IsFavorite(app.Id) ? "\uE735" : "\uE734"),
        };
        var favoriteName = Launcher.IsFavorite(app.Id) ? Strings.RemoveFavorite : Strings.AddFavorite;
        Ui.AutomationName(favorite, favoriteName);
        ToolTipService.SetToolTip(favorite, favoriteName);
        // The toggle's glyph and tooltip were picked at build time, so they reflect the new state
        // only after the page is rebuilt.
        favorite.Click += (_, _) => Launcher.ToggleFavorite(app.Id);

        var actions = new MenuFlyout();

        if (update is not null)
        {
            var updateItem = new MenuFlyoutItem
            {
                Text = Strings.Update + " (" + update.Version + ")",
                Icon = new FontIcon { Glyph = "\uE896" },
                IsEnabled = !running && !inProgress,
            };
            updateItem.Click += (_, _) => _ = UpdateAsync(app);
            actions.Items.Add(updateItem);
        }

        var openFolderItem = new MenuFlyoutItem
        {
            Text = Strings.OpenFolder,
            Icon = new FontIcon { Glyph = "\uE838" },
        };
        // Opens the current profile's save directory for this app, not the install folder.
        openFolderItem.Click += (_, _) =>
            Services.Launcher.OpenInExplorer(Launcher.Profiles.SaveDirectory(Launcher.Profile.Id, app.Id));
        actions.Items.Add(openFolderItem);

        actions.Items.Add(new MenuFlyoutSeparator());
        var uninstallItem = new MenuFlyoutItem
        {
            Text = Strings.Uninstall,
            Icon = new FontIcon { Glyph = "\uE74D" },
            IsEnabled = !running && !inProgress,
        };
        uninstallItem.Click += (_, _) => _ = UninstallAsync(app, name);
        actions.Items.Add(uninstallItem);

        var more = new Button { Content = Ui.Glyph("\uE712"), Flyout = actions };
        Ui.AutomationName(more, Strings.Details);

        var buttons = Ui.Row(8);
        if (update is not null)
        {
            var updateButton = Ui.Button(Strings.Update, () => _ = UpdateAsync(app), "\uE896");
            updateButton.IsEnabled = !running && !inProgress;
            buttons.Children.Add(updateButton);
        }
        buttons.Children.Add(open);
        buttons.Children.Add(favorite);
        buttons.Children.Add(more);

        // Inserting at index 0 places the ring to the left of the other buttons.
        if (inProgress) buttons.Children.Insert(0, new ProgressRing { IsActive = true, Width = 20, Height = 20 });

        var row = new Grid { ColumnSpacing = 16 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.Children.Add(icon);
        Grid.SetColumn(info, 1);
        row.Children.Add(info);
        Grid.SetColumn(buttons, 2);
        buttons.VerticalAlignment = VerticalAlignment.Center;
        row.Children.Add(buttons);

        row.DoubleTapped += (_, _) => Start(app);

        return Ui.Card(row, 12);
    }

    /// <summary>
    /// Raising AppsChanged after a successful start triggers a rebuild so the running badge and
    /// label appear. A failed start shows its error in the status bar.
    /// </summary>
    void Start(InstalledApp app)
    {
        try
        {
            Launcher.Runner.Start(app);
            Launcher.RaiseAppsChanged();
        }
        catch (Exception e) { Show(InfoBarSeverity.Error, Strings.Error(e)); }
    }

    public async Task ImportAsync()
    {
        var picker = new Microsoft.Windows.Storage.Pickers.FileOpenPicker(Window.AppWindow.Id)
        {
            SuggestedStartLocation = Microsoft.Windows.Storage.Pickers.PickerLocationId.Downloads,
        };
        picker.FileTypeFilter.Add(".gzl");

        // Returns when the picker is cancelled or yields an empty path.
        if (await picker.PickSingleFileAsync() is not { Path.Length: > 0 } file) return;

        Show(InfoBarSeverity.Informational, Strings.Installing);
        try
        {
            // Imported packages are installed with no store origin, which is why their tiles show
            // the local-package text and cannot be updated.
            var app = await Launcher.InstallAsync(file.Path, null);
            Show(InfoBarSeverity.Success, Strings.Installed(app.Manifest.NameIn(Strings.Language)));
        }
        catch (Exception e) { Show(InfoBarSeverity.Error, Strings.Error(e)); }
    }

    async Task CheckAsync()
    {
        if (checking) return;
        checking = true;
        Show(InfoBarSeverity.Informational, Strings.Checking);

        try
        {
            await Launcher.AppUpdates.CheckAsync();
            var count = Launcher.AppUpdates.Count;
            Show(InfoBarSeverity.Success,
                count == 0 ? Strings.AppsUpToDate : Strings.UpdatesFound(count));
        }
        catch (Exception e) { Show(InfoBarSeverity.Error, Strings.Error(e)); }
        finally { checking = false; }
    }

    async Task UpdateAsync(InstalledApp app)
    {
        var update = Launcher.AppUpdates.For(app.Id);
        // Returns quietly when no update package is known or the app has no origin, as with
        // imported packages.
        if (update?.Package is not { } package || app.Origin is not { } origin) return;

        busy.Add(app.Id);
        // Rebuilds at once so the ring and disabled buttons show during the download. The finally
        // block undoes both.
        Build();

        try
        {
            Show(InfoBarSeverity.Informational, Strings.Downloading);
            // Keeps the original repository and takes the update's repository id and tag where
            // present, falling back to the old values.
            var o = new AppOrigin(
                Repo: origin.Repo,
                RepositoryId: update.RepositoryId ?? origin.RepositoryId,
                Tag: update.Tag ?? origin.Tag);

            var result = await Launcher.InstallFromStoreAsync(package, o, app.Manifest.NameIn(Strings.Language));
            Show(InfoBarSeverity.Success, Strings.Installed(result.Manifest.NameIn(Strings.Language) + " " + result.Manifest.Version));
        }
        catch (OperationCanceledException e) when (e is not TaskCanceledException) { Show(InfoBarSeverity.Informational, Strings.DownloadCancelled); }
        catch (Exception e) { Show(InfoBarSeverity.Error, Strings.Error(e)); }
        finally
        {
            busy.Remove(app.Id);
            Build();
        }
    }

    async Task UninstallAsync(InstalledApp app, string name)
    {
        // Nothing is removed unless the user confirms the destructive dialog.
        if (!await Ui.ConfirmAsync(XamlRoot, Strings.UninstallTitle(name), Strings.UninstallBody, Strings.Uninstall, destructive: true))
            return;

        // Only EvriliaException is caught here. Any other exception escapes an awaited task that
        // the click handler discards.
        try { await Launcher.UninstallAsync(app.Id); }
        catch (EvriliaException e) { Show(InfoBarSeverity.Error, Strings.Error(e)); }
    }

    /// <summary>
    /// All messages share one InfoBar, so each call replaces the previous message and reopens the
    /// bar if the user closed it.
    /// </summary>
    void Show(InfoBarSeverity severity, string message)
    {
        status.Severity = severity;
        status.Message = message;
        status.IsOpen = true;
    }
}
