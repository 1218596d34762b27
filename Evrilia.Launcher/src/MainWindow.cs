/*
 * Hosts the launcher's main window, laid out as a title bar row, an update InfoBar row and a
 * NavigationView row that shows pages created on demand and cached by tag. Pages are told when
 * they are shown or hidden. Rebuild discards every cached page and recreates the menu whenever the
 * profile changes, then reopens the current tag. Update state from Launcher.Updates is mirrored
 * into the InfoBar on the UI thread and forwarded to the Updates and Settings pages when they
 * exist. Keyboard accelerators and the tray icon route to Navigate and BringToFront, and closing
 * during a flash only hides the window.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Graphics;
using Windows.System;
using Evrilia.Core;
using Evrilia.Core.Profiles;
using Evrilia.Launcher.Pages;
using Evrilia.Launcher.Services;

namespace Evrilia.Launcher;

internal sealed partial class MainWindow : Window
{
    // The comma key has no named member in VirtualKey.
    private const VirtualKey CommaKey = (VirtualKey)188;

    /// <summary>
    /// Holds one page per tag, created the first time that tag is shown and kept until the next
    /// Rebuild clears the cache.
    /// </summary>
    private readonly Dictionary<string, LauncherPage> pages = [];
    private readonly Grid root = new();
    private readonly NavigationView navigation = new();
    private readonly InfoBar updateBar = new() { IsClosable = true, Margin = new Thickness(16, 0, 16, 8) };
    private readonly Services.Launcher launcher;
    private readonly TrayIcon trayIcon;
    private readonly TextBlock titleText = new();
    /// <summary>
    /// Holds the tag of the page on screen. It survives Rebuild, so the same page is shown again
    /// after rebuilding.
    /// </summary>
    private string current = "apps";
    /// <summary>
    /// Holds the version whose bar the user closed. The bar stays closed for that version but opens
    /// again for any other one.
    /// </summary>
    private SemVersion? dismissedUpdate;

    public MainWindow(Services.Launcher launcher)
    {
        this.launcher = launcher;
        SystemBackdrop = new MicaBackdrop();
        ExtendsContentIntoTitleBar = true;
        AppWindow.TitleBar.PreferredHeightOption = TitleBarHeightOption.Tall;

        var icon = Path.Combine(AppContext.BaseDirectory, "Assets", "evrilia.ico");
        if (File.Exists(icon)) AppWindow.SetIcon(icon);
        if (AppWindow.Presenter is OverlappedPresenter presenter)
        {
            presenter.PreferredMinimumWidth = 720;
            presenter.PreferredMinimumHeight = 520;
        }

        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(48) });
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        // Row 0 is a fixed 48-pixel title bar, row 1 sizes to the InfoBar, and row 2 takes the
        // remaining height.
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        var titleBar = TitleBar();
        root.Children.Add(titleBar);
        Grid.SetRow(updateBar, 1);
        root.Children.Add(updateBar);
        Grid.SetRow(navigation, 2);
        root.Children.Add(navigation);
        Content = root;
        // Content extends into the title bar, so the custom grid is registered as the region that
        // drags the window.
        SetTitleBar(titleBar);

        navigation.PaneDisplayMode = NavigationViewPaneDisplayMode.Auto;
        navigation.IsBackButtonVisible = NavigationViewBackButtonVisible.Collapsed;
        navigation.IsSettingsVisible = false;
        navigation.OpenPaneLength = 260;
        navigation.SelectionChanged += (_, e) =>
        {
            // The tag != current test stops a second Navigate when Navigate itself sets
            // SelectedItem and this event fires again.
            if (e.SelectedItem is NavigationViewItem { Tag: string tag } && tag != current) Navigate(tag);
        };
        navigation.ItemInvoked += (_, e) =>
        {
            // The profile item never becomes selected because SelectsOnInvoked is false. Invoking
            // it only opens settings.
            if (e.InvokedItemContainer is { Tag: "profile" }) Navigate("settings");
        };

        AddAccelerators();
        updateBar.Closed += (_, e) =>
        {
            // Only the close button counts as dismissal. Closing the bar by setting IsOpen to
            // false in ShowUpdate reports a different reason and is ignored here.
            if (e.Reason != InfoBarCloseReason.CloseButton) return;
            dismissedUpdate = launcher.Updates.Available?.Version;
            launcher.Updates.Dismiss();
        };
        // TryEnqueue runs ShowUpdate on this window's dispatcher, whichever thread raised Changed.
        launcher.Updates.Changed += (_, _) => DispatcherQueue.TryEnqueue(ShowUpdate);
        launcher.ProfileChanged += (_, _) => Rebuild();
        trayIcon = new TrayIcon(Handle, () => App.Current?.BringToFront());
        Closed += (_, e) =>
        {
            // Closing the window must never interrupt a flash: hide, stay alive.
            if (launcher.Flash.Busy)
            {
                // Handled cancels the close, and the window is hidden while the tray icon stays
                // alive so the window can be brought back. The tray icon is disposed only on a
                // real close.
                e.Handled = true;
                AppWindow.Hide();
                return;
            }
            trayIcon.Dispose();
        };
        Rebuild();
    }

    public IntPtr Handle => Win32Interop.GetWindowFromWindowId(AppWindow.Id);

    public void Show(bool minimized)
    {
        // A hidden window is centered at the designed 1180x780 before it shows.
        if (!AppWindow.IsVisible)
        {
            // At 144 DPI the scale is 1.5, giving 1770x1170 device pixels. On a 1920x1040 work
            // area at 0,0 the height is clipped to 1040, x becomes (1920-1770)/2 = 75 and y
            // becomes 0.
            var scale = GetDpiForWindow(Handle) / 96.0;   // the AppWindow API is in device pixels
            var work = DisplayArea.GetFromWindowId(AppWindow.Id, DisplayAreaFallback.Primary).WorkArea;
            var width = (int)Math.Min(1180 * scale, work.Width);
            var height = (int)Math.Min(780 * scale, work.Height);
            AppWindow.MoveAndResize(new RectInt32(
                work.X + (work.Width - width) / 2, work.Y + (work.Height - height) / 2, width, height));
        }
        Activate();
        if (AppWindow.Presenter is OverlappedPresenter op)
        {
            // An autostart launch activates and then minimizes. Otherwise a minimized window is
            // restored and focus is forced onto it.
            if (minimized) op.Minimize();
            else if (op.State == OverlappedPresenterState.Minimized) op.Restore();
        }
        if (!minimized) Native.Focus(Handle);
    }

    private Grid TitleBar()
    {
        // The 140 units of right padding keep the title content clear of the caption buttons.
        var bar = new Grid { Padding = new Thickness(16, 0, 140, 0) };   // leave room for the caption buttons
        var icon = new Image { Width = 16, Height = 16, Source = new BitmapImage(new Uri(Path.Combine(AppContext.BaseDirectory, "Assets", "evrilia-32.png"))) };
        titleText.Style = Ui.Resource<Style>("CaptionTextBlockStyle");
        titleText.VerticalAlignment = VerticalAlignment.Center;
        bar.Children.Add(Ui.Row(12, icon, titleText));
        return bar;
    }

    /// <summary>Rebuilds everything that depends on language and theme.</summary>
    private void Rebuild()
    {
        // Each cached page gets the same Hidden call it would get when navigated away from, before
        // it is dropped.
        foreach (var page in pages.Values) page.Hidden();
        pages.Clear();
        Title = titleText.Text = Strings.AppName;
        root.RequestedTheme = launcher.Settings.Theme switch
        {
            ThemeChoice.Light => ElementTheme.Light,
            ThemeChoice.Dark => ElementTheme.Dark,
            _ => ElementTheme.Default,
        };
        AppWindow.TitleBar.PreferredTheme = launcher.Settings.Theme switch
        {
            ThemeChoice.Light => TitleBarTheme.Light,
            ThemeChoice.Dark => TitleBarTheme.Dark,
            _ => TitleBarTheme.UseDefaultAppMode,
        };

        navigation.MenuItems.Clear();
        navigation.MenuItems.Add(Item("apps", Strings.Apps, "\uE71D"));
        navigation.MenuItems.Add(Item("store", Strings.Store, "\uE719"));
        navigation.MenuItems.Add(Item("updates", Strings.Updates, "\uE895"));
        navigation.MenuItems.Add(Item("flash", Strings.Flash, "\uE88E"));
        navigation.MenuItems.Add(Item("logs", Strings.Logs, "\uE9D9"));
        navigation.FooterMenuItems.Clear();
        var profile = Item("profile", launcher.Profile.Name, "\uE77B");
        profile.SelectsOnInvoked = false;
        ToolTipService.SetToolTip(profile, Strings.Profiles);
        navigation.FooterMenuItems.Add(profile);
        navigation.FooterMenuItems.Add(Item("settings", Strings.Settings, "\uE713"));
        // The cache has just been cleared, so this creates a fresh page for the current tag.
        Navigate(current);
        ShowUpdate();
    }

    private static NavigationViewItem Item(string tag, string text, string glyph)
    {
        var item = new NavigationViewItem
        {
            Content = text,
            Tag = tag,
            Icon = new FontIcon { Glyph = glyph },
        };
        Ui.AutomationName(item, text);
        return item;
    }

    public void Navigate(string tag)
    {
        // The previous page is hidden only when the tag changes. Navigating to the same tag just
        // calls Shown again.
        if (pages.TryGetValue(current, out var previous) && current != tag) previous.Hidden();
        current = tag;
        if (!pages.TryGetValue(tag, out var page))
        {
            // Any tag not listed, including "apps", gets an AppsPage, which is cached under that
            // tag.
            page = tag switch
            {
                "store" => new StorePage(launcher),
                "updates" => new UpdatesPage(launcher),
                "flash" => new FlashPage(launcher),
                "logs" => new LogsPage(launcher),
                "settings" => new SettingsPage(launcher),
                _ => new AppsPage(launcher),
            };
            pages[tag] = page;
        }
        navigation.Content = page;
        page.Shown();
        // If no menu or footer item carries the tag, item is null and the selection is cleared.
        var item = navigation.MenuItems.Concat(navigation.FooterMenuItems).OfType<NavigationViewItem>()
            .FirstOrDefault(candidate => candidate.Tag as string == tag);
        if (!ReferenceEquals(navigation.SelectedItem, item)) navigation.SelectedItem = item;
    }

    /// <summary>
    /// Navigate runs first, so the page exists before it is looked up. The cast throws if the tag
    /// maps to a different page type.
    /// </summary>
    public T Page<T>(string tag) where T : LauncherPage { Navigate(tag); return (T)pages[tag]; }

    private void AddAccelerators()
    {
        // Hidden placement keeps the accelerator key hints from appearing as tooltips.
        root.KeyboardAcceleratorPlacementMode = KeyboardAcceleratorPlacementMode.Hidden;
        Accelerator(VirtualKey.Number1, VirtualKeyModifiers.Control, () => Navigate("apps"));
        Accelerator(VirtualKey.Number2, VirtualKeyModifiers.Control, () => Navigate("store"));
        Accelerator(VirtualKey.Number3, VirtualKeyModifiers.Control, () => Navigate("flash"));
        Accelerator(VirtualKey.Number4, VirtualKeyModifiers.Control, () => Navigate("logs"));
        Accelerator(VirtualKey.Number5, VirtualKeyModifiers.Control, () => Navigate("updates"));
        Accelerator(CommaKey, VirtualKeyModifiers.Control, () => Navigate("settings"));
        Accelerator(VirtualKey.F, VirtualKeyModifiers.Control, () =>
        {
            // The current page gets the first chance to focus its search box. If it has none or
            // returns false, the Store page is opened and focused instead.
            if (!pages.TryGetValue(current, out var page) || !page.FocusSearch()) Page<StorePage>("store").FocusSearch();
        });
        Accelerator(VirtualKey.O, VirtualKeyModifiers.Control, () => _ = Page<AppsPage>("apps").ImportAsync());
        // F5 refreshes only the current page, and only if it is cached.
        Accelerator(VirtualKey.F5, VirtualKeyModifiers.None, () => { if (pages.TryGetValue(current, out var p)) p.Refresh(); });
    }

    private void ShowUpdate()
    {
        var updates = launcher.Updates;
        var available = updates.Available;
        // The action button is cleared first, so a state without a button never keeps the button
        // from an earlier state.
        updateBar.ActionButton = null;
        switch (updates.State)
        {
            // When the available version equals the dismissed one, the guard fails, no other case
            // matches Available, and the default case closes the bar.
            case UpdateState.Available when available is not null && available.Version != dismissedUpdate:
                updateBar.Severity = InfoBarSeverity.Informational;
                updateBar.Title = Strings.NewLauncher(available.Version.ToString());
                updateBar.Message = available.Manifest.NotesIn(Strings.Language);
                updateBar.ActionButton = Ui.Button(Strings.InstallUpdate, () => updates.InstallAsync(), accent: true);
                updateBar.IsOpen = true;
                break;
            case UpdateState.Downloading:
                updateBar.Severity = InfoBarSeverity.Informational;
                updateBar.Title = Strings.UpdateDownloading;
                // P0 multiplies by 100 and rounds, so a Progress of 0.425 shows as 43 percent in
                // the current culture's format.
                updateBar.Message = $"{updates.Progress:P0}";
                updateBar.IsOpen = true;
                break;
            case UpdateState.Verifying or UpdateState.Installing:
                updateBar.Severity = InfoBarSeverity.Informational;
                updateBar.Title = Strings.UpdateVerifying;
                updateBar.Message = "";
                updateBar.IsOpen = true;
                break;
            case UpdateState.WaitingForFlash:
                updateBar.Severity = InfoBarSeverity.Warning;
                updateBar.Title = Strings.UpdateWaitsForFlash;
                updateBar.Message = "";
                updateBar.IsOpen = true;
                break;
            case UpdateState.Failed:
                updateBar.Severity = InfoBarSeverity.Error;
                updateBar.Title = Strings.UpdateFailed(updates.Failure ?? "");
                updateBar.Message = "";
                updateBar.ActionButton = Ui.Button(Strings.Retry, () => updates.InstallAsync());
                updateBar.IsOpen = true;
                break;
            default:
                updateBar.IsOpen = false;
                break;
        }
        // Only pages already created are told about the change.
        if (pages.TryGetValue("updates", out var page)) ((UpdatesPage)page).ShowLauncherUpdate();
        if (pages.TryGetValue("settings", out var settingsPage))
            ((SettingsPage)settingsPage).ShowLauncherUpdate();
    }

    private void Accelerator(VirtualKey key, VirtualKeyModifiers modifiers, Action action)
    {
        var accelerator = new KeyboardAccelerator { Key = key, Modifiers = modifiers };
        // Marking the event handled stops the key press from being processed any further once the
        // action has run.
        accelerator.Invoked += (_, e) => { action(); e.Handled = true; };
        root.KeyboardAccelerators.Add(accelerator);
    }

    /// <summary>
    /// Returns the window's DPI, where 96 means 100 percent scaling.
    /// </summary>
    [LibraryImport("user32.dll")]
    private static partial uint GetDpiForWindow(IntPtr window);
}
