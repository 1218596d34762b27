using System.ComponentModel;
using System.Diagnostics;
using System.IO.Pipes;
using System.Security.Cryptography;
using Evrilia.Core;
using Evrilia.Core.Flash;

namespace Evrilia.Launcher.Services;

/// <summary>Writes one card. Only one may run at a time.</summary>
sealed class FlashSession
{
    public const string HelperName = "Evrilia.FlashHelper.exe";

    /// <summary>The Windows error when UAC was refused.</summary>
    const int ErrorCancelled = 1223;

    public FlashSession(Launcher launcher)
    {
        Images = new OsImages(
            launcher.Http,
            Core.Signing.SshPublicKey.Parse("ssh-ed25519 AAAAC3NzaC1lZDI1NTE5AAAAIC6BHYSIBbKjF/rNLby8IwmqBpqpQDST9maXBVfmBVzf"),
            launcher.Layout.Images,
            null);
    }

    public bool Busy { get; private set; }

    /// <summary>Where releases come from.</summary>
    public OsImages Images { get; }

    public OsRelease? LatestRelease { get; private set; }

    public bool CheckingRelease { get; private set; }

    /// <summary>The last check failed.</summary>
    public bool ReleaseCheckFailed { get; private set; }

    public event EventHandler? ReleaseChanged;

