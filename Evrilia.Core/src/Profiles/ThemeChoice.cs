namespace Evrilia.Core.Profiles;

public enum ThemeChoice { System, Light, Dark }
