/*
 * Converts the media file named by the first argument into a video-only 720p MP4 at five frames
 * per second, written to the path in the second argument, using Windows transcoding with hardware
 * acceleration turned off. Main runs Encode and turns any exception into exit code 1, with the
 * error text on stderr. Each asynchronous call is finished by checking its status every 50 ms.
 */
using System;
using System.IO;
using System.Threading;
using Windows.Foundation;
using Windows.Media.MediaProperties;
using Windows.Media.Transcoding;
using Windows.Storage;

class RecordingEncoder {
	static int Main (string [] args) {
		try {
			Encode (args);
			return 0;
		} catch (Exception error) {
			Console.Error.WriteLine (error.ToString ());
			return 1;
		}
	}

	/// <summary>
	/// Polling stops once the status leaves Started; GetResults then returns the value or raises
	/// the operation's error.
	/// </summary>
	static T Wait<T> (IAsyncOperation<T> operation) {
		while (operation.Status == AsyncStatus.Started)
			Thread.Sleep (50);
		return operation.GetResults ();
	}

	static void Encode (string [] args) {
		StorageFile input = Wait (StorageFile.GetFileFromPathAsync (Path.GetFullPath (args [0])));
		StorageFolder folder = Wait (StorageFolder.GetFolderFromPathAsync (Path.GetDirectoryName (Path.GetFullPath (args [1]))));
		// Any file already at the output path is overwritten.
		StorageFile output = Wait (folder.CreateFileAsync (Path.GetFileName (args [1]), CreationCollisionOption.ReplaceExisting));
		MediaEncodingProfile profile = MediaEncodingProfile.CreateMp4 (VideoEncodingQuality.HD720p);
		// A null audio profile leaves sound out of the output.
		profile.Audio = null;
		profile.Video.FrameRate.Numerator = 5;
		profile.Video.FrameRate.Denominator = 1;
		var transcoder = new MediaTranscoder ();
		transcoder.HardwareAccelerationEnabled = false;
		PrepareTranscodeResult prepared = Wait (transcoder.PrepareFileTranscodeAsync (input, output, profile));
		if (!prepared.CanTranscode)
			throw new Exception ("Windows encoder: " + prepared.FailureReason);
		IAsyncActionWithProgress<double> transcode = prepared.TranscodeAsync ();
		while (transcode.Status == AsyncStatus.Started)
			Thread.Sleep (50);
		// Raises the error of a failed transcode so Main reports it.
		transcode.GetResults ();
	}
}
