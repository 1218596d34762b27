/*
 * Builds the updates page from two cards laid out by the shared Section helper: one for the
 * launcher's own update and one for the OS image release. The OS card reads Launcher.Flash state
 * when the page is shown and whenever Flash raises ReleaseChanged; it subscribes in Shown and
 * unsubscribes in Hidden. The launcher card reads LauncherUpdates state in its Refresh, which runs
 * once in its constructor and again whenever ShowLauncherUpdate is called. The card does not
 * subscribe to update events itself. Refresh on the page starts both checks and does not await
 * them.
 */
using System;
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Evrilia.Launcher.Services;

namespace Evrilia.Launcher.Pages;

/// <summary>Shows the updates for the launcher itself and for the device's OS image. Two
/// cards share the format:
///
///   * the launcher card for the executable already running;
///   * the OS card for the device image.</summary>
internal sealed class UpdatesPage : LauncherPage
{
    private readonly LauncherUpdateCard launcherCard;
    private readonly Button checkOs;
    private readonly Button openFlash;
    private readonly TextBlock osVersion = Ui.Strong("", wrap: true);
    private readonly TextBlock osStatus = Ui.Secondary("", "CaptionTextBlockStyle", wrap: true);

    public UpdatesPage(Services.Launcher launcher) : base(launcher)
    {
        launcherCard = new LauncherUpdateCard(launcher.Updates);
        // The check is started and not awaited, so the labels change only when ShowOsRelease runs
        // again, either from ReleaseChanged or from the next Shown.
        checkOs      = Ui.Button(Strings.CheckNow, () => launcher.Flash.CheckReleaseAsync(), "\uE895");
        // Switches to the FlashPage obtained under "flash" and selects the official image there;
        // ShowOsRelease shows this button only once a release is known.
        openFlash    = Ui.Button(Strings.OpenFlash, () => Window.Page<FlashPage>("flash").SelectOfficialImage());
        Content      = Ui.Page(Ui.Stack(24, Ui.Title(Strings.Updates), launcherCard,
                           Section(Strings.EvriliaOsForR36S,
                                   Ui.Stack(4, osVersion, osStatus),
                                   openFlash, checkOs)));
    }

    /// <summary>A section has the same two-column form for both products: the version text on the left
    /// and the buttons on the right.</summary>
    internal static StackPanel Section(string title, StackPanel text, Button primary, Button check)
    {
        // The star column takes the remaining width and the auto column fits the buttons, so long
        // version text wraps instead of pushing the buttons out.
        var row = new Grid { ColumnSpacing = 16 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.Children.Add(text);
        var actions = Ui.Row(8, primary, check);
        actions.VerticalAlignment = VerticalAlignment.Center;
        // The text stays in the default column 0, and the buttons go to column 1.
        Grid.SetColumn(actions, 1);
        row.Children.Add(actions);
        return Ui.Stack(8, Ui.Subtitle(title), Ui.Card(row));
    }

    public override void Shown()
    {
        // Removing before adding keeps repeated Shown calls from attaching the handler twice.
        // Removing a handler that is not attached does nothing.
        Launcher.Flash.ReleaseChanged -= OnReleaseChanged;
        Launcher.Flash.ReleaseChanged += OnReleaseChanged;
        ShowOsRelease();
    }

    /// <summary>
    /// Detaching here stops a hidden page from reacting to release changes.
    /// </summary>
    public override void Hidden() => Launcher.Flash.ReleaseChanged -= OnReleaseChanged;

    /// <summary>Checks for launcher and OS updates together.</summary>
    public override void Refresh()
    {
        Launcher.Updates.CheckAsync();
        Launcher.Flash.CheckReleaseAsync();
    }

    private void OnReleaseChanged(object? sender, EventArgs e) => ShowOsRelease();

    private void ShowOsRelease()
    {
        var flash = Launcher.Flash;
        osVersion.Text   = flash.LatestRelease is { } release ? Strings.LatestOsRelease(release.Tag) : "";
        osVersion.Visibility = flash.LatestRelease is null ? Visibility.Collapsed : Visibility.Visible;
        // A running check takes precedence over an earlier failure. For example, with
        // CheckingRelease and ReleaseCheckFailed both true, the text is Checking.
        osStatus.Text    = flash.CheckingRelease ? Strings.Checking : flash.ReleaseCheckFailed ? Strings.OsCheckFailed : "";
        osStatus.Visibility = osStatus.Text.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        // This blocks a second check while one is running.
        checkOs.IsEnabled = !flash.CheckingRelease;
        openFlash.Visibility = flash.LatestRelease is null ? Visibility.Collapsed : Visibility.Visible;
    }

    public void ShowLauncherUpdate() => launcherCard.Refresh();
}

/// <summary>Shows the state of the launcher's own update and its controls.</summary>
internal sealed class LauncherUpdateCard : UserControl
{
    private readonly LauncherUpdates updates;
    private readonly TextBlock launcherText = Ui.Text("", "BodyTextBlockStyle", wrap: true);
    private readonly TextBlock launcherDetail = Ui.Secondary("", "CaptionTextBlockStyle", wrap: true);
    private readonly Button checkLauncher, installLauncher;

