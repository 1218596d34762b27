/*
 * Lists the attached cards, lets the operator pick the official or a local image, and writes it to
 * the chosen card after a typed confirmation. Shown subscribes to release changes and starts a
 * two-second timer that calls ListAsync, which redraws the card list only when the set of disks
 * actually changes. Update derives every button's state from the shared fields selected,
 * localImage and running. WriteAsync prepares the image, finds the shown disk again, asks
 * ConfirmAsync, checks the disk once more and hands it to Launcher.Flash, while a non-null running
 * blocks other writes and release relabelling. Hidden undoes what Shown set up.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Evrilia.Core;
using Evrilia.Core.Flash;
using Evrilia.Launcher.Services;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.Windows.Storage.Pickers;

namespace Evrilia.Launcher.Pages;

/// The guided card writing page: choose a card and an image, confirm by
/// typing the disk's name, then write and verify.
internal sealed class FlashPage : LauncherPage
{
    /// <summary>
    /// Update expects each entry to be a Border whose Child is the card's RadioButton; a different
    /// wrapper would leave the radio buttons enabled during a write.
    /// </summary>
    private readonly StackPanel cards = new() { Spacing = 4 };

    /// <summary>
    /// Index 0 is the official image and index 1 is a local file; Official, BrowseAsync and
    /// SelectOfficialImage rely on that order.
    /// </summary>
    private readonly RadioButtons imageChoice = new();
    private readonly TextBlock localName = Ui.Secondary(Strings.NoFileChosen, "CaptionTextBlockStyle");
    private readonly Button writeButton;
    private readonly Button updateButton;
    private readonly Button cancelButton;
    private readonly ProgressBar progress = new() { Visibility = Visibility.Collapsed };
    private readonly TextBlock progressText = Ui.Text("", "BodyTextBlockStyle");
    private readonly InfoBar status = new() { IsClosable = true };
    private readonly DispatcherQueueTimer timer;

    /// <summary>
    /// The previous listing, compared against each new one to decide whether to redraw;
    /// WriteAsync's finally empties it so the next listing always redraws.
    /// </summary>
    private IReadOnlyList<DiskInfo> disks = Array.Empty<DiskInfo>();
    private DiskInfo? selected;
    private string? localImage;
    private OsRelease? release;
    /// <summary>
    /// Non-null from the start of WriteAsync until its finally, so it is both the busy flag and the
    /// source the Cancel button signals.
    /// </summary>
    private CancellationTokenSource? running;
    /// <summary>
    /// Re-entry guard for ListAsync, set before its first await.
    /// </summary>
    private bool listing;

    public FlashPage(Services.Launcher launcher) : base(launcher)
    {
        imageChoice.Items.Add(Strings.OfficialImage);
        imageChoice.Items.Add(Strings.LocalImage);
        imageChoice.SelectedIndex = 0;
        Ui.AutomationName(imageChoice, Strings.ChooseImage);
        // Readiness depends on the choice, since a local file is required only at index 1.
        imageChoice.SelectionChanged += (_, _) => Update();

        var browse = Ui.Button(Strings.Browse, () => BrowseAsync(), glyph: "\uE8E5");
        writeButton = Ui.Button(Strings.WriteCard, () => WriteAsync(keepData: false), glyph: "\uE88E");
        updateButton = Ui.Button(Strings.UpdateCard, () => WriteAsync(keepData: true), accent: true);
        // Only signals the token; the writing stage disables this button, so from then on it can
        // no longer be pressed.
        cancelButton = Ui.Button(Strings.Cancel, () => running?.Cancel());
        cancelButton.Visibility = Visibility.Collapsed;
        var heading = new Grid();
        heading.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        heading.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        heading.Children.Add(Ui.Subtitle(Strings.ChooseCard));
        var refresh = Ui.Button(Strings.Refresh, () => ListAsync(), glyph: "\uE72C");
        Grid.SetColumn(refresh, 1);
        heading.Children.Add(refresh);

        Content = Ui.Page(Ui.Stack(24,
            Ui.Stack(4, Ui.Title(Strings.Flash), Ui.Secondary(Strings.FlashIntro)),

            Ui.Stack(8, heading, cards),

            Ui.Stack(8,
                Ui.Subtitle(Strings.ChooseImage),
                Ui.Card(Ui.Stack(8, imageChoice, Ui.Row(12, browse, localName)))),

            status,
            Ui.Stack(8, progressText, progress),

            Ui.Row(8, updateButton, writeButton, cancelButton)));

        // A DispatcherQueue timer ticks on the UI thread, so ListAsync and the fields it touches
        // stay on that thread without locks.
        timer = DispatcherQueue.CreateTimer();
        timer.Interval = TimeSpan.FromSeconds(2);
        timer.IsRepeating = true;
        // The task is discarded; ListAsync catches and logs its own exceptions.
        timer.Tick += (_, _) => _ = ListAsync();
        Update();
    }

    public override void Shown()
    {
        // Removing before adding keeps repeated Shown calls from stacking handlers.
        Launcher.Flash.ReleaseChanged -= OnReleaseChanged;
        Launcher.Flash.ReleaseChanged += OnReleaseChanged;
        // Picks up a release that arrived while the page was hidden.
        ShowRelease();
        timer.Start();
        _ = ListAsync();
    }

    public override void Hidden()
    {
        Launcher.Flash.ReleaseChanged -= OnReleaseChanged;
        timer.Stop();
    }
    public override void Refresh() => _ = ListAsync();

    private bool Official => imageChoice.SelectedIndex == 0;

    private void OnReleaseChanged(object? sender, EventArgs e) => ShowRelease();

    private void ShowRelease()
    {
        // Skipped during a write, so the option label cannot change under it; WriteAsync's finally
        // calls this again to catch up. Equal releases are also skipped, avoiding a needless
        // relabel.
        if (running != null || Launcher.Flash.LatestRelease is not { } latest || latest == release)
        {
            return;
        }

        release = latest;
        // The selection is put back after the label is replaced, so a chosen local image stays
        // chosen.
        var keep = imageChoice.SelectedIndex;
        imageChoice.Items[0] = Strings.OfficialImageVersion(latest.Tag);
        imageChoice.SelectedIndex = keep;
    }

    /// Pre-select the official image unless a write is running.
    public void SelectOfficialImage()
    {
        if (running == null)
        {
            imageChoice.SelectedIndex = 0;
        }
    }

    private async Task ListAsync()
    {
        // Also skipped while Launcher.Flash reports busy.
        if (listing || Launcher.Flash.Busy)
        {
            return;   // the refresh timer overlaps a listing or the launcher's
        }             // own interrogation; never run two at once
        listing = true;
        try
        {
            // Example: two cards listed as before with unchanged identities and volume names means
            // an early return and no redraw; renaming one card's volume breaks the match and the
            // list is rebuilt.
            var fresh = await FlashSession.CardsAsync();
            // nothing to redraw: reinterrogating must not yank a radio button
            // out from under someone mid-click. Volume names count too — a
            // card can be renamed and stay the same disk.
            if (fresh.Count == disks.Count &&
                fresh.Zip(disks).All(p => DiskIdentity.Of(p.First).SameAs(DiskIdentity.Of(p.Second)) &&
                    p.First.VolumeNames == p.Second.VolumeNames))
            {
                return;
            }

            disks = fresh;
            // keep the selection if it is still there, else take the first card
            selected = selected == null
                ? null
                : fresh.FirstOrDefault(d => DiskIdentity.Of(d).SameAs(DiskIdentity.Of(selected)));
            // A vanished selection becomes null and is replaced by the first card; an empty
            // listing leaves null, which disables writing.
            selected ??= fresh.Count > 0 ? fresh[0] : null;
            BuildCards();
        }
        catch (Exception exception)
        {
            // Listing failures are only logged; finally still clears the flag so the next tick can
            // retry.
            App.Log(exception);
        }
        finally
        {
            listing = false;
            // Runs even after the early return, keeping button state current.
            Update();
        }
    }

    private void BuildCards()
    {
        // Clearing drops the old radio buttons together with their Checked handlers.
        cards.Children.Clear();
        if (disks.Count == 0)
        {
            cards.Children.Add(Ui.Card(Ui.Row(12, Ui.Glyph("\uE88E", 20), Ui.Text(Strings.NoCards, "BodyTextBlockStyle")), 20));
            return;
        }

        foreach (var disk in disks)
        {
            // Checked state is matched by identity, not by object reference.
            var radio = new RadioButton
            {
                GroupName = "card",
                IsChecked = selected != null && DiskIdentity.Of(disk).SameAs(DiskIdentity.Of(selected)),
                Content = Describe(disk),
                HorizontalAlignment = HorizontalAlignment.Stretch,
            };
            Ui.AutomationName(radio, $"{Strings.Disk(disk.Number)} {disk.Reader} {Strings.Size(disk.Size)}");
            // Stores this listing's DiskInfo, so WriteAsync starts from what the operator saw.
            radio.Checked += (_, _) => { selected = disk; Update(); };
            cards.Children.Add(Ui.Card(radio, 12));
        }
    }

    /// <summary>
    /// Shared by the card list and the confirmation dialog, so both show the same description and
    /// badges.
    /// </summary>
    private static StackPanel Describe(DiskInfo disk)
    {
        var line = Ui.Row(8,
            Ui.Strong(Strings.Disk(disk.Number) + " · " + Strings.Size(disk.Size), false),
            Ui.Secondary(disk.Reader, "BodyTextBlockStyle", false));
        // A null or empty volume name shows a placeholder instead.
        var panel = Ui.Stack(4, line, Ui.Secondary(disk.VolumeNames is { Length: > 0 } v ? v : Strings.NoVolumeName, "CaptionTextBlockStyle", false));

        var badges = Ui.Row(6);
        if (disk.HasEvriliaOs)
        {
            badges.Children.Add(Ui.Badge(Strings.HasEvrilia));
        }

        if (disk.LooksLikeStockCard)
        {
            badges.Children.Add(Ui.Badge(Strings.StockCard));
        }

        // Same DiskRules.LargeCard threshold as the warning in ConfirmAsync.
        if (disk.Size > DiskRules.LargeCard)
        {
            badges.Children.Add(Ui.Badge(Strings.LargeDisk, accent: true));
        }

        if (badges.Children.Count > 0)
        {
            panel.Children.Add(badges);
        }

        return panel;
    }

    /// <summary>
    /// Example: local image chosen with no file picked gives ready false, so both write buttons are
    /// disabled and the label reads NoFileChosen; with the official image the label is blank.
    /// </summary>
    private void Update()
    {
        var busy = running != null;
        localName.Text = localImage == null
            ? (Official ? "" : Strings.NoFileChosen)
            : System.IO.Path.GetFileName(localImage);

        var ready = selected != null && (Official || localImage != null);
        writeButton.IsEnabled = ready && !busy;
        // Only cards that already carry Evrilia OS offer an update; WriteAsync repeats this check.
        updateButton.Visibility = selected?.HasEvriliaOs == true ? Visibility.Visible : Visibility.Collapsed;
        updateButton.IsEnabled = ready && !busy;
        // One chained assignment disables both the image choice and clicks on the card list during
        // a write.
        imageChoice.IsEnabled = cards.IsHitTestVisible = !busy;
        // and the radio buttons themselves: IsHitTestVisible does not take
        // them out of a keyboard's TAB order, so a new card could otherwise
        // be chosen mid-write.
        foreach (var item in cards.Children.OfType<Border>())
        {
            if (item.Child is RadioButton radio)
            {
                radio.IsEnabled = !busy;
            }
        }

        cancelButton.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
    }

    private async Task BrowseAsync()
    {
        // The picker is tied to the page's window through its AppWindow id.
        var picker = new FileOpenPicker(Window.AppWindow.Id)
        {
            SuggestedStartLocation = PickerLocationId.Downloads,
            FileTypeFilter = { ".img", ".gz" },
        };

        // A cancelled pick, or one without a path, leaves the current file and choice unchanged.
        if (await picker.PickSingleFileAsync() is { Path: { Length: > 0 } path })
        {
            localImage = path;
            // Switching to the local option also raises SelectionChanged, which calls Update.
            imageChoice.SelectedIndex = 1;
            Update();
        }
    }

    /// <summary>
    /// A null fraction shows an indeterminate bar; otherwise a fraction from 0 to 1 is scaled, so
    /// 0.42 sets Value to 42.
    /// </summary>
    private void Report(string text, double? fraction)
    {
        progressText.Text = text;
        progress.Visibility = Visibility.Visible;
        progress.IsIndeterminate = fraction == null;
        if (fraction is { } f)
        {
            progress.Value = f * 100;
        }
    }

    private void Show(InfoBarSeverity severity, string message)
    {
        status.Severity = severity;
        status.Message = message;
        status.IsOpen = true;
    }

    private async Task WriteAsync(bool keepData)
    {
        // Returns quietly with no card, a write already running, local chosen without a file, or
        // an update asked of a card without Evrilia OS.
        if (selected is not { } chosen || running != null || (!Official && localImage == null) || (keepData && !chosen.HasEvriliaOs))
        {
            return;
        }

        // The identity that was shown: a card renumbered while downloading
        // or unpacking does not carry on into the write.
        var shown = DiskIdentity.Of(chosen);
        // The choice and path are captured before any await, so later UI changes do not affect
        // this write.
        var official = Official;
        var source = localImage;
        running = new CancellationTokenSource();
        var token = running.Token;
        status.IsOpen = false;
        // Stopping the timer keeps periodic listings from redrawing the cards mid-write.
        timer.Stop();
        Update();
        App.Log($"Flash: preparing {(official ? "official" : "local")} image for disk {shown.Number}.");

        try
        {
            Report(Strings.PreparingImage, null);
            // The stage text is ignored; only the fraction is reported, under one fixed heading.
            var stage = new Progress<(string Text, double Fraction)>(p =>
                Report(Strings.PreparingImage, p.Fraction));
            CardImage image;
            if (official)
            {
                // Uses the release already shown when there is one, otherwise asks for the latest.
                var latest = release ?? await Launcher.Flash.Images.LatestAsync(token);
                App.Log("Flash: Evrilia OS " + latest.Tag + ".");
                image = await Launcher.Flash.Images.DownloadAsync(latest, stage, token);
            }
            else
            {
                image = await Launcher.Flash.Images.LocalAsync(source!, stage, token);
            }

            // The disk is found again by identity, not number, because its number can change while
            // the image is prepared.
            var now = (await FlashSession.CardsAsync()).FirstOrDefault(d => DiskIdentity.Of(d).SameAs(shown));
            if (now == null)
            {
                throw new EvriliaException(EvriliaError.DiskGone, "before confirmation");
            }
            // Any non-null refusal aborts before the dialog; the error carries the image size.
            if (DiskRules.Refusal(now, image.Size) != null)
            {
                throw new EvriliaException(EvriliaError.DiskRefused, $"{image.Size} bytes");
            }

            progress.Visibility = Visibility.Collapsed;
            progressText.Text = "";
            // Declining becomes a cancellation carrying NothingWritten, handled by the
            // cancellation catch below.
            if (!await ConfirmAsync(now, keepData))
            {
                throw new OperationCanceledException(Strings.NothingWritten);
            }

            // and check again between the dialog and the write
            var confirmed = DiskIdentity.Of(now);
            // Looked up by number, then compared by identity, which catches a different card that
            // has taken the same number.
            var current = (await FlashSession.CardsAsync()).FirstOrDefault(d => d.Number == now.Number);
            if (current == null || !DiskIdentity.Of(current).SameAs(confirmed))
            {
                App.Log("Flash: card changed after confirmation.");
                Show(InfoBarSeverity.Warning, Strings.CardChanged);
                // Returns without an error; finally still resets the page.
                return;
            }

            App.Log($"Flash: confirmed disk {confirmed.Number}, image size {image.Size} bytes, keep data: {keepData}.");

            // Progress and permission callbacks are posted to the dispatcher queue so Report
            // touches controls on the UI thread.
            await Launcher.Flash.WriteAsync(confirmed, image, keepData, flashEvent => DispatcherQueue.TryEnqueue(() =>
            {
                // A zero Total gives an indeterminate bar; 512 MiB done of 2 GiB gives 0.25.
                var fraction = flashEvent.Total > 0 ? (double?)flashEvent.Done / flashEvent.Total : null;
                switch (flashEvent.Stage)
                {
                    case FlashStage.Checking:
                        Report(Strings.StageChecking, fraction);
                        break;
                    case FlashStage.Writing:
                        Report($"{Strings.StageWriting} {Strings.Size(flashEvent.Done)} / {Strings.Size(flashEvent.Total)}", fraction);
                        cancelButton.IsEnabled = false;   // too late to stop safely
                        break;
                    case FlashStage.Verifying:
                        Report($"{Strings.StageVerifying} {Strings.Size(flashEvent.Done)} / {Strings.Size(flashEvent.Total)}", fraction);
                        break;
                }
            }), () => DispatcherQueue.TryEnqueue(() => Report(Strings.AskingPermission, null)), token);

            progress.Visibility = Visibility.Collapsed;
            progressText.Text = "";
            App.Log("Flash: card written and verified.");
            Show(InfoBarSeverity.Success, keepData ? Strings.CardUpdated : Strings.FlashDone);
        }
        catch (OperationCanceledException cancelled)
        {
            App.Log("Flash: cancelled or permission denied.");
            progress.Visibility = Visibility.Collapsed;
            progressText.Text = "";
            // A cancellation with no message or the default one shows NothingWritten; any custom
            // message is shown as it is.
            Show(InfoBarSeverity.Warning, string.IsNullOrEmpty(cancelled.Message) || cancelled.Message == new OperationCanceledException().Message ? Strings.NothingWritten : cancelled.Message);
        }
        catch (Exception exception)
        {
            // The wrapped exception is only logged; the operator sees Strings.Error of the
            // original.
            App.Log(new InvalidOperationException("Flash failed.", exception));
            progress.Visibility = Visibility.Collapsed;
            progressText.Text = "";
            Show(InfoBarSeverity.Error, keepData ? Strings.CardUpdateFailed(Strings.Error(exception)) : Strings.FlashFailed(Strings.Error(exception)));
        }
        finally
        {
            // running is cleared before ShowRelease, which would otherwise return at once and
            // never apply a release that arrived during the write.
            running.Dispose();
            running = null;
            ShowRelease();
            cancelButton.IsEnabled = true;
            disks = Array.Empty<DiskInfo>();   // force the next listing to redraw
            timer.Start();
            // Lists right away instead of waiting for the next tick.
            _ = ListAsync();
            Update();
        }
    }

    /// <summary>Asks the operator to confirm by typing the disk's name.</summary>
    private async Task<bool> ConfirmAsync(DiskInfo disk, bool keepData)
    {
        // This name must be typed; trimming and case are ignored, so " disk 3 " matches "Disk 3".
        var name = Strings.Disk(disk.Number);
        var typed = new TextBox { Header = Strings.TypeToConfirm(name), PlaceholderText = name };
        var stack = Ui.Stack(12,
            Ui.Text(keepData ? Strings.UpdateCardBody : Strings.EraseBody, "BodyTextBlockStyle"),
            Ui.Card(Describe(disk), 12));
        if (disk.Size > DiskRules.LargeCard)
        {
            stack.Children.Add(new InfoBar
            {
                Severity = InfoBarSeverity.Warning,
                Message = Strings.LargeDisk,
                IsOpen = true,
                IsClosable = false,
            });
        }

        // The stock-card warning appears only for an erase, not an update.
        if (!keepData && disk.LooksLikeStockCard)
        {
            stack.Children.Add(new InfoBar
            {
                Severity = InfoBarSeverity.Warning,
                Message = Strings.StockCard,
                IsOpen = true,
                IsClosable = false,
            });
        }

        stack.Children.Add(typed);

        // Close is the default button and Erase starts disabled, so pressing Enter alone never
        // confirms.
        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = keepData ? Strings.UpdateCard : Strings.EraseTitle,
            Content = stack,
            PrimaryButtonText = keepData ? Strings.Update : Strings.Erase,
            CloseButtonText = Strings.Cancel,
            DefaultButton = ContentDialogButton.Close,
            IsPrimaryButtonEnabled = false,
        };
        // the disk's name, typed
        typed.TextChanged += (_, _) => dialog.IsPrimaryButtonEnabled = string.Equals(typed.Text.Trim(), name, StringComparison.OrdinalIgnoreCase);

        // The typed name is checked again after the dialog closes, so a primary result alone does
        // not confirm.
        return await dialog.ShowAsync() == ContentDialogResult.Primary &&
               string.Equals(typed.Text.Trim(), name, StringComparison.OrdinalIgnoreCase);
    }
}