    /// <summary>
    /// Asks for the newest release. A failure is not an error the user needs
    /// to act on — they can still bring their own image — and says so here.
    /// </summary>
    public async Task CheckReleaseAsync()
    {
        // A second call while one check is running returns at once and does not wait for the
        // first.
        if (CheckingRelease) { return; }
        CheckingRelease = true;
        ReleaseChanged?.Invoke(this, EventArgs.Empty);
        // A mirror that never answers would otherwise leave CheckingRelease true and the spinner
        // showing.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        try
        {
            LatestRelease = await Images.LatestAsync(timeout.Token);
            ReleaseCheckFailed = false;
        }
        catch (Exception e)
        {
            ReleaseCheckFailed = true;
            App.Log(new InvalidOperationException("Could not check for Evrilia OS updates.", e));
        }
        finally
        {
            // Cleared in finally, so a failed check never leaves the session stuck in the checking
            // state.
            CheckingRelease = false;
            ReleaseChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>The cards we would be willing to write to, biggest last.</summary>
    public static Task<IReadOnlyList<DiskInfo>> CardsAsync()
    {
        return Task.Run<IReadOnlyList<DiskInfo>>(() =>
        {
            string[] folders =
            [
                AppContext.BaseDirectory,
                DataLayout.Default.Root,
            ];
            // Only disks that DiskRules has no refusal for are kept. Passing the program and data
            // folders lets the enumerator see which disks hold them.
            return Windows.DiskEnumerator.List(folders)
                .Where(d => DiskRules.Refusal(d) is null)
                .OrderBy(d => d.Size)
                .ThenBy(d => d.Number)
                .ToList();
        });
    }

    /// <summary>
    /// Writes <paramref name="image"/> to <paramref name="confirmed"/>.
    /// The disk was identified before the user confirmed, so the helper
    /// refuses if Windows now says it is somewhere else.
    /// </summary>
    public async Task WriteAsync(
        DiskIdentity confirmed, CardImage image, bool keepData,
        Action<FlashEvent> progress, Action asking, CancellationToken cancellationToken)
    {
        // The check and set run without a lock, so this guard assumes callers stay on one thread,
        // such as the UI thread.
        if (Busy) { throw new InvalidOperationException("busy"); }
        Busy = true;
        try
        {
            await WriteCoreAsync(confirmed, image, keepData, progress, asking, cancellationToken);
        }
        finally
        {
            Busy = false;
        }
    }

    async Task WriteCoreAsync(
        DiskIdentity confirmed, CardImage image, bool keepData,
        Action<FlashEvent> progress, Action asking, CancellationToken cancellationToken)
    {
        var helper = Path.Combine(AppContext.BaseDirectory, HelperName);
        if (!File.Exists(helper)) { throw new FileNotFoundException(helper); }

        // Hash the file we are about to run and keep it open, so it cannot
        // be replaced between the check and the start.
        using (var pinned = new FileStream(helper, FileMode.Open, FileAccess.Read, FileShare.Read))
        {
            // The hash is read through the same handle that stays open below, so the file that is
            // hashed is the file that gets started.
            var digest = await SHA256.HashDataAsync(pinned, cancellationToken);
            var actual = Convert.ToHexStringLower(digest);
            if (!HelperTrust.Allows(
                await Task.Run(() => Windows.Authenticode.SamePublisherAsSelf(helper), cancellationToken),
                Launcher.HelperSha256, actual, Launcher.Packaged))
            {
                throw new InvalidOperationException(Strings.HelperUntrusted);
            }

            // Twelve random bytes make 24 hex characters, so the pipe name cannot be guessed in
            // advance.
            var pipe = "evrilia-flash-" + Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(12));
            var request = new FlashRequest
            {
                Schema = keepData ? 2 : 1,
                KeepData = keepData,
                Disk = confirmed,
                ImagePath = image.Path,
                ImageSize = image.Size,
                ImageSha256 = image.Sha256,
                Pipe = pipe,
                Language = Strings.Language,
            };

            // The server exists before the helper starts, so a helper that connects at once finds
            // the pipe already there.
            await using var server = Windows.FlashPipe.CreateServer(pipe);
            // Lets the caller show that an elevation prompt is about to appear.
            asking();

            Process process;
            try
            {
                var start = new ProcessStartInfo(helper, request.Encode())
                {
                    UseShellExecute = true,
                    Verb = "runas",
                };
                // The runas verb needs UseShellExecute, which is why the request travels on the
                // command line.
                process = Process.Start(start)
                    ?? throw new EvriliaException(EvriliaError.Stream, "helper did not start");
            }
            catch (Win32Exception e) when (e.NativeErrorCode == ErrorCancelled)
            {
                // A refused UAC prompt becomes a cancellation, not an error.
                throw new OperationCanceledException(Strings.PermissionDenied, e);
            }
            using (process)
            {
                // Waiting for the connection is asynchronous, so no thread is
                // held while the user answers the elevation prompt. The 30 s
                // limit covers a helper that never connects.
                App.Log("Flash helper: started; waiting for connection.");
                using var connect = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                connect.CancelAfter(TimeSpan.FromSeconds(30));
                try { await server.WaitForConnectionAsync(connect.Token); }
                catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
                {
                    App.Log("Flash helper: did not connect within 30 seconds.");
                    throw new InvalidOperationException(Strings.HelperConnectionTimeout);
                }
                // Anyone can connect to the pipe name, so the client's process id must match the
                // process that was just started.
                if (!Native.GetNamedPipeClientProcessId(server.SafePipeHandle, out var answeredPid) ||
                    answeredPid != process.Id)
                {
                    throw new EvriliaException(EvriliaError.Stream,
                        "another process answered on the pipe");
                }
                App.Log("Flash helper: connected.");
                using var reader = new StreamReader(server, leaveOpen: true);
                await using var writer = new StreamWriter(server, leaveOpen: true) { AutoFlush = true };
                // The helper is told to stop over the pipe rather than being killed, so it can
                // stop at a point it chooses. A write to a pipe that is already closed is ignored.
                using var stop = cancellationToken.Register(() =>
                {
                    try { writer.WriteLine("cancel"); }
                    catch (Exception e) when (e is IOException or ObjectDisposedException) { }
                });

                FlashEvent? last = null;
                while (await reader.ReadLineAsync() is { } line)
                {
                    var e = FlashEvent.FromLine(line);
                    // Lines that FlashEvent cannot parse are skipped, not treated as fatal.
                    if (e is null) { continue; }
                    // Only stage changes are logged, so progress events with the same stage add no
                    // log lines.
                    if (last?.Stage != e.Stage)
                    {
                        App.Log($"Flash helper: {e.Stage}.");
                    }
                    last = e;
                    progress(e);
                    if (e.Stage is FlashStage.Finished or FlashStage.Failed) { break; }
                }

                await process.WaitForExitAsync();
                // Success needs both a Finished event and exit code 0. Any other end, including a
                // stream that closes early, falls through to the error below.
                if (last?.Stage == FlashStage.Finished && process.ExitCode == 0) { return; }
                if (last?.Stage == FlashStage.Failed)
                {
                    // A typed error keeps its type.
                    if (last.Error is { } error)
                    {
                        throw new EvriliaException(error, last.Detail ?? "");
                    }
                    // Without an error, nothing was written.
                    throw new OperationCanceledException(Strings.NothingWritten);
                }
                // Reached when the stream ended without Finished or Failed, or when Finished came
                // with a nonzero exit code.
                throw new EvriliaException(EvriliaError.Stream, $"helper exited with {process.ExitCode}");
            }
        }
    }
}
