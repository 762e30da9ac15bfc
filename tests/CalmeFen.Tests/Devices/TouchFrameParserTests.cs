/*
 * Feeds HidFdTouchFrameParser 64-byte packets built by Packet. TryAccumulate returns null until
 * every contact of a frame has arrived, and then returns the whole frame. It drops frames whose
 * packets come out of order or are missing. TouchFrameRemap shifts contact ids for a second board.
 */
using System.Buffers.Binary;
using CalmeFen.HidDevice;

namespace CalmeFen.Tests.Devices;

public class TouchFrameParserTests
{
    // FD A9 20 seq total n, then n contacts of 12 bytes (flags, id, x, y, w, h, pressure).
    private static byte[] Packet(int seq, int total, params (int Id, bool Down, int X, int Y, int W, int H, int P)[] contacts)
    {
        // With a 6-byte header and 12-byte contacts, at most four contacts fit in 64 bytes
        // (6+4*12=54; a fifth would need 66). That is why the five-contact frame is split 4+1.
        // Values are cast to byte or ushort, so out-of-range input wraps.
        var p = new byte[64];
        p[0] = 0xFD; p[1] = 0xA9; p[2] = 0x20;
        p[3] = (byte)seq; p[4] = (byte)total; p[5] = (byte)contacts.Length;
        for (int i = 0; i < contacts.Length; i++)
        {
            var c = contacts[i];
            var s = p.AsSpan(6 + i * 12);
            s[0] = (byte)(c.Down ? 1 : 0);
            s[1] = (byte)c.Id;
            BinaryPrimitives.WriteUInt16LittleEndian(s[2..], (ushort)c.X);
            BinaryPrimitives.WriteUInt16LittleEndian(s[4..], (ushort)c.Y);
            BinaryPrimitives.WriteUInt16LittleEndian(s[6..], (ushort)c.W);
            BinaryPrimitives.WriteUInt16LittleEndian(s[8..], (ushort)c.H);
            BinaryPrimitives.WriteUInt16LittleEndian(s[10..], (ushort)c.P);
        }
        return p;
    }

    [Fact]
    public void Frame_split_over_two_packets_becomes_its_contacts()
    {
        var parser = new HidFdTouchFrameParser();
        // total is the frame's whole contact count (5), while byte 5 holds only this packet's
        // count (4).
        var first = Packet(0, 5,
            (1, true, 32767, 0, 30, 20, 512), (2, true, 16384, 16384, 250, 300, 0),
            (3, false, 0, 32767, 10, 10, 0), (4, true, 100, 200, 5, 5, 0));
        Assert.Null(parser.TryAccumulate(first));
        var frame = parser.TryAccumulate(Packet(1, 5, (5, true, 8192, 24576, 7, 9, 1023)));

        Assert.True(frame.HasValue);
        var f = frame.Value;
        Assert.Equal(5, f.ActiveCount);
        Assert.Equal(new[] { 1, 2, 3, 4, 5 }, f.Points.Select(p => p.ContactId));
        // X 32767 gives 1.0, so coordinates scale by 32767. 16384 gives about 0.5 and 24576 about
        // 0.75, hence precision 3.
        Assert.Equal(1.0, f.Points[0].NormalizedX, 6);
        Assert.Equal(0.0, f.Points[0].NormalizedY, 6);
        Assert.Equal(512, f.Points[0].Pressure);
        // In both cases ContactSize is the larger of width and height: 30 from 30 by 20, and 300
        // from 250 by 300.
        Assert.Equal(30, f.Points[0].ContactSize);
        Assert.Equal(300, f.Points[1].ContactSize);
        Assert.Equal(0.5, f.Points[1].NormalizedX, 3);
        // Contact 3 is not pressed but is still in Points, and ActiveCount above still counts all
        // five.
        Assert.False(f.Points[2].IsPressed);
        Assert.Equal(0.75, f.Points[4].NormalizedY, 3);
        Assert.Equal(1023, f.Points[4].Pressure);
    }

    [Fact]
    public void Cut_frame_is_dropped_and_the_next_frame_still_parses()
    {
        var parser = new HidFdTouchFrameParser();
        // A six-contact frame whose first packet carries four.
        Assert.Null(parser.TryAccumulate(Packet(0, 6, (1, true, 1, 1, 1, 1, 0), (2, true, 1, 1, 1, 1, 0),
            (3, true, 1, 1, 1, 1, 0), (4, true, 1, 1, 1, 1, 0))));
        // Packet 1 of that frame is lost: packet 2 does not complete it.
        Assert.Null(parser.TryAccumulate(Packet(2, 6, (5, true, 1, 1, 1, 1, 0), (6, true, 1, 1, 1, 1, 0))));
        // A continuation with no frame begun is dropped too.
        Assert.Null(parser.TryAccumulate(Packet(1, 6, (5, true, 1, 1, 1, 1, 0), (6, true, 1, 1, 1, 1, 0))));

        // A new seq-0 packet starts a frame afresh, whatever was left before.
        var next = parser.TryAccumulate(Packet(0, 1, (9, false, 1, 1, 1, 1, 0)));
        Assert.True(next.HasValue);
        Assert.Equal(9, next.Value.Points.Single().ContactId);
    }

    [Fact]
    public void A_frame_with_no_contacts_completes_at_once()
    {
        // With total 0 the first packet already completes the frame.
        var frame = new HidFdTouchFrameParser().TryAccumulate(Packet(0, 0));
        Assert.True(frame.HasValue);
        Assert.Equal(0, frame.Value.ActiveCount);
    }

    [Fact]
    public void Contact_ids_of_a_second_board_are_shifted_by_its_offset()
    {
        var frame = new HidFdTouchFrameParser().TryAccumulate(Packet(0, 1, (5, true, 1, 1, 1, 1, 0)))!.Value;
        // An offset of 128 gives id 5+128=133. Coordinates are carried over unchanged.
        var remapped = TouchFrameRemap.RemapContactIds(frame, 128);
        Assert.Equal(133, remapped.Points[0].ContactId);
        Assert.Equal(frame.Points[0].NormalizedX, remapped.Points[0].NormalizedX);
    }
}
