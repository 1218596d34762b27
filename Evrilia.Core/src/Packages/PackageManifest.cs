using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace Evrilia.Core.Packages;

/// <summary>A package's manifest.json: what the app is, and which file starts it.</summary>
public sealed partial record PackageManifest
{
    public string Id { get; init; } = "";
    public string Name { get; init; } = "";

    /// <summary>The name per language, where the manifest gives one.</summary>
    public Dictionary<string, string> Names { get; init; } = [];

    public string Version { get; init; } = "";

    /// <summary>"app" unless the manifest says otherwise.</summary>
    public string Kind { get; init; } = "app";

    /// <summary>The triple the package is built for, such as x86_64-pc-windows-msvc.</summary>
    public string Target { get; init; } = "";

    /// <summary>The package path of the program that starts the app.</summary>
    public string Entry { get; init; } = "";

    public string? Icon { get; init; }

    [JsonPropertyName("theme_color")]
    public string? Color { get; init; }

    public string NameIn(string language) => Names.TryGetValue(language, out var name) ? name : Name;

    /// <summary>Reads a manifest; anything that is not a valid one is refused.</summary>
    public static PackageManifest Parse(byte[] json)
    {
        PackageManifest? manifest;
        try
        {
            manifest = JsonSerializer.Deserialize<PackageManifest>(json, JsonFile.Options);
        }
        catch (JsonException exception)
        {
            throw new EvriliaException(EvriliaError.PackageBadManifest, exception.Message, exception);
        }
        if (manifest is null || !IsValidId(manifest.Id) || string.IsNullOrWhiteSpace(manifest.Name)
            || !SemVersion.TryParse(manifest.Version, out _) || manifest.Target.Length == 0
            || !PackagePath.IsValid(manifest.Entry) || (manifest.Icon != null && !PackagePath.IsValid(manifest.Icon)))
            throw new EvriliaException(EvriliaError.PackageBadManifest, manifest?.Id ?? "null");
        return manifest;
    }

    /// <summary>An id is also a folder name and a settings entry: lowercase letters, digits and
    /// <c>. _ -</c>, starting with a letter or digit.</summary>
    public static bool IsValidId(string id) => IdPattern().IsMatch(id) && PackagePath.IsValid(id);

    [GeneratedRegex(@"^[a-z0-9][a-z0-9._-]{0,63}$")]
    private static partial Regex IdPattern();
}

/// <summary>A package unpacked into <paramref name="Directory"/>, <paramref name="Bytes"/> in all.</summary>
public sealed record UnpackedPackage(PackageManifest Manifest, string Directory, long Bytes);
