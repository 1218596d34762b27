using Evrilia.Core;
using Evrilia.Core.Flash;
using Evrilia.Windows;

namespace Evrilia.FlashHelper;

/// <summary>
/// The elevated helper the launcher starts to write one card. It reports every step on the pipe the
/// request names, and takes "cancel" from it until writing begins.
/// </summary>
internal static class Program
{
    private static int Main(string[] args)
    {
        FlashRequest request;
        try { request = FlashRequest.Decode(args.Length == 1 ? args[0] : ""); }
        catch (Exception exception) when (exception is FormatException or System.Text.Json.JsonException)
        {
            Console.Error.WriteLine(exception.Message);
            return 2;
        }

        using var pipe = FlashPipe.Connect(request.Pipe, TimeSpan.FromSeconds(30));
        using var writer = new StreamWriter(pipe, leaveOpen: true) { AutoFlush = true };
        void Send(FlashEvent e) { lock (writer) writer.WriteLine(e.ToLine()); }

        using var cancel = new CancellationTokenSource();
        _ = Task.Run(async () =>
        {
            using var reader = new StreamReader(pipe, leaveOpen: true);
            while (await reader.ReadLineAsync() is { } line)
                if (line == "cancel") cancel.Cancel();
        });

        var writing = false;
        try
        {
            Write(request, Send, cancel.Token, () => writing = true);
            Send(new FlashEvent { Stage = FlashStage.Finished });
            return 0;
        }
        catch (OperationCanceledException) when (!writing && cancel.IsCancellationRequested)
        {
            // Without an error the launcher knows nothing was written.
            Send(new FlashEvent { Stage = FlashStage.Failed });
        }
        catch (EvriliaException exception)
        {
            Send(new FlashEvent { Stage = FlashStage.Failed, Error = exception.Error, Detail = exception.Message });
        }
        catch (Exception exception)
        {
            Send(new FlashEvent
            {
                Stage = FlashStage.Failed,
                Error = writing ? EvriliaError.WriteFailed : EvriliaError.DiskRefused,
                Detail = exception.Message,
            });
        }
        return 1;
    }

    private static void Write(FlashRequest request, Action<FlashEvent> send, CancellationToken cancellation, Action writing)
    {
        send(new FlashEvent { Stage = FlashStage.Checking });
        var disk = DiskEnumerator.List().FirstOrDefault(d => DiskIdentity.Of(d).SameAs(request.Disk))
            ?? throw new EvriliaException(EvriliaError.DiskGone, request.Disk.DevicePath);
        if (DiskRules.Refusal(disk, request.ImageSize) is { } refusal)
            throw new EvriliaException(EvriliaError.DiskRefused, refusal);

        using var image = new FileStream(request.ImagePath, FileMode.Open, FileAccess.Read, FileShare.Read,
            1 << 20, FileOptions.SequentialScan);
        var checking = new Reporter(FlashStage.Checking, send);
        CardPlan? plan = null;
        if (request.KeepData)
            CardWriter.CheckImage(image, request.ImageSize, request.ImageSha256, disk.Size, checking, cancellation);
        else
            plan = CardWriter.Prepare(image, request.ImageSize, request.ImageSha256, disk.Size, checking, cancellation);

        using var volumes = LockedVolumes.Lock(DiskEnumerator.VolumesOf(disk.Number), TimeSpan.FromSeconds(10));
        using var card = RawDisk.Open(disk.DevicePath);
        // The card can be swapped while the image is checked; the reader's counts tell.
        if (card.MediaChangeCount() != request.Disk.MediaChangeCount
            || DiskEnumerator.ArrivalOf(disk.DevicePath) != request.Disk.ArrivedAt)
            throw new EvriliaException(EvriliaError.DiskGone, "the card changed");
        plan ??= CardUpdate.Prepare(image, card);
        cancellation.ThrowIfCancellationRequested();

        // From here on a cancel would leave half a card, so it is no longer honoured.
        writing();
        var written = new Reporter(FlashStage.Writing, send);
        written.Report((0, plan.TotalBytes));
        CardWriter.Write(plan, image, card, written);
        CardWriter.Verify(plan, image, card, new Reporter(FlashStage.Verifying, send));
        card.UpdateProperties();
    }

    /// <summary>Reports on the calling thread, so the events reach the pipe in order.</summary>
    private sealed class Reporter(FlashStage stage, Action<FlashEvent> send) : IProgress<(long Done, long Total)>
    {
        public void Report((long Done, long Total) value) =>
            send(new FlashEvent { Stage = stage, Done = value.Done, Total = value.Total });
    }
}
