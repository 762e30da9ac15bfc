/*
 * Creates and starts a ScreenRecorderLib recorder for one output file and hands it to a
 * RecordingSession. Run creates the folder, builds options, wires the session's completion and
 * failure handlers, starts recording and reports the recorder through OnRecordingStarted. If a
 * step throws, or the session doesn't hold this recorder afterwards, the finally block unhooks and
 * disposes it. BuildRecorderOptions describes a fixed-rate H.264 video of the main monitor with
 * microphone audio.
 */
using System;
using System.Collections.Generic;
using System.IO;
using ScreenRecorderLib;

namespace CalmeFen.Recording;

public static class ScreenRecordingRunner
{
    internal static void Run(string filePath, RecordingSession session)
    {
        Recorder? recorder = null;
        try
        {
            // Creates the output folder if it is missing; an existing folder is left as it is.
            Directory.CreateDirectory(Path.GetDirectoryName(filePath)!);

            recorder = Recorder.CreateRecorder(BuildRecorderOptions());
            recorder.OnRecordingComplete += session.OnScreenRecordingComplete;
            recorder.OnRecordingFailed += session.OnScreenRecordingFailed;
            recorder.Record(filePath);
            session.OnRecordingStarted(recorder, filePath);
        }
        finally
        {
            // Adoption is checked by reference. If Record or OnRecordingStarted threw, this
            // recorder is orphaned and released here, and the original exception still reaches the
            // caller afterwards.
            if (recorder is not null && !ReferenceEquals(session.RecorderObject, recorder))
            {
                try
                {
                    recorder.OnRecordingComplete -= session.OnScreenRecordingComplete;
                    recorder.OnRecordingFailed -= session.OnScreenRecordingFailed;
                    recorder.Dispose();
                }
                catch (Exception ex)
                {
                    CrashLogger.LogException("Record: orphan recorder dispose", ex);
                }
            }
        }
    }

    private static RecorderOptions BuildRecorderOptions()
    {
        var outputOptions = new OutputOptions
        {
            RecorderMode = RecorderMode.Video,
            Stretch = StretchMode.Uniform
        };

        // Ten frames per second at a fixed rate, 15,000,000 bps unconstrained VBR, High profile,
        // with hardware encoding enabled.
        var videoEncoderOptions = new VideoEncoderOptions
        {
            Framerate = 10,
            IsFixedFramerate = true,
            IsHardwareEncodingEnabled = true,
            IsLowLatencyEnabled = false,
            Bitrate = 15000000,
            Encoder = new H264VideoEncoder
            {
                BitrateMode = H264BitrateControlMode.UnconstrainedVBR,
                EncoderProfile = H264Profile.High
            }
        };

        // Throws with a clear message rather than passing null into the DisplayRecordingSource
        // constructor.
        DisplayRecordingSource displaySource = DisplayRecordingSource.MainMonitor
            ?? throw new System.InvalidOperationException("DisplayRecordingSource.MainMonitor is null");
        var sourceOptions = new SourceOptions
        {
            RecordingSources = new List<RecordingSourceBase>
            {
                new DisplayRecordingSource(displaySource)
                {
                    // Captures through Windows Graphics Capture with the capture border turned
                    // off.
                    RecorderApi = RecorderApi.WindowsGraphicsCapture,
                    IsBorderRequired = false
                }
            }
        };

        // Microphone input only, with system output audio off, stereo at 128 kbps.
        return new RecorderOptions
        {
            OutputOptions = outputOptions,
            VideoEncoderOptions = videoEncoderOptions,
            SourceOptions = sourceOptions,
            AudioOptions = new AudioOptions
            {
                IsAudioEnabled = true,
                IsInputDeviceEnabled = true,
                IsOutputDeviceEnabled = false,
                Bitrate = AudioBitrate.bitrate_128kbps,
                Channels = AudioChannels.Stereo
            }
        };
    }
}
