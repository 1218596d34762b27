namespace Evrilia.Core.Library;

/// <summary>
/// Where a package says its data goes, and the environment it is handed. One place for
/// it all, because the frontend has to build the very same thing to start a game: that
/// a desktop launch is not sandboxed does not make its directory any less the app's own.
/// </summary>
public static class AppLaunch
{
	/// <summary>
	/// The variables an app is started with: its own directory, where its saves go, the
	/// active profile and the language.
	/// </summary>
	/// <returns>the environment variables passed to the app's process</returns>
	public static IReadOnlyDictionary<string, string> Environment(
		InstalledApp app, string profileId, string saveDirectory, string language)
	{
		// Every value is set here so the frontend and the launcher hand an app exactly the same
		// set.
		return new Dictionary<string, string>(StringComparer.Ordinal)
		{
			["EVRILIA_APP_ID"] = app.Id,
			["EVRILIA_APP_DIR"] = app.Directory,
			["EVRILIA_SAVE_DIR"] = saveDirectory,
			["EVRILIA_LANG"] = language,
			["EVRILIA_SWAP_AB"] = "0",
			["EVRILIA_PROFILE"] = profileId,
		};
	}

	/// <returns>the <see cref="System.Diagnostics.ProcessStartInfo"/> to launch the app</returns>
	public static System.Diagnostics.ProcessStartInfo StartInfo(
		InstalledApp app, string profileId, string saveDirectory, string language)
	{
		// UseShellExecute must be false for Environment and a set working directory to be applied
		// to the process.
		var start = new System.Diagnostics.ProcessStartInfo(app.EntryPath)
		{
			WorkingDirectory = app.Directory,
			UseShellExecute = false,
		};
		// Added onto the inherited environment, overwriting any variable of the same name.
		foreach (var (name, value) in Environment(app, profileId, saveDirectory, language))
			start.Environment[name] = value;
		return start;
	}
}
