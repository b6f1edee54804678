// Stand-in for the Windows Runtime, which does not exist under Mono: only the types and members
// that RecordingEncoder calls. The media work is handed on to ffprobe and ffmpeg.
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Media.MediaProperties;
using Windows.Storage;

namespace Windows.Foundation
{
    public enum AsyncStatus { Started, Completed, Canceled, Error }

    public interface IAsyncOperation<TResult>
    {
        AsyncStatus Status { get; }
        TResult GetResults();
    }

    public interface IAsyncActionWithProgress<TProgress>
    {
        AsyncStatus Status { get; }
        void GetResults();
    }

    /// <summary>
    /// Runs the work on a pool thread. GetResults returns its result or rethrows its error.
    /// </summary>
    internal sealed class AsyncWork<T> : IAsyncOperation<T>, IAsyncActionWithProgress<double>
    {
        private readonly Task<T> task;
        public AsyncWork(Func<T> work) { task = Task.Run(work); }
        public AsyncStatus Status { get { return !task.IsCompleted ? AsyncStatus.Started : task.IsFaulted ? AsyncStatus.Error : task.IsCanceled ? AsyncStatus.Canceled : AsyncStatus.Completed; } }
        /// <summary>
        /// GetResults waits for the work to end and rethrows its error. In the Windows Runtime,
        /// calling GetResults before the operation has completed throws instead of waiting.
        /// </summary>
        public T GetResults() { return task.GetAwaiter().GetResult(); }
        void IAsyncActionWithProgress<double>.GetResults() { GetResults(); }
    }
}

namespace Windows.Storage
{
    public enum CreationCollisionOption { ReplaceExisting }

    public sealed class StorageFile
    {
        internal string Path;
        public static IAsyncOperation<StorageFile> GetFileFromPathAsync(string path)
        {
            return new AsyncWork<StorageFile>(delegate
            {
                if (!File.Exists(path)) throw new FileNotFoundException("File not found: " + path, path);
                return new StorageFile { Path = path };
            });
        }
    }

    public sealed class StorageFolder
    {
        private string path;
        public static IAsyncOperation<StorageFolder> GetFolderFromPathAsync(string path)
        {
            return new AsyncWork<StorageFolder>(delegate
            {
                if (!Directory.Exists(path)) throw new DirectoryNotFoundException("Folder not found: " + path);
                return new StorageFolder { path = path };
            });
        }
        public IAsyncOperation<StorageFile> CreateFileAsync(string name, CreationCollisionOption option)
        {
            return new AsyncWork<StorageFile>(delegate
            {
                string file = System.IO.Path.Combine(path, name);
                File.Create(file).Dispose();
                return new StorageFile { Path = file };
            });
        }
    }
}

namespace Windows.Media.MediaProperties
{
    public enum VideoEncodingQuality { HD720p }

    public sealed class MediaRatio
    {
        public uint Numerator { get; set; }
        public uint Denominator { get; set; }
    }

    public sealed class VideoEncodingProperties
    {
        internal uint Width, Height;
        public MediaRatio FrameRate { get; private set; }
        internal VideoEncodingProperties(uint width, uint height) { Width = width; Height = height; FrameRate = new MediaRatio { Numerator = 30, Denominator = 1 }; }
    }

    /// <summary>
    /// AAC audio, the MP4 default.
    /// </summary>
    public sealed class AudioEncodingProperties
    {
    }

    public sealed class MediaEncodingProfile
    {
        public AudioEncodingProperties Audio { get; set; }
        public VideoEncodingProperties Video { get; private set; }
        public static MediaEncodingProfile CreateMp4(VideoEncodingQuality quality)
        {
            return new MediaEncodingProfile { Audio = new AudioEncodingProperties(), Video = new VideoEncodingProperties(1280, 720) };
        }
    }
}

namespace Windows.Media.Transcoding
{
    public enum TranscodeFailureReason { None, CodecNotFound }

    public sealed class PrepareTranscodeResult
    {
        internal string Arguments;
        public bool CanTranscode { get; internal set; }
        public TranscodeFailureReason FailureReason { get; internal set; }
        /// <summary>
        /// ffmpeg writes the output; a non-zero exit makes GetResults throw with its messages.
        /// </summary>
        public IAsyncActionWithProgress<double> TranscodeAsync()
        {
            return new AsyncWork<double>(delegate
            {
                string errors;
                if (MediaTranscoder.Run("ffmpeg", Arguments, out errors) != 0) throw new IOException("ffmpeg: " + errors.Trim());
                return 100;
            });
        }
    }

    public sealed class MediaTranscoder
    {
        /// <summary>
        /// This flag is stored but never read, and ffmpeg always encodes with libx264. In the
        /// Windows Runtime, the setting decides whether hardware encoders may be used.
        /// </summary>
        public bool HardwareAccelerationEnabled { get; set; }

        internal static int Run(string program, string arguments, out string output)
        {
            using (Process process = Process.Start(new ProcessStartInfo(program, arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true }))
            {
                Task<string> errors = process.StandardError.ReadToEndAsync();
                output = process.StandardOutput.ReadToEnd() + errors.Result;
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        /// <summary>
        /// The input can be transcoded when ffprobe finds a video stream in it.
        /// </summary>
        public IAsyncOperation<PrepareTranscodeResult> PrepareFileTranscodeAsync(StorageFile source, StorageFile destination, MediaEncodingProfile profile)
        {
            return new AsyncWork<PrepareTranscodeResult>(delegate
            {
                string streams;
                // CanTranscode only tests that ffprobe sees a video stream, and the profile is
                // never checked. Every refusal is reported as CodecNotFound, whereas the Windows
                // Runtime also gives reasons such as InvalidProfile or Unknown.
                bool video = Run("ffprobe", "-v error -select_streams v -show_entries stream=codec_type -of csv=p=0 \"" + source.Path + "\"", out streams) == 0 && streams.Contains("video");
                VideoEncodingProperties v = profile.Video;
                string audio = profile.Audio == null ? "-an" : "-c:a aac";
                return new PrepareTranscodeResult
                {
                    CanTranscode = video,
                    FailureReason = video ? TranscodeFailureReason.None : TranscodeFailureReason.CodecNotFound,
                    Arguments = "-y -v error -i \"" + source.Path + "\" -vf scale=" + v.Width + ":" + v.Height + " -r " + v.FrameRate.Numerator + "/" + v.FrameRate.Denominator + " -c:v libx264 -pix_fmt yuv420p " + audio + " -f mp4 \"" + destination.Path + "\""
                };
            });
        }
    }
}
