// Stand-in for ScreenRecorderLib (a native screen capture and H.264 encoder that no registry here
// serves). Capture and encoding are a renderer's work and are not rebuilt: this recorder takes the
// options that CalmeFen's Recording code builds, opens the output file on Record, closes it on Stop
// and raises OnRecordingComplete or OnRecordingFailed from a worker thread as the real recorder does.
// Only the members that src/Recording calls are here.
namespace ScreenRecorderLib;

public sealed class Recorder : IDisposable
{
    private readonly object _gate = new();
    private FileStream? _output;
    private string? _filePath;
    private bool _disposed;

    private Recorder(RecorderOptions options)
    {
        Options = options;
    }

    public RecorderOptions Options { get; }

    public event EventHandler<RecordingCompleteEventArgs>? OnRecordingComplete;

    public event EventHandler<RecordingFailedEventArgs>? OnRecordingFailed;

    public static Recorder CreateRecorder(RecorderOptions options) => new(options);

    /// <summary>Starts recording into <paramref name="path"/>; a file that can't be opened fails the recording.</summary>
    public void Record(string path)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        lock (_gate)
        {
            if (_output != null)
                return;
            _filePath = path;
            try
            {
                _output = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                Task.Run(() => OnRecordingFailed?.Invoke(this, new RecordingFailedEventArgs(ex.Message, path)));
            }
        }
    }

    /// <summary>Ends the recording: the file is closed and completion is raised once.</summary>
    public void Stop()
    {
        FileStream? output;
        lock (_gate)
        {
            output = _output;
            _output = null;
        }

        if (output == null)
            return;
        output.Dispose();
        string path = _filePath!;
        Task.Run(() => OnRecordingComplete?.Invoke(this, new RecordingCompleteEventArgs(path)));
    }

    public void Dispose()
    {
        lock (_gate)
        {
            _disposed = true;
            _output?.Dispose();
            _output = null;
        }
    }
}

public sealed class RecordingCompleteEventArgs(string filePath) : EventArgs
{
    public string FilePath { get; } = filePath;
}

public sealed class RecordingFailedEventArgs(string error, string filePath) : EventArgs
{
    public string Error { get; } = error;

    public string FilePath { get; } = filePath;
}
