/*
 * Shows the store catalogue in one content grid that is swapped between three views: featured
 * shelves, a paged search or catalogue list, and an app detail view. Every load first calls Begin,
 * which cancels the previous load's token, so a late reply from an abandoned request is dropped
 * instead of drawn over the new view. Each Get, Update or Open button sits in a holder that is
 * recorded with its app, so Redraw can rebuild only those buttons when downloads or the installed
 * library change. Failures and install results are reported in one shared InfoBar, and failed
 * loads offer a retry action.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Evrilia.Core;
using Evrilia.Core.Library;
using Evrilia.Core.Store;
using Evrilia.Launcher.Services;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Foundation;
using Windows.System;

namespace Evrilia.Launcher.Pages;

// Browse the catalogue: featured shelves, search, detail, one-click install.
internal sealed class StorePage : LauncherPage
{
    private readonly AutoSuggestBox search = new() { QueryIcon = new SymbolIcon(Symbol.Find), MinWidth = 320 };
    private readonly Grid content = new();
    private readonly InfoBar status = new() { IsClosable = true };
    /// <summary>
    /// Pairs each app with the ContentControl hosting its state button; Fresh empties it whenever
    /// the view is rebuilt.
    /// </summary>
    private readonly List<(StoreEvrilia Evrilia, ContentControl Holder)> holders = new();

    /// <summary>
    /// Source for the load in progress; the next Begin cancels it.
    /// </summary>
    private CancellationTokenSource? loading;
    /// <summary>
    /// Trimmed search text; Refresh and the detail view's Back button use it to choose between the
    /// result list and the featured view.
    /// </summary>
    private string query = "";
    /// <summary>
    /// Set when the list shows the whole catalogue because nothing was featured; it only changes
    /// which empty-list message is shown.
    /// </summary>
    private bool catalogue;
    /// <summary>
    /// Continuation cursor from the last search page; null means no further pages, which hides the
    /// Load more button.
    /// </summary>
    private string? cursor;
    private StackPanel? results;
    private StoreEvrilia? detail;
    private TextBlock? about;
    /// <summary>
    /// Plain text of the detail view's about document, kept so ShowDetail can rebuild the view
    /// without fetching it again.
    /// </summary>
    private string? aboutText;
    /// <summary>
    /// The store client the shown content came from, compared by reference in Shown to detect a
    /// replaced client.
    /// </summary>
    private StoreClient source;


    public StorePage(Services.Launcher launcher) : base(launcher)
    {
        source = launcher.Store;
        search.PlaceholderText = Strings.SearchStore;
        Ui.AutomationName(search, Strings.SearchStore);
        search.QuerySubmitted += (_, e) => Search(e.QueryText);
        search.KeyboardAccelerators.Add(new KeyboardAccelerator { Key = VirtualKey.Escape });
        // Escape clears the box and goes through Search with empty text, which returns to the
        // featured view.
        search.KeyboardAccelerators[0].Invoked += (_, e) => { search.Text = ""; Search(""); e.Handled = true; };

        Grid top = new() { ColumnSpacing = 16 };
        top.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        top.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        top.Children.Add(Ui.Title(Strings.Store));
        Grid.SetColumn(search, 1);
        top.Children.Add(search);

        Content = Ui.Page(Ui.Stack(16, top, status, content));
        // Subscribed here as well as in Shown; Shown removes the handler before adding it, so the
        // page never ends up with two subscriptions.
        launcher.AppsChanged += OnAppsChanged;
        // Not awaited; LoadFeaturedAsync catches its own failures and shows them in the status
        // bar.
        _ = LoadFeaturedAsync();
    }

    /// <summary>
    /// Posts the work to the page's dispatcher queue instead of touching the UI inside the event
    /// itself.
    /// </summary>
    private void OnAppsChanged(object? sender, EventArgs e) => DispatcherQueue.TryEnqueue(() =>
    {
        // The detail view is rebuilt in full because its meta line shows the installed version,
        // while the other views only need their buttons refreshed.
        if (detail is not null) ShowDetail(detail);
        else Redraw();
    });

    private void OnDownloadsChanged(object? sender, EventArgs e) => Redraw();
    public override void Hidden()
    {
        Launcher.AppsChanged -= OnAppsChanged;
        Launcher.StoreDownloadsChanged -= OnDownloadsChanged;
    }

    public override void Shown()
    {
        // Removing before adding keeps exactly one subscription per event however many times Shown
        // runs.
        Launcher.AppsChanged -= OnAppsChanged;
        Launcher.AppsChanged += OnAppsChanged;
        Launcher.StoreDownloadsChanged -= OnDownloadsChanged;
        Launcher.StoreDownloadsChanged += OnDownloadsChanged;

        if (!ReferenceEquals(source, Launcher.Store))
        {
            // The catalogue address was edited: what is on screen belongs to the
            // old one.
            source = Launcher.Store;
            detail = null;
            Refresh();
            return;
        }
        Redraw();
    }

    public override bool FocusSearch() => search.Focus(FocusState.Programmatic);

    /// <summary>
    /// Reloads whichever view is showing: the detail record, the current search, or the featured
    /// shelves.
    /// </summary>
    public override void Refresh()
    {
        if (detail is not null) _ = OpenAsync(detail.Repo);
        else if (query.Length > 0) Search(query);
        else _ = LoadFeaturedAsync();
        catalogue = false;
    }

    // A new load invalidates whatever the old one was doing.
    private CancellationToken Begin()
    {
        // Cancelling rather than waiting means the older request's await throws, and its catch
        // ignores it because its own token reports cancellation.
        loading?.Cancel();
        loading = new CancellationTokenSource();
        // Closes any earlier error so it does not linger over the new view.
        status.IsOpen = false;
        return loading.Token;
    }

    private void Set(UIElement element)
    {
        content.Children.Clear();
        content.Children.Add(element);
    }

    /// <summary>
    /// Dropping old holders stops Redraw from updating buttons that are no longer on screen.
    /// </summary>
    private void Fresh() => holders.Clear();

    private static ProgressRing Spinner() => new()
    { IsActive = true, Width = 32, Height = 32, Margin = new Thickness(0, 48, 0, 48), HorizontalAlignment = HorizontalAlignment.Center };

    /// <summary>
    /// The first hero app gets a large card, any further heroes share one shelf, and every section
    /// becomes a titled shelf.
    /// </summary>
    private async Task LoadFeaturedAsync()
    {
        detail = null;
        query = "";
        CancellationToken token = Begin();
        Set(Spinner());
        try
        {
            // Cancellation is swallowed only when this load's token was cancelled by a newer load;
            // any other exception, including other cancellations, goes to Offline.
            StoreFeatured featured = await Launcher.Store.FeaturedAsync(token);
            Fresh();

            StackPanel page = new() { Spacing = 24 };
            if (featured.Hero.Count > 0) page.Children.Add(Hero(featured.Hero[0]));
            // Example: three hero apps give one Hero card followed by a shelf of the other two.
            if (featured.Hero.Count > 1) page.Children.Add(Shelf(featured.Hero.Skip(1)));
            foreach (StoreSection section in featured.Sections)
                page.Children.Add(Ui.Stack(8, Ui.Subtitle(section.TitleIn(Strings.Language)), Shelf(section.Gizlets)));

            // Nothing featured: show the whole catalogue instead.
            if (page.Children.Count == 0) { ShowList(Strings.AllApps, "", true); return; }
            Set(page);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
        catch (Exception e) { Offline(e, () => _ = LoadFeaturedAsync()); }
    }

    private void Search(string text)
    {
        // Empty or whitespace-only text returns to the featured view instead of running a search.
        query = text.Trim();
        if (query.Length == 0) { _ = LoadFeaturedAsync(); return; }
        ShowList(Strings.Results(query), query, false);
    }


    /// <summary>
    /// Resets the cursor and view state, shows the title over an empty results panel, then starts
    /// the first page.
    /// </summary>
    private void ShowList(string title, string text, bool catalogueMode)
    {
        detail = null;
        cursor = null;
        query = text;
        catalogue = catalogueMode;
        Fresh();
        results = new StackPanel { Spacing = 4 };
        Set(Ui.Stack(8, Ui.Subtitle(title), results));
        _ = MoreAsync();
    }

    /// <summary>
    /// Each call appends at least one page of rows, the spinner staying last so rows are inserted
    /// above it.
    /// </summary>
    private async Task MoreAsync()
    {
        if (results is null) return;
        CancellationToken token = Begin();
        // Rows go to the panel captured here, so a list built by a later ShowList is never filled
        // from this request.
        StackPanel list = results;
        // Removes the previous Load more button before the next page is appended.
        if (list.Children.LastOrDefault() is Button) list.Children.RemoveAt(list.Children.Count - 1);
        ProgressRing spinner = Spinner();
        list.Children.Add(spinner);
        try
        {
            // One page can come back empty while the next has hits.
            int added = 0;
            // Asks for pages of 48 until a page adds rows or the cursor runs out, at most 10 per
            // call; for example, three empty pages followed by one with five hits stop after the
            // fourth request.
            for (int pages = 0; pages < 10; pages++)
            {
                StoreSearch page = await Launcher.Store.SearchAsync(query, cursor, 48, token);
                foreach (StoreEvrilia evrilia in page.Gizlets)
                {
                    list.Children.Insert(list.Children.Count - 1, Row(evrilia));
                    added++;
                }
                cursor = page.NextCursor;
                if (added > 0 || cursor is null) break;
            }
            list.Children.Remove(spinner);
            // After the spinner is removed the panel is empty only if no call has added any row.
            if (list.Children.Count == 0)
                list.Children.Add(Ui.Card(Ui.Text(catalogue ? Strings.NothingForWindows : Strings.NothingFound, "BodyTextBlockStyle", wrap: true), 24));
            // Load more appears only while a cursor remains, including after 10 empty pages.
            if (cursor is not null)
                list.Children.Add(Ui.Button(Strings.LoadMore, () => _ = MoreAsync()));
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
        catch (Exception e) { list.Children.Remove(spinner); Offline(e, () => Search(query)); }
    }


    /// <summary>
    /// Only EvriliaException gets a message; other exceptions show the title alone, and the retry
    /// action reruns the failed load.
    /// </summary>
    private void Offline(Exception e, Action retry)
    {
        status.Severity = InfoBarSeverity.Error;
        status.Title = Strings.StoreOffline;
        status.Message = e is EvriliaException known ? Strings.Error(known) : "";
        status.ActionButton = Ui.Button(Strings.Retry, retry);
        status.IsOpen = true;

        // Keep a spinner from spinning forever when the request itself never
        // returned.
        if (content.Children.FirstOrDefault() is ProgressRing) content.Children.Clear();
    }

    /// <summary>
    /// Cover image in the left column when the app has one, name, description and state button in
    /// the right; without a cover the left column stays empty.
    /// </summary>
    private Border Hero(StoreEvrilia evrilia)
    {
        string name = evrilia.NameIn(Strings.Language);
        Grid row = new Grid { ColumnSpacing = 24 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        if (evrilia.CoverUrl is { } cover)
            row.Children.Add(new Border
            {
                CornerRadius = new CornerRadius(6),
                Child = new Microsoft.UI.Xaml.Controls.Image
                {
                    Source = new BitmapImage(cover) { DecodePixelWidth = 960 },
                    Stretch = Stretch.UniformToFill,
                    MaxHeight = 280,
                },
            });

        StackPanel text = Ui.Stack(8,
            Ui.Title(name),
            Ui.Text(evrilia.DescriptionIn(Strings.Language) ?? "", "BodyTextBlockStyle", wrap: true),
            Ui.Row(8, StateButton(evrilia)));
        text.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(text, 1);
        row.Children.Add(text);

        return Clickable(Ui.Card(row, 16), evrilia);
    }

    /// <summary>
    /// Horizontally scrolling row of fixed 132-wide tiles, each opening the detail view.
    /// </summary>
    private ScrollViewer Shelf(IEnumerable<StoreEvrilia> gizlets)
    {
        StackPanel row = Ui.Row(12);
        foreach (StoreEvrilia evrilia in gizlets)
        {
            string name = evrilia.NameIn(Strings.Language);
            Border tile = Ui.Card(Ui.Stack(8, Ui.AppIcon(evrilia.IconUrl, evrilia.Color, name, 96), Ui.Strong(name), Ui.Secondary(Category(evrilia), "CaptionTextBlockStyle")), 12);
            tile.Width = 132;
            row.Children.Add(Clickable(tile, evrilia));
        }
        return new ScrollViewer
        {
            Content = row,
            HorizontalScrollMode = ScrollMode.Enabled,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollMode = ScrollMode.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Padding = new Thickness(0, 0, 0, 12),
        };
    }

    private StackPanel List(IEnumerable<StoreEvrilia> gizlets)
    {
        StackPanel list = new() { Spacing = 4 };
        foreach (StoreEvrilia evrilia in gizlets) list.Children.Add(Row(evrilia));
        return list;
    }

    /// <summary>
    /// Icon, name with an optional badge, category and description, and the state button in the
    /// right column.
    /// </summary>
    private Border Row(StoreEvrilia evrilia)
    {
        string name = evrilia.NameIn(Strings.Language);
        Grid row = new() { ColumnSpacing = 16 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        row.Children.Add(Ui.AppIcon(evrilia.IconUrl, evrilia.Color, name, 48));

        StackPanel heading = Ui.Row(6);
        // The badge reads Update available when the store version is newer than the installed one,
        // otherwise Installed.
        if (InstalledVersion(evrilia) is { } installed)
            heading.Children.Add(Ui.Badge(AppUpdates.IsNewer(evrilia, installed) ? Strings.UpdateAvailable : Strings.InstalledBadge,
                AppUpdates.IsNewer(evrilia, installed)));
        StackPanel text = Ui.Stack(2,
            Ui.Row(8, Ui.Strong(name), heading),
            Ui.Secondary(Category(evrilia) + " · " + evrilia.DescriptionIn(Strings.Language), "CaptionTextBlockStyle"));
        text.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(text, 1);
        row.Children.Add(text);

        ContentControl holder = StateButton(evrilia);
        Grid.SetColumn(holder, 2);
        row.Children.Add(holder);

        return Clickable(Ui.Card(row, 12), evrilia);
    }

    /// <summary>
    /// Makes the card focusable and lets a tap, Enter or Space open the app's detail view.
    /// </summary>
    private Border Clickable(Border card, StoreEvrilia evrilia)
    {
        card.IsTabStop = true;
        card.UseSystemFocusVisuals = true;
        Ui.AutomationName(card, evrilia.NameIn(Strings.Language));
        card.Tapped += (_, e) =>
        {
            // The Get button lives inside the card, and its click must not also
            // open the detail page.
            if (e.OriginalSource is DependencyObject source && IsInButton(source, card)) return;
            _ = OpenAsync(evrilia.Repo);
        };
        card.KeyDown += (_, e) =>
        {
            if (e.Key is VirtualKey.Enter or VirtualKey.Space) { _ = OpenAsync(evrilia.Repo); e.Handled = true; }
        };
        return card;
    }

    /// <summary>
    /// Walks up from the tapped element and stops at the card, so only buttons inside the card
    /// count.
    /// </summary>
    private static bool IsInButton(DependencyObject element, DependencyObject stop)
    {
        for (DependencyObject? current = element; current is not null && current != stop; current = VisualTreeHelper.GetParent(current))
            if (current is ButtonBase) return true;
        return false;
    }

    /// <summary>
    /// Any category other than exactly "game" is shown as an app.
    /// </summary>
    private static string Category(StoreEvrilia evrilia) => evrilia.Category == "game" ? Strings.Game : Strings.App;

    // What is on disk, if this app was installed from the store. Apps installed
    // from a folder carry no origin, so the same evrilia id on a
    // shared library would still read as installed.
    private string? InstalledVersion(StoreEvrilia evrilia)
    {
        InstalledApp? app = Launcher.Library.Find(evrilia.Id);
        // Repos match ignoring case, so an origin of "Owner/App" matches a store repo "owner/app";
        // a different repo yields null and the card offers Get.
        return app is null || (app.Origin is not null
            && !string.Equals(app.Origin.Repo, evrilia.Repo, StringComparison.OrdinalIgnoreCase))
            ? null : app.Manifest.Version;
    }

    private ContentControl StateButton(StoreEvrilia evrilia)
    {
        ContentControl holder = new() { Content = State(evrilia), IsTabStop = false, VerticalAlignment = VerticalAlignment.Center };
        // Each state button is recorded with its evrilia so Redraw can rebuild just the buttons on
        // download and library changes. Fresh clears the list whenever the content is replaced, so
        // buttons that are no longer shown are not updated.
        holders.Add((evrilia, holder));
        return holder;
    }

    /// <summary>
    /// An active download takes precedence, then an installed copy (Update if the store is newer,
    /// else Open), and otherwise Get.
    /// </summary>
    private FrameworkElement State(StoreEvrilia evrilia)
    {
        Services.Launcher.StoreDownload? busy = Launcher.StoreDownloads.FirstOrDefault(task => task.Repo == evrilia.Repo);
        if (busy is not null)
        {
            if (busy.Cancelling) return Ui.Secondary(Strings.DownloadCancelling, "CaptionTextBlockStyle", wrap: true);
            if (busy.Installing) return Ui.Secondary(Strings.Installing, "CaptionTextBlockStyle", wrap: true);
            // A known fraction of 0.4 shows 40; a null fraction shows an indeterminate bar.
            return new ProgressBar { Value = (busy.Fraction ?? 0) * 100, Width = 120, IsIndeterminate = busy.Fraction is null };
        }
        if (InstalledVersion(evrilia) is { } version)
            return AppUpdates.IsNewer(evrilia, version)
                ? Ui.Button(Strings.Update, () => _ = InstallAsync(evrilia), glyph: "\uE896", accent: true)
                : Ui.Button(Strings.Open, () =>
                {
                    // Looked up again at click time, so an app removed since the button was built
                    // does nothing.
                    if (Launcher.Library.Find(evrilia.Id) is { } app)
                        try
                        {
                            Launcher.Runner.Start(app);
                        }
                        catch (Exception e)
                        {
                            Error(e);
                        }
                }, glyph: "\uE768");

        return Ui.Button(Strings.Get, () => _ = InstallAsync(evrilia), glyph: "\uE896", accent: true);
    }

    /// <summary>
    /// Success replaces the status with an Open action for the installed app; failures fall to
    /// Error.
    /// </summary>
    private async Task InstallAsync(StoreEvrilia evrilia)
    {
        try
        {
            // The button's own look is not changed here; it changes only when Redraw rebuilds the
            // holders.
            InstalledApp app = await Launcher.InstallFromStoreAsync(evrilia);
            status.Severity = InfoBarSeverity.Success;
            status.Title = Strings.Installed(app.Manifest.NameIn(Strings.Language));
            status.Message = "";
            status.ActionButton = Ui.Button(Strings.Open, () =>
            {
                try { Launcher.Runner.Start(app); }
                catch (Exception e) { Error(e); }
            });
            status.IsOpen = true;
        }
        catch (OperationCanceledException cancel) when (cancel is not TaskCanceledException)
        {
            status.Severity = InfoBarSeverity.Informational;
            status.Title = Strings.DownloadCancelled;
            status.Message = "";
            status.ActionButton = null;
            status.IsOpen = true;
        }
        catch (Exception e)
        {
            Error(e);
        }
    }

    private void Redraw()
    {
        // Replaces only each holder's content, leaving cards and scroll positions untouched.
        foreach ((StoreEvrilia evrilia, ContentControl holder) in holders) holder.Content = State(evrilia);
    }

    private void Error(Exception e)
    {
        status.Severity = InfoBarSeverity.Error;
        status.Title = Strings.Error(e);
        status.Message = "";
        status.ActionButton = null;
        status.IsOpen = true;
    }

    /// <summary>
    /// Fetches the full record by repo before showing it, keeping the spinner up meanwhile.
    /// </summary>
    private async Task OpenAsync(string repo)
    {
        CancellationToken token = Begin();
        Set(Spinner());
        try
        {
            StoreEvrilia evrilia = await Launcher.Store.EvriliaAsync(repo, token);
            detail = evrilia;
            // Cleared so the previous app's about text is not shown for this one.
            aboutText = null;
            ShowDetail(evrilia);
            // Shares the load's token, so leaving the detail view cancels the about fetch too.
            if (evrilia.AboutUrls.Count > 0) _ = LoadAboutAsync(evrilia, token);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
        catch (Exception e) { Offline(e, () => _ = OpenAsync(repo)); }
    }

    private void ShowDetail(StoreEvrilia evrilia)
    {
        Fresh();
        string name = evrilia.NameIn(Strings.Language);

        // Back returns to the result list when a query is set, otherwise to the featured view.
        Button back = Ui.Button(Strings.Back, () => { detail = null; if (query.Length > 0) Search(query); else _ = LoadFeaturedAsync(); }, glyph: "\uE72B");
        back.KeyboardAccelerators.Add(new KeyboardAccelerator { Key = VirtualKey.Left, Modifiers = VirtualKeyModifiers.Menu });
        // Alt+Left and Backspace also trigger Back.
        back.KeyboardAccelerators.Add(new KeyboardAccelerator { Key = VirtualKey.Back });

        Grid head = new() { ColumnSpacing = 20 };
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        head.Children.Add(Ui.AppIcon(evrilia.IconUrl, evrilia.Color, name, 112));

        string? installed = InstalledVersion(evrilia);
        // The version reads "?" when the store gives none, and the installed version is appended
        // only when InstalledVersion finds one.
        string meta = Category(evrilia) + " · " + Strings.Version(evrilia.Version ?? "?")
            + (installed is null ? "" : " · " + Strings.InstalledBadge + " " + installed);
        StackPanel info = Ui.Stack(6, Ui.Title(name), Ui.Secondary(meta, wrap: true),
            Ui.Text(evrilia.DescriptionIn(Strings.Language) ?? "", wrap: true), Ui.Row(8, StateButton(evrilia)));
        Grid.SetColumn(info, 1);
        head.Children.Add(info);

        StackPanel page = Ui.Stack(24, back, head);

        if (evrilia.Screenshots.Count > 0)
        {
            StackPanel shots = Ui.Row(12);
            foreach (Uri uri in evrilia.Screenshots)
                shots.Children.Add(new Border
                {
                    CornerRadius = new CornerRadius(6),
                    Child = new Microsoft.UI.Xaml.Controls.Image { Source = new BitmapImage(uri) { DecodePixelWidth = 640 }, Height = 240, Stretch = Stretch.Uniform },
                });
            page.Children.Add(Ui.Stack(8, Ui.Subtitle(Strings.Screenshots),
                new ScrollViewer
                {
                    Content = shots,
                    HorizontalScrollMode = ScrollMode.Enabled,
                    HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
                    VerticalScrollMode = ScrollMode.Disabled,
                    VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
                    Padding = new Thickness(0, 0, 0, 12),
                }));
        }

        // A new text block is made on every rebuild and filled from the cached text;
        // LoadAboutAsync writes to whichever block the field holds.
        about = Ui.Text(aboutText ?? "", wrap: true);
        if (evrilia.AboutUrls.Count > 0) page.Children.Add(Ui.Card(about, 20));

        if (evrilia.Controls.Count > 0)
        {
            StackPanel table = new() { Spacing = 6 };
            foreach (StoreControl control in evrilia.Controls)
            {
                // Uses the action text for the UI language when present, otherwise the default
                // text.
                string action = control.Actions.TryGetValue(Strings.Language, out string? local) ? local : control.Action;
                table.Children.Add(Ui.Row(12, Ui.Badge(control.Button.ToUpperInvariant()), Ui.Text(action, wrap: true)));
            }
            page.Children.Add(Ui.Stack(8, Ui.Subtitle(Strings.Controls), Ui.Card(table, 16)));
        }

        StackPanel details = new() { Spacing = 6 };
        if (evrilia.Owner is { } owner) details.Children.Add(Ui.Row(8, Ui.Strong(Strings.Developer, true), Ui.Text(owner, wrap: true)));
        if (evrilia.License is { } license) details.Children.Add(Ui.Row(8, Ui.Strong(Strings.License, true), Ui.Text(license, wrap: true)));
        if (evrilia.ShareUrl is { } share) details.Children.Add(new HyperlinkButton { Content = Strings.ViewOnWeb, NavigateUri = share, Padding = new Thickness(0) });
        // The Details card is added even when it has no rows.
        page.Children.Add(Ui.Stack(8, Ui.Subtitle(Strings.Details), Ui.Card(details, 16)));

        Set(page);
    }

    private async Task LoadAboutAsync(StoreEvrilia evrilia, CancellationToken token)
    {
        // Picks the about document in the UI language, else "en", else the first listed; for
        // example, with only "de" and "fr" and UI language "it", the "de" or "fr" entry comes from
        // the dictionary's first value.
        Uri uri = evrilia.AboutUrls.TryGetValue(Strings.Language, out Uri? chosen) ? chosen
            : evrilia.AboutUrls.GetValueOrDefault("en") ?? evrilia.AboutUrls.Values.First();
        try
        {
            // Network failures and cancellation are swallowed, leaving the about card blank.
            aboutText = Plain(await Launcher.Http.GetStringAsync(uri, token));
            // Written only if the detail view still shows the same app, since the user may have
            // moved on while the fetch ran.
            if (about is not null && detail?.Repo == evrilia.Repo) about.Text = aboutText;
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException) { }
    }

    // Markdown reduced to bare text.
    private static string Plain(string markdown)
    {
        // Per line: strip leading '#', spaces and '>', turn links and images into their label,
        // drop bold markers and backticks, then turn a leading -, * or + into a bullet; "## See
        // [docs](u) **now**" becomes "See docs now".
        IEnumerable<string> lines = markdown.Replace("\r", "").Split('\n').Select(line =>
            Regex.Replace(Regex.Replace(line.TrimStart('#', ' ', '>'), @"!?\[([^\]]*)\]\([^)]*\)", "$1")
                .Replace("**", "").Replace("__", "").Replace("`", ""), @"^\s*[-*+]\s+", "• "));
        // Lines are joined with '\n' because carriage returns were removed first, and blank edges
        // are trimmed.
        return string.Join('\n', lines).Trim();
    }
}
