using CalmeFen.HidDevice;

namespace CalmeFen.Test
{
    /// <summary>Hands each raw USB HID frame (device path, frame as the board sent it) to the LAN debug viewer.</summary>
    internal static class HidRawLanFrameSideChannel
    {
        public static event Action<string, HidTouchFrame>? RawFrame;

        public static void Publish(string devicePath, HidTouchFrame frame) => RawFrame?.Invoke(devicePath, frame);
    }
}
