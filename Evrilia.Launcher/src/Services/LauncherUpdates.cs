using System.Diagnostics;
using Evrilia.Core.Signing;
using Evrilia.Core.Updates;

namespace Evrilia.Launcher.Services;

/// <summary>The launcher's own update: checked now and every few hours, installed when asked.
/// <see cref="Changed"/> may fire off the UI thread.</summary>
sealed class LauncherUpdates
{
    static readonly TimeSpan Interval = TimeSpan.FromHours(6);

    readonly Launcher launcher;
    readonly UpdateChecker checker;
    readonly Lock gate = new();
    Timer? timer;

    public LauncherUpdates(Launcher launcher)
    {
        this.launcher = launcher;
        checker = new UpdateChecker(launcher.Http, Launcher.Version, Launcher.Architecture, SshPublicKey.Parse(Launcher.UpdateKey));
    }

    public UpdateState State { get; private set; }
    public LauncherUpdate? Available { get; private set; }
    public double Progress { get; private set; }
    public string? Failure { get; private set; }
    public bool LastCheckFailed { get; private set; }
    public DateTimeOffset? CheckedAt { get; private set; }

    public event EventHandler? Changed;

    public void Start() => timer = new Timer(_ => _ = CheckAsync(), null, TimeSpan.Zero, Interval);

    public async Task CheckAsync()
    {
        if (!Enter([UpdateState.Idle, UpdateState.Available, UpdateState.Failed], UpdateState.Checking)) return;
        try
        {
            Available = await checker.CheckAsync();
            LastCheckFailed = false;
        }
        catch (Exception exception)
        {
            App.Log(exception);
            LastCheckFailed = true;
            // The Updates page says it will try again shortly.
            timer?.Change(TimeSpan.FromMinutes(5), Interval);
        }
        CheckedAt = DateTimeOffset.Now;
        Set(Available is null ? UpdateState.Idle : UpdateState.Available);
    }

    public async Task InstallAsync()
    {
        // An installer that restarts the launcher must not cut a card write short.
        if (Available is not { } update || !Enter([UpdateState.Available, UpdateState.Failed],
                launcher.Flash.Busy ? UpdateState.WaitingForFlash : UpdateState.Downloading)) return;
        try
        {
            Progress = 0;
            if (State == UpdateState.WaitingForFlash)
            {
                while (launcher.Flash.Busy) await Task.Delay(TimeSpan.FromSeconds(2));
                Set(UpdateState.Downloading);
            }
            var installer = await checker.DownloadAsync(update, launcher.Layout.Downloads,
                new Progress<double>(fraction => { Progress = fraction; Changed?.Invoke(this, EventArgs.Empty); }));

            Set(UpdateState.Verifying);
            // Null: this launcher carries no signature to compare with, a development build.
            var samePublisher = await Task.Run(() => Windows.Authenticode.SamePublisherAsSelf(installer));
            if (samePublisher == false) throw new InvalidOperationException(Strings.UpdateUnsigned);
            if (samePublisher is null && !Launcher.AllowsUnsignedUpdates) throw new InvalidOperationException(Strings.UpdateDevBuild);

            Set(UpdateState.Installing);
            Process.Start(new ProcessStartInfo(installer, "/LANG=" + Strings.InstallerLanguage) { UseShellExecute = true });
            App.Current.Exit();
        }
        catch (Exception exception)
        {
            App.Log(exception);
            Failure = Strings.Error(exception);
            Set(UpdateState.Failed);
        }
    }

    /// <summary>The update bar was closed: a failed update is on offer again.</summary>
    public void Dismiss()
    {
        if (State == UpdateState.Failed) Set(UpdateState.Available);
    }

    bool Enter(UpdateState[] from, UpdateState to)
    {
        lock (gate)
        {
            if (!from.Contains(State)) return false;
            State = to;
        }
        Changed?.Invoke(this, EventArgs.Empty);
        return true;
    }

    void Set(UpdateState state)
    {
        State = state;
        Changed?.Invoke(this, EventArgs.Empty);
    }
}
