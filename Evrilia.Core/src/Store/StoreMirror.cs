using System.Linq;

namespace Evrilia.Core.Store;

/// <summary>
/// The store service this installation asks: the official one, or a mirror whose domain was saved.
/// </summary>
public sealed class StoreMirror
{
    public const string OfficialDomain = "store-service.example";

    private DataLayout layout;

    public StoreMirror(DataLayout layout)
    {
        this.layout = layout;
    }

    private string PathName => Path.Combine(layout.Store, "mirror.json");

    /// <summary>Trimmed and lower-cased; the official domain when empty, <c>null</c> when the name is
    /// not a plausible host.</summary>
    public static string? Domain(string input)
    {
        var host = input.Trim().ToLowerInvariant();
        // An empty input selects the official service rather than being rejected.
        if (host == "") return OfficialDomain;
        if (host.Length > 253) return null;
        var labels = host.Split('.');
        if (labels.Length < 2 || !labels[^1].Any(char.IsAsciiLetter)) return null;
        // Every label: 1 to 63 characters, no leading or trailing hyphen.
        return labels.All(l => l is { Length: > 0 and <= 63 } && l[0] != '-' && l[^1] != '-'
            && l.All(c => char.IsAsciiLetterOrDigit(c) || c == '-')) ? host : null;
    }

    /// <summary>The saved mirror's address, or the default service when none valid is saved.</summary>
    public Uri Api =>
        JsonFile.Read<string>(PathName) is { } saved && Domain(saved) is { } domain
            ? new Uri("https://" + domain + "/api/")
            : StoreClient.DefaultApi;

    public void Save(string domain) =>
        JsonFile.Write(PathName, Domain(domain) ?? throw new ArgumentException("Invalid mirror domain", nameof(domain)));
}
