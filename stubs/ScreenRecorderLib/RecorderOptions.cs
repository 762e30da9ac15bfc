// Stand-in for ScreenRecorderLib's option types (see Recorder.cs): the members that
// src/Recording/ScreenRecordingRunner.cs sets, held as plain values.
namespace ScreenRecorderLib;

public sealed class RecorderOptions
{
    public OutputOptions? OutputOptions { get; set; }
    public VideoEncoderOptions? VideoEncoderOptions { get; set; }
    public SourceOptions? SourceOptions { get; set; }
    public AudioOptions? AudioOptions { get; set; }
}

public enum RecorderMode { Video }

public enum StretchMode { Uniform }

public enum H264BitrateControlMode { UnconstrainedVBR }

public enum H264Profile { High }

public enum RecorderApi { WindowsGraphicsCapture }

public enum AudioBitrate { bitrate_128kbps }

public enum AudioChannels { Stereo }

public sealed class OutputOptions
{
    public RecorderMode RecorderMode { get; set; }
    public StretchMode Stretch { get; set; }
}

public sealed class VideoEncoderOptions
{
    public int Framerate { get; set; }
    public bool IsFixedFramerate { get; set; }
    public bool IsHardwareEncodingEnabled { get; set; }
    public bool IsLowLatencyEnabled { get; set; }
    public int Bitrate { get; set; }
    public H264VideoEncoder? Encoder { get; set; }
}

public sealed class H264VideoEncoder
{
    public H264BitrateControlMode BitrateMode { get; set; }
    public H264Profile EncoderProfile { get; set; }
}

public sealed class SourceOptions
{
    public List<RecordingSourceBase> RecordingSources { get; set; } = new();
}

public abstract class RecordingSourceBase
{
}

public sealed class DisplayRecordingSource : RecordingSourceBase
{
    public DisplayRecordingSource(string deviceName)
    {
        DeviceName = deviceName;
    }

    public DisplayRecordingSource(DisplayRecordingSource source)
        : this(source.DeviceName)
    {
    }

    /// <summary>The primary display, as the real library names it.</summary>
    public static DisplayRecordingSource MainMonitor => new(@"\\.\DISPLAY1");

    public string DeviceName { get; }
    public RecorderApi RecorderApi { get; set; }
    public bool IsBorderRequired { get; set; }
}

public sealed class AudioOptions
{
    public bool IsAudioEnabled { get; set; }
    public bool IsInputDeviceEnabled { get; set; }
    public bool IsOutputDeviceEnabled { get; set; }
    public AudioBitrate Bitrate { get; set; }
    public AudioChannels Channels { get; set; }
}
