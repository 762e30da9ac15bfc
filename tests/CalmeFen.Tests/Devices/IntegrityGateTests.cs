/*
 * Covers XsFdIntegrityGate: BuildProbe makes a command for a board descriptor, and TryAccept
 * judges a reply against the probe that was sent. A probe starts with a fixed three-byte header,
 * holds PayloadWidth at index 5 and carries the payload from index 6.
 */
using CalmeFen.HidDevice;

namespace CalmeFen.Tests.Devices;

public class IntegrityGateTests
{
    [Fact]
    public void Probe_carries_a_nonce_and_a_folded_stamp_that_varies()
    {
        var a = XsFdIntegrityGate.BuildProbe("board-desc");
        var b = XsFdIntegrityGate.BuildProbe("board-desc");
        Assert.Equal(new byte[] { 0xFD, 0xA3, 0x0A }, a[..3]);
        Assert.Equal(XsFdIntegrityGate.PayloadWidth, a[5]);
        // Fresh nonces fold the same stamp differently.
        Assert.NotEqual(a[3..(6 + XsFdIntegrityGate.PayloadWidth)], b[3..(6 + XsFdIntegrityGate.PayloadWidth)]);
        // An empty descriptor is refused when the probe is built, not later.
        Assert.Throws<ArgumentException>(() => XsFdIntegrityGate.BuildProbe(""));
    }

    [Fact]
    public void Replies_that_do_not_carry_the_blended_payload_are_refused()
    {
        var cmd = XsFdIntegrityGate.BuildProbe("board-desc");
        var echo = new byte[64];
        // The reply keeps the probe's first two bytes but has a different third byte, and it
        // copies the probe payload into the same offsets.
        echo[0] = 0xFD; echo[1] = 0xA3; echo[2] = 0x8A;
        Array.Copy(cmd, 6, echo, 6, XsFdIntegrityGate.PayloadWidth);
        // The folded payload sent back unchanged is not the board's blend with its key material.
        Assert.False(XsFdIntegrityGate.TryAccept("board-desc", cmd, echo));

        // The remaining replies must also be refused: one has the probe's own third byte, one is
        // cut to 20 bytes, and one is checked against an empty descriptor.
        var wrongOp = (byte[])echo.Clone();
        wrongOp[2] = 0x0A;
        Assert.False(XsFdIntegrityGate.TryAccept("board-desc", cmd, wrongOp));
        Assert.False(XsFdIntegrityGate.TryAccept("board-desc", cmd, echo[..20]));
        Assert.False(XsFdIntegrityGate.TryAccept("", cmd, echo));
    }
}
