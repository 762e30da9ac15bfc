/*
 * Plays countdown beeps on a dedicated background thread that drains a blocking queue, so callers
 * never wait on audio. Play accepts remaining seconds 0–5 and WarmUp enqueues a sentinel. The
 * static constructor starts the single consumer thread. PlayLoop plays each item synchronously in
 * queue order, so cues never overlap. Each tone is synthesized once into a 16-bit mono PCM WAV
 * byte array. The array is pinned so winmm PlaySound can read it from memory at a fixed address.
 */
using System;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace CalmeFen.Timing;

/// <summary>
/// Countdown cues queued off the UI thread: a tick for each of the last 5 seconds, a low then high note at 0.
/// <see cref="WarmUp"/> primes audio so the first audible tick is not subject to winmm init latency.
/// </summary>
internal static class TimerCountdownSounds
{
    /// <summary>
    /// Sentinel outside the 0–5 range that Play accepts, so a caller's value can never be mistaken
    /// for the warm-up.
    /// </summary>
    private const int WarmUpCommand = -1;
    /// <summary>
    /// SND_SYNC makes PlaySound return only after the sound ends, which serializes cues on the
    /// consumer thread. SND_MEMORY makes the pointer an in-memory WAV image. SND_NODEFAULT stops
    /// the system default sound from playing when playback fails.
    /// </summary>
    private const uint SndSync = 0x0000;
    private const uint SndMemory = 0x0004;
    private const uint SndNoDefault = 0x0002;

    /// <summary>
    /// Tones are built once at type initialization; the tick is 22050 * 90 / 1000 = 1984 samples
    /// (integer division drops the .5).
    /// </summary>
    private static readonly PinnedWav Tick = PinnedWav.FromTone(880, 90);
    private static readonly PinnedWav FinishLow = PinnedWav.FromTone(523, 160);
    private static readonly PinnedWav FinishHigh = PinnedWav.FromTone(784, 280);
    /// <summary>
    /// An amplitude of 0.0001 gives a peak of about 3 out of 32767, which is effectively inaudible
    /// but still exercises the audio path.
    /// </summary>
    private static readonly PinnedWav Warmup = PinnedWav.FromTone(40, 30, 0.0001);
    /// <summary>
    /// Unbounded queue: any thread may add, and PlayLoop is the only consumer.
    /// </summary>
    private static readonly BlockingCollection<int> Queue = new();

    static TimerCountdownSounds()
    {
        // A background thread does not keep the process alive when the app exits.
        var thread = new Thread(PlayLoop) { IsBackground = true, Name = "TimerCountdownSounds" };
        thread.Start();
    }

    /// <summary>Queue a near-silent SND_MEMORY warm-up.</summary>
    public static void WarmUp() => Queue.Add(WarmUpCommand);

    /// <summary>Queue the cue for the remaining-seconds value reported by the existing countdown timer.</summary>
    public static void Play(int remainingSeconds)
    {
        // 1–5 become ticks and 0 the finish. Anything else is dropped, including -1, so callers
        // cannot trigger a warm-up through Play.
        if (remainingSeconds is < 0 or > 5) return;
        Queue.Add(remainingSeconds);
    }

    private static void PlayLoop()
    {
        // GetConsumingEnumerable blocks while the queue is empty and yields items in FIFO order.
        foreach (var remainingSeconds in Queue.GetConsumingEnumerable())
        {
            // Exceptions are swallowed per item, so one failed cue does not end the thread and
            // silence every later cue.
            try
            {
                if (remainingSeconds == WarmUpCommand)
                {
                    Warmup.PlaySync();
                }
                else if (remainingSeconds == 0)
                {
                    // 40 ms gap before the high note.
                    FinishLow.PlaySync();
                    Thread.Sleep(40);
                    FinishHigh.PlaySync();
                }
                else
                {
                    Tick.PlaySync();
                }
            }
            catch
            {
                // Audio failures must never interrupt timing.
            }
        }
    }