    public LauncherUpdateCard(LauncherUpdates updates)
    {
        this.updates = updates;
        checkLauncher   = Ui.Button(Strings.CheckNow, () => updates.CheckAsync(), "\uE895");
        installLauncher = Ui.Button(Strings.InstallUpdate, () => updates.InstallAsync(), null, true);
        Content = UpdatesPage.Section(Strings.LauncherUpdates,
                                      Ui.Stack(4, Ui.Strong(Strings.CurrentVersion(Services.Launcher.Version.ToString()), wrap: true),
                                               launcherText, launcherDetail),
                                      installLauncher, checkLauncher);
        Refresh();
    }

    public void Refresh()
    {
        // The check button is disabled during Checking, Downloading, Verifying, WaitingForFlash
        // and Installing.
        checkLauncher.IsEnabled = updates.State is UpdateState.Idle or UpdateState.Available or UpdateState.Failed;
        // The button also shows in Failed, so a failed install can be retried.
        installLauncher.Visibility = updates.State is UpdateState.Available or UpdateState.Failed
            ? Visibility.Visible : Visibility.Collapsed;
        // The arms are tested in order. Failed with no Available update falls through to the
        // discard arms, where LastCheckFailed is tested before CheckedAt. Downloading formats a
        // Progress of 0.42 as a whole percentage, 42.
        launcherText.Text = updates.State switch
        {
            UpdateState.Checking => Strings.Checking,
            UpdateState.Available or UpdateState.Failed when updates.Available is { } launcher =>
                Strings.NewLauncher(launcher.Version.ToString()),
            UpdateState.Downloading   => $"{Strings.UpdateDownloading} {updates.Progress:P0}",
            UpdateState.Verifying
            or UpdateState.Installing => Strings.UpdateVerifying,
            UpdateState.WaitingForFlash => Strings.UpdateWaitsForFlash,
            _ when updates.LastCheckFailed => Strings.UpdateCheckFailed,
            _ when updates.CheckedAt is not null => Strings.UpToDate,
            _ => ""
        };
        // Release notes appear only in Available and are hidden after a failure.
        var notes = updates.State == UpdateState.Available
            ? updates.Available?.Manifest.NotesIn(Strings.Language) : null;
        var failure = updates.State == UpdateState.Failed ? Strings.UpdateFailed(updates.Failure ?? "") : null;
        var lastChecked = updates.CheckedAt is { } at ? Strings.LastChecked(at) : null;
        // Lines are kept in the order failure, notes, last check, with blank ones dropped. If all
        // three are null the detail is empty.
        launcherDetail.Text = string.Join("\n", new[] { failure, notes, lastChecked }
            .Where(text => !string.IsNullOrWhiteSpace(text)));
    }
}
