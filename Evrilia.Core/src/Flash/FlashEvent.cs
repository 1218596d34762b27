using System.Text.Json;
using System.Text.Json.Serialization;

namespace Evrilia.Core.Flash;

/// <summary>
/// One stable event the CLI emits during a long operation, as a single JSON object per line.
/// This is the wire format between <c>evrilia flash</c> (NDJSON on stdout) and its consumers — the
/// native front ends' progress modals. Keep it deliberately small and stable.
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

    /// <summary>human-readable detail — the flash report when Stage is Done</summary>
    public string? Detail { get; init; }

    /// <summary>Serialise to one compact JSON line — what <c>evrilia flash</c> writes to stdout per event.</summary>
    public string ToLine() => JsonSerializer.Serialize(this, FlashJson.Default.FlashEvent);

    /// <summary>Parse one NDJSON line back into an event; returns <c>null</c> for anything that is not a well-formed event.</summary>
    public static FlashEvent? FromLine(string line)
    {
        // Only JsonException is turned into null; an argument or type error from the serializer
        // still propagates, so callers reading stdout must handle those themselves.
        try
        {
            // Goes through the generated FlashJson context rather than reflection, so a property
            // added here is only read once that context knows it.
            return JsonSerializer.Deserialize(line, FlashJson.Default.FlashEvent);
        }
        catch (JsonException)
        {
            // A malformed or partial line yields null, letting consumers skip stray stdout output
            // instead of aborting.
            return null;
        }
    }
}
