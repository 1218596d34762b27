/*
 * Carries a profile's id, name and creation time as one immutable value.
 */
namespace Evrilia.Core.Profiles;

public sealed record Profile(string Id, string Name, DateTimeOffset CreatedAt);
