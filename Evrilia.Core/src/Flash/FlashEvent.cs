using System.Text.Json;
using System.Text.Json.Serialization;

namespace Evrilia.Core.Flash;

/// <summary>
/// One stable event the flash helper sends while it writes a card, as a single JSON object per line.
/// This is the wire format between Evrilia.FlashHelper.exe (NDJSON on the pipe the request names) and
/// the launcher's progress display. Keep it deliberately small and stable.
/// </summary>
public sealed record FlashEvent
{
    /// <summary>a phase transition</summary>
    public FlashStage Stage { get; init; }

    /// <summary>units done</summary>
    public long Done { get; init; }

    /// <summary>total units (0 = indeterminate)</summary>
    public long Total { get; init; }

    /// <summary>set only on Failed</summary>
    public EvriliaError? Error { get; init; }

    /// <summary>human-readable detail — why, when Stage is Failed</summary>
    public string? Detail { get; init; }

    /// <summary>Serialise to one compact JSON line — what the helper writes to the pipe per event.</summary>
    public string ToLine() => JsonSerializer.Serialize(this, FlashJson.Default.FlashEvent);

    /// <summary>Parse one NDJSON line back into an event; returns <c>null</c> for anything that is not a well-formed event.</summary>
    public static FlashEvent? FromLine(string line)
    {
        // Only JsonException is turned into null; an argument or type error from the serializer
        // still propagates, so callers reading the pipe must handle those themselves.
        try
        {
            // Goes through the generated FlashJson context rather than reflection, so a property
            // added here is only read once that context knows it.
            return JsonSerializer.Deserialize(line, FlashJson.Default.FlashEvent);
        }
        catch (JsonException)
        {
            // A malformed or partial line yields null, letting consumers skip stray output instead
            // of aborting.
            return null;
        }
    }
}
