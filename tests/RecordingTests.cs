/*
 * Runs the RecordingFrame and RecordingEncoder programs as separate processes on files in a fresh
 * folder, then checks their exit codes, their error output and the files they leave behind. The
 * frame tests feed it JSON lines of machine samples and expect one numbered JPEG per good line.
 * The encoder tests make their input with ffmpeg and read the result back with ffprobe, so both
 * tools must be on the path.
 */
using System.Drawing;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using Xunit;

public class RecordingTests
{
    /// <summary>
    /// Builds one JSON line with fixed machine, batch and reading fields. Temperature may be null,
    /// at is the sample time, and inputs is an array of that many nulls; for example, 18 gives
    /// eighteen nulls.
    /// </summary>
    private static string Sample(float? temperature, double at, int inputs)
    {
        return new JavaScriptSerializer().Serialize(new { machine = "Jet 01", batch = "B-7", time = "08:00:00", temperature = temperature, at = at, ma = 8.2, quality = "good", inputs = new bool?[inputs] });
    }

    [Fact]
    public void RecordingFrameWritesAFramePerSample()
    {
        string folder = Programs.Folder(), samples = Path.Combine(folder, "samples.jsonl"), frames = Path.Combine(folder, "frames");
        // The middle sample has no temperature, yet it must still give a frame. The three lines
        // give three five-digit names counting up from 00000.
        File.WriteAllLines(samples, new[] { Sample(40.5f, 0, 18), Sample(null, 10, 18), Sample(95, 20, 18) });
        Assert.Equal(0, Programs.Exe("RecordingFrame.exe", Programs.Quote(samples) + " " + Programs.Quote(frames)).Code);
        Assert.Equal(new[] { "00000.jpg", "00001.jpg", "00002.jpg" }, Directory.GetFiles(frames).Select(Path.GetFileName).OrderBy(name => name));
        using (Image image = Image.FromFile(Path.Combine(frames, "00002.jpg"))) Assert.Equal(new Size(1280, 720), image.Size);
    }

    [Fact]
    public void RecordingFrameStopsAtABadLineAndKeepsEarlierFrames()
    {
        string folder = Programs.Folder(), samples = Path.Combine(folder, "samples.jsonl"), frames = Path.Combine(folder, "frames");
        // Renaming "at" to "since" makes the middle line unusable. The run must then exit 1 with a
        // single error line. Only the first frame may remain and the third line gets none, so the
        // program stops at the bad line instead of skipping it.
        File.WriteAllLines(samples, new[] { Sample(40.5f, 0, 18), Sample(41, 10, 18).Replace("\"at\"", "\"since\""), Sample(42, 20, 18) });
        Programs.Result run = Programs.Exe("RecordingFrame.exe", Programs.Quote(samples) + " " + Programs.Quote(frames));
        Assert.Equal(1, run.Code);
        Assert.Single(run.Error.Trim().Split('\n'));
        Assert.Equal(new[] { "00000.jpg" }, Directory.GetFiles(frames).Select(Path.GetFileName));
    }

    [Fact]
    public void RecordingEncoderWritesA720pMp4AtFiveFramesASecond()
    {
        string folder = Programs.Folder(), input = Path.Combine(folder, "input.avi"), output = Path.Combine(folder, "out.mp4");
        // Makes a two-second 320x240 MJPEG AVI at 10 frames a second with a sine audio track. The
        // encoder therefore has to scale the picture and change its rate.
        Assert.Equal(0, Programs.Run("ffmpeg", "-v error -f lavfi -i testsrc=size=320x240:rate=10 -f lavfi -i sine -t 2 -c:v mjpeg " + Programs.Quote(input)).Code);
        Programs.Result run = Programs.Exe("RecordingEncoder.exe", Programs.Quote(input) + " " + Programs.Quote(output));
        Assert.True(run.Code == 0, run.Error);
        // The probe must print exactly one stream line, so the output keeps no audio stream
        // although the input had one. That stream must be 1280x720 at 5/1.
        Assert.Equal("video,1280,720,5/1", Programs.Run("ffprobe", "-v error -show_entries stream=codec_type,width,height,r_frame_rate -of csv=p=0 " + Programs.Quote(output)).Output.Trim());
    }

    [Fact]
    public void RecordingEncoderRefusesAnInputThatIsNotMedia()
    {
        string folder = Programs.Folder(), input = Path.Combine(folder, "notes.txt");
        File.WriteAllText(input, "no video here");
        Programs.Result run = Programs.Exe("RecordingEncoder.exe", Programs.Quote(input) + " " + Programs.Quote(Path.Combine(folder, "out.mp4")));
        Assert.Equal(1, run.Code);
        // Plain text holds no video stream, so the encoder must exit 1 with its error prefixed
        // "Windows encoder: ".
        Assert.Contains("Windows encoder: ", run.Error);
    }
}