    private static byte[] BuildSineWav(int frequencyHz, int durationMs, double amplitude)
    {
        const int sampleRate = 22050;
        // Clamped to at least one sample so a zero duration still yields a valid data chunk.
        var sampleCount = Math.Max(1, sampleRate * durationMs / 1000);
        var dataSize = sampleCount * sizeof(short);
        // The 44-byte header is followed directly by the samples.
        var wav = new byte[44 + dataSize];
        WriteAscii(wav, 0, "RIFF");
        // The RIFF chunk size counts everything after its first 8 bytes: 36 header bytes plus the
        // data.
        WriteInt32(wav, 4, 36 + dataSize);
        WriteAscii(wav, 8, "WAVE");
        WriteAscii(wav, 12, "fmt ");
        // The fmt chunk has size 16, format 1 (PCM), 1 channel, 22050 Hz, a byte rate of 44100, a
        // block align of 2 and 16 bits per sample.
        WriteInt32(wav, 16, 16);
        WriteInt16(wav, 20, 1);
        WriteInt16(wav, 22, 1);
        WriteInt32(wav, 24, sampleRate);
        WriteInt32(wav, 28, sampleRate * sizeof(short));
        WriteInt16(wav, 32, sizeof(short));
        WriteInt16(wav, 34, 16);
        WriteAscii(wav, 36, "data");
        WriteInt32(wav, 40, dataSize);
        var duration = durationMs / 1000.0;
        // Linear fade length is 8 ms, or half the tone if shorter, so the ramps never overlap; a
        // 30 ms tone gets 8 ms ramps.
        var envelope = Math.Min(0.008, duration / 2);
        for (var i = 0; i < sampleCount; i++)
        {
            var t = i / (double)sampleRate;
            var gain = 1.0;
            if (t < envelope) gain = t / envelope;
            else if (t > duration - envelope) gain = Math.Max(0, (duration - t) / envelope);
            // amplitude * gain is at most 1, so the product stays within short range before the
            // cast.
            var value = (short)(Math.Sin(2 * Math.PI * frequencyHz * t) * amplitude * gain * short.MaxValue);
            WriteInt16(wav, 44 + (i * sizeof(short)), value);
        }
        return wav;
    }

    private static void WriteAscii(byte[] buffer, int offset, string text)
        => Encoding.ASCII.GetBytes(text, 0, text.Length, buffer, offset);

    /// <summary>
    /// Little-endian byte order, as the WAV format requires.
    /// </summary>
    private static void WriteInt16(byte[] buffer, int offset, int value)
    {
        buffer[offset] = (byte)value;
        buffer[offset + 1] = (byte)(value >> 8);
    }

    private static void WriteInt32(byte[] buffer, int offset, int value)
    {
        buffer[offset] = (byte)value;
        buffer[offset + 1] = (byte)(value >> 8);
        buffer[offset + 2] = (byte)(value >> 16);
        buffer[offset + 3] = (byte)(value >> 24);
    }

    [DllImport("winmm.dll", EntryPoint = "PlaySoundA", SetLastError = true)]
    private static extern bool PlaySound(IntPtr pszSound, IntPtr hmod, uint fdwSound);

    private sealed class PinnedWav
    {
        private readonly GCHandle _pin;
        private readonly IntPtr _ptr;

        private PinnedWav(byte[] data)
        {
            // Pinning keeps the array at a fixed address, so _ptr stays valid while the handle is
            // held.
            _pin = GCHandle.Alloc(data, GCHandleType.Pinned);
            _ptr = _pin.AddrOfPinnedObject();
        }

        public static PinnedWav FromTone(int frequencyHz, int durationMs, double amplitude = .35)
            => new(BuildSineWav(frequencyHz, durationMs, amplitude));

        public void PlaySync()
            => PlaySound(_ptr, IntPtr.Zero, SndSync | SndMemory | SndNoDefault);
    }
}
