using Evrilia.Core;
using Evrilia.Core.Flash;

namespace Evrilia.Tests;

public sealed class FlashRuleTests
{
    static readonly DiskInfo Card = new()
    {
        Number = 3, DevicePath = @"\\?\usbstor#disk", Size = 64_000_000_000, Bus = DiskBus.Usb, RemovableMedia = true,
        Vendor = "Generic", Product = "SD Reader", Serial = "0001", MediaChangeCount = 4, ArrivedAt = 1234,
        Volumes = [new DiskVolume { GuidPath = @"\\?\Volume{1}\", Label = "GIZLETBOOT", Serial = 0xABCD }],
    };

    static readonly FlashRequest Request = new()
    {
        Disk = DiskIdentity.Of(Card), ImagePath = @"C:\images\os.img", ImageSize = 4096,
        ImageSha256 = new string('a', 64), Pipe = "evrilia-flash-0123456789abcdef01234567",
    };

    [Fact]
    public void RequestsAndEventsCrossTheWireIntact()
    {
        var decoded = FlashRequest.Decode(Request.Encode());
        // Disk is copied from the decoded request so record equality checks every other field,
        // while the disk only has to pass SameAs.
        Assert.Equal(Request with { Disk = decoded.Disk }, decoded);
        Assert.True(decoded.Disk.SameAs(Request.Disk));
        // The encoded request must not contain any '=' character.
        Assert.DoesNotContain('=', Request.Encode());

        var failed = new FlashEvent { Stage = FlashStage.Failed, Error = EvriliaError.DiskGone, Detail = "gone" };
        Assert.Equal(failed, FlashEvent.FromLine(failed.ToLine()));
        // A failed event without an error must decode with Error still null, not some default
        // value.
        Assert.Null(FlashEvent.FromLine(new FlashEvent { Stage = FlashStage.Failed }.ToLine())!.Error);
        // A line that is not an event gives null rather than throwing.
        Assert.Null(FlashEvent.FromLine("progress: 50%"));
    }

    [Theory]
    [InlineData("schema", 2, false, "evrilia-flash-1")]
    [InlineData("hash", 1, false, "evrilia-flash-1", "abc")]
    [InlineData("other pipe", 1, false, "other-pipe")]
    [InlineData("pipe path", 1, false, "evrilia-flash-..\\x")]
    public void RequestsOutsideTheRulesAreRefused(string why, int schema, bool keepData, string pipe, string? sha256 = null)
    {
        // Each case breaks one rule: schema 2, a hash that is not 64 characters, a pipe without
        // the expected prefix, or a pipe name holding a path.
        var request = Request with { Schema = schema, KeepData = keepData, Pipe = pipe, ImageSha256 = sha256 ?? Request.ImageSha256 };
        // Encode still accepts these requests; only Decode refuses them, and always with a
        // FormatException.
        Assert.True(Record.Exception(() => FlashRequest.Decode(request.Encode())) is FormatException, why);
    }

    [Fact]
    public void HelperIsTrustedByPublisherAndDigest()
    {
        // A failed publisher check is refused. With no publisher result and no digest, an
        // unpackaged helper is allowed. A packaged helper needs a digest, which is compared
        // without regard to case.
        Assert.False(HelperTrust.Allows(false, null, "ab", packaged: false));
        Assert.True(HelperTrust.Allows(null, null, "ab", packaged: false));
        Assert.False(HelperTrust.Allows(null, "", "ab", packaged: true));
        Assert.True(HelperTrust.Allows(true, "AB", "ab", packaged: true));
        Assert.False(HelperTrust.Allows(true, "cd", "ab", packaged: true));
    }

    [Fact]
    public void OnlyCardReadersThatCanTellAChangeAreWritten()
    {
        Assert.Null(DiskRules.Refusal(Card, 4096));
        // The system-disk refusal wins even when the bus would also be refused.
        Assert.Equal("holds the system", DiskRules.Refusal(Card with { HoldsSystem = true, Bus = DiskBus.Unknown }));
        Assert.NotNull(DiskRules.Refusal(Card with { Bus = DiskBus.Unknown }));
        Assert.NotNull(DiskRules.Refusal(Card with { RemovableMedia = false }));
        Assert.NotNull(DiskRules.Refusal(Card with { MediaChangeCount = null }));
        Assert.NotNull(DiskRules.Refusal(Card with { ArrivedAt = null }));
        Assert.NotNull(DiskRules.Refusal(Card with { Size = 0 }));
        Assert.NotNull(DiskRules.Refusal(Card with { BytesPerSector = 2048 }));
        // An image one byte larger than the card is refused.
        Assert.NotNull(DiskRules.Refusal(Card, Card.Size + 1));
    }

    [Fact]
    public void TheSameCardIsKnownAgainAndASwappedOneIsNot()
    {
        var shown = DiskIdentity.Of(Card);
        Assert.True(shown.SameAs(DiskIdentity.Of(Card with { DevicePath = Card.DevicePath.ToUpperInvariant() })));
        Assert.False(shown.SameAs(DiskIdentity.Of(Card with { MediaChangeCount = 5 })));
        Assert.False(shown.SameAs(DiskIdentity.Of(Card with { ArrivedAt = 1235 })));
        Assert.False(shown.SameAs(DiskIdentity.Of(Card with { Volumes = [Card.Volumes[0] with { Serial = 1 }] })));
    }
}
