/*
 * Checks how AppLibrary installs, refuses and uninstalls packages built with Gzl for an x64
 * Windows target, each test in a fresh temporary data folder. Install takes a package path, an
 * optional AppOrigin and a predicate saying whether an app id is running. Uninstall takes the same
 * predicate.
 */
using System.Runtime.InteropServices;
using Evrilia.Core;
using Evrilia.Core.Library;
using Evrilia.Core.Packages;

namespace Evrilia.Tests;

public sealed class LibraryTests : IDisposable
{
    readonly TempFolder temp = new();
    readonly AppLibrary library;

    /// <summary>
    /// xUnit constructs a new instance per test, so each test gets its own library and folder,
    /// which Dispose deletes.
    /// </summary>
    public LibraryTests() => library = new AppLibrary(new DataLayout(temp["data"]), new WindowsTarget(Architecture.X64));

    public void Dispose() => temp.Dispose();

    /// <summary>
    /// Running-app predicate that reports every id as not running.
    /// </summary>
    static bool NotRunning(string id) => false;

    [Fact]
    public void ImportedPackageIsListedWithItsManifestAndNoOrigin()
    {
        var installed = library.Install(Gzl.Write(temp["star.gzl"], Gzl.Manifest("star-runner")), null, NotRunning);

        var app = Assert.Single(library.List());
        Assert.Equal("star-runner", app.Id);
        Assert.Equal("1.0.0", app.Manifest.Version);
        Assert.Equal("#2A3C8C", app.Manifest.Color);
        Assert.Null(app.Origin);
        Assert.True(File.Exists(app.EntryPath));
        Assert.Equal(installed.Directory, library.Find("star-runner")!.Directory);
    }

    /// <summary>
    /// Each row gives a case name, a function that writes a faulty package into the test's temp
    /// folder, and the error Install must raise for it.
    /// </summary>
    public static TheoryData<string, Func<TempFolder, string>, EvriliaError> Refusals => new()
    {
        { "checksums", t => Gzl.Write(t["p.gzl"], Gzl.Manifest("star-runner"), checksums: new string('0', 64) + "  bin/game.exe\n"), EvriliaError.PackageChecksums },
        { "unsafe path", t => Gzl.Write(t["p.gzl"], Gzl.Manifest("star-runner"), new() { ["../evil.exe"] = Gzl.Program() }), EvriliaError.PackageBadPath },
        { "other machine", t => Gzl.Write(t["p.gzl"], Gzl.Manifest("star-runner"), new() { ["bin/game.exe"] = Gzl.Program(WindowsTarget.MachineArm64) }), EvriliaError.PackageEntryNotExecutable },
        { "other platform", t => Gzl.Write(t["p.gzl"], Gzl.Manifest("star-runner", target: "aarch64-pc-windows-msvc")), EvriliaError.PackageWrongPlatform },
        { "no manifest id", t => Gzl.Write(t["p.gzl"], Gzl.Manifest("Star Runner")), EvriliaError.PackageBadManifest },
    };

    [Theory, MemberData(nameof(Refusals))]
    public void BadPackagesAreRefusedAndLeaveNothing(string why, Func<TempFolder, string> package, EvriliaError error)
    {
        var thrown = Assert.Throws<EvriliaException>(() => library.Install(package(temp), null, NotRunning));
        // Passing why as the message identifies the failing row.
        Assert.True(error == thrown.Error, why);
        // A refused package must leave the library empty, with no partial install listed.
        Assert.Empty(library.List());
    }

    [Fact]
    public void UninstallRemovesTheAppButNotWhileItRuns()
    {
        library.Install(Gzl.Write(temp["star.gzl"], Gzl.Manifest("star-runner")), new AppOrigin("github.com/a/star", 7, "v1.0.0"), NotRunning);

        // The predicate reports star-runner as running, so Uninstall must refuse and Find must
        // still see the app.
        Assert.Equal(EvriliaError.AppRunning,
            Assert.Throws<EvriliaException>(() => library.Uninstall("star-runner", id => id == "star-runner")).Error);
        Assert.NotNull(library.Find("star-runner"));

        library.Uninstall("star-runner", NotRunning);
        Assert.Empty(library.List());
        Assert.Null(library.Find("star-runner"));
        // A second uninstall fails with AppNotInstalled instead of succeeding silently.
        Assert.Equal(EvriliaError.AppNotInstalled,
            Assert.Throws<EvriliaException>(() => library.Uninstall("star-runner", NotRunning)).Error);
    }
}
