namespace Evrilia.Core.Store;

using System.Collections.Generic;

/// <summary>
/// One catalog item — the canonical projection of a repo's
/// <c>manifest.json</c> in store shape. Every consumer (drawer, store
/// page, share page, deck discovery) reads this shape.
///
/// Field names follow the JSON wire form 1-to-1: snake_case on the
/// manifest side becomes PascalCase here.
/// </summary>
public sealed record StoreEvrilia {
    /// <summary>
    /// Repo name. The catalog's identity key within an owner; the full
    /// global id is <c>{owner}/{repo}</c>.
    /// </summary>
    public string Repo { get; init; } = "";

    /// <summary>
    /// Deck id from <c>manifest.json#id</c>. Per-repo; combined with
    /// <see cref="Repo" /> for the global deck path.
    /// </summary>
    public string Id { get; init; } = "";

    /// <summary>
    /// Default-locale display name (<c>manifest.json#name</c>).
    /// </summary>
    public string Name { get; init; } = "";

    /// <summary>
    /// Full per-locale name map; consumers call <see cref="NameIn" />.
    /// </summary>
    public Dictionary<string, string> Names { get; init; } = new Dictionary<string, string> ();

    /// <summary>
    /// Default-locale description.
    /// </summary>
    public string Description { get; init; }

    /// <summary>
    /// Per-locale description map.
    /// </summary>
    public Dictionary<string, string> Descriptions { get; init; } = new Dictionary<string, string> ();

    /// <summary>
    /// Item kind; <c>"app"</c> unless set otherwise.
    /// </summary>
    public string Kind { get; init; } = "app";

    /// <summary>
    /// Picker category.
    /// </summary>
    public string Category { get; init; }

    /// <summary>
    /// Manifest theme_color.
    /// </summary>
    public string Color { get; init; }

    /// <summary>
    /// Icon URL, or <c>null</c> if the manifest doesn't declare an icon.
    /// </summary>
    public System.Uri? IconUrl { get; init; }

    /// <summary>
    /// Cover image URL, or <c>null</c> if none.
    /// </summary>
    public System.Uri? CoverUrl { get; init; }

    /// <summary>
    /// <c>manifest.json#version</c>.
    /// </summary>
    public string Version { get; init; }

    /// <summary>
    /// Last-known git tag.
    /// </summary>
    public string Tag { get; init; }

    /// <summary>
    /// Platform IDs the deck declares
    /// (<c>desktop</c> / <c>mobile</c> / etc.).
    /// </summary>
    public List<string> Targets { get; init; } = new List<string> ();

    /// <summary>
    /// Tiers the deck is offered in.
    /// </summary>
    public List<string> Tiers { get; init; } = new List<string> ();

    /// <summary>
    /// Resolved screenshot URLs. Empty if manifest declares none.
    /// </summary>
    public List<System.Uri> Screenshots { get; init; } = new List<System.Uri> ();

    /// <summary>
    /// Per-locale About URL map. Empty if none is set.
    /// </summary>
    public Dictionary<string, System.Uri> AboutUrls { get; init; } = new Dictionary<string, System.Uri> ();

    /// <summary>
    /// Controls array.
    /// </summary>
    public List<StoreControl> Controls { get; init; } = new List<StoreControl> ();

    /// <summary>
    /// SPDX expression.
    /// </summary>
    public string License { get; init; }

    /// <summary>
    /// <c>github_owner</c> from manifest. Operator-of-record for the
    /// catalog item.
    /// </summary>
    public string Owner { get; init; }

    /// <summary>
    /// The canonical share URL the drawer's "Copy URL" button copies and
    /// the share-page button uses as the deep-link target.
    /// </summary>
    public System.Uri ShareUrl { get; init; }

    /// <summary>
    /// <c>https://github.com/{Owner}/{Repo}</c> — link to the deck's
    /// source repo.
    /// </summary>
    public System.Uri GithubUrl { get; init; }

    /// <summary>
    /// Localized display name. Falls back to <see cref="Name" /> when
    /// the active language has no entry.
    /// </summary>
    public string NameIn (string language) =>
        Names.TryGetValue (language, out var n) ? n : Name;

    /// <summary>
    /// Localized description; falls back to default.
    /// </summary>
    public string DescriptionIn (string language) =>
        Descriptions.TryGetValue (language, out var d) ? d : Description;
}

/// <summary>
/// One section on the store page. Sections are operator-curated lanes;
/// clients don't compute lanes from the catalog.
/// </summary>
public sealed record StoreSection {
    /// <summary>
    /// Section id.
    /// </summary>
    public string Id { get; init; } = "";

    /// <summary>
    /// Default-locale heading.
    /// </summary>
    public string Title { get; init; } = "";

    /// <summary>
    /// Per-locale heading map; falls back to <see cref="Title" />.
    /// </summary>
    public Dictionary<string, string> Titles { get; init; } = new Dictionary<string, string> ();

    /// <summary>
    /// One of <c>"row"</c> (horizontal scroll-snap), <c>"hero"</c>
    /// (single deck highlighted at top), <c>"grid"</c> (multi-column).
    /// Defaults to <c>"row"</c>.
    /// </summary>
    public string Layout { get; init; } = "row";

    /// <summary>
    /// Decks pinned in this lane, in display order. May be empty.
    /// </summary>
    public List<StoreEvrilia> Gizlets { get; init; } = new List<StoreEvrilia> ();

    /// <summary>
    /// Localized heading; falls back to <see cref="Title" />.
    /// </summary>
    public string TitleIn (string language) =>
        Titles.TryGetValue (language, out var t) ? t : Title;
}

/// <summary>
/// Server-curated landing payload.
/// </summary>
public sealed record StoreFeatured {
    /// <summary>
    /// Big top slot(s).
    /// </summary>
    public List<StoreEvrilia> Hero { get; init; } = new List<StoreEvrilia> ();

    /// <summary>
    /// Lanes in display order. Operator's curation lives here.
    /// </summary>
    public List<StoreSection> Sections { get; init; } = new List<StoreSection> ();
}

/// <summary>
/// Flat paginated catalog. Cursor is opaque; pass <see cref="NextCursor" />
/// back verbatim.
/// </summary>
public sealed record StoreSearch {
    /// <summary>
    /// Decks for this page.
    /// </summary>
    public List<StoreEvrilia> Gizlets { get; init; } = new List<StoreEvrilia> ();

    /// <summary>
    /// Cursor for the next page, or <c>null</c> on the last page.
    /// </summary>
    public string? NextCursor { get; init; }
}
