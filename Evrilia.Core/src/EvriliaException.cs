namespace Evrilia.Core;

/// <summary>What went wrong, as a code the user interface can put into words of its own.</summary>
public enum EvriliaError
{
    AppNotInstalled,
    AppOtherRepository,
    AppRunning,
    CardUpdateBootFiles,
    CardUpdateIncompatible,
    DiskGone,
    DiskRefused,
    DiskVerifyFailed,
    ImageBadChecksum,
    ImageBadLayout,
    ImageTooLarge,
    PackageBadManifest,
    PackageBadPath,
    PackageChecksums,
    PackageDownloadMismatch,
    PackageDuplicatePath,
    PackageEncrypted,
    PackageEntryNotExecutable,
    PackageLink,
    PackageNoEntry,
    PackageNoManifest,
    PackageService,
    PackageTooLarge,
    PackageUnreadable,
    PackageWrongPlatform,
    ProfileBadName,
    ProfileCurrent,
    ProfileLast,
    ProfileNotFound,
    SignatureInvalid,
    StoreNoPackage,
    StoreNotReady,
    StoreUnavailable,
    Stream,
    UpdateBadManifest,
    UpdateDownloadMismatch,
    /// <summary>The card writer failed after it began to write: the card may need writing again.</summary>
    WriteFailed,
}

/// <summary>A failure the program expects and can explain; <see cref="Error"/> says which.</summary>
public sealed class EvriliaException : Exception
{
    public EvriliaException(EvriliaError error, string detail)
        : base(detail) => Error = error;

    public EvriliaException(EvriliaError error, string detail, Exception inner)
        : base(detail, inner) => Error = error;

    public EvriliaError Error { get; }
}
