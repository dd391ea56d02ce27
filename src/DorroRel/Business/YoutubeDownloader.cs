/*
 * Downloads a YouTube video by link through one shared YoutubeExplode client and returns a
 * MirinoFileStream named after its title. The 360p path streams a single muxed stream. The 720p,
 * 1080p and mp3 paths download streams to temp files and pass them to ffmpeg, which either merges
 * mp4 video and audio by stream copy or re-encodes the audio to mp3. Each public method returns
 * null when no matching stream exists.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using DorroRel.Models;
using YoutubeExplode;
using YoutubeExplode.Videos.Streams;

namespace DorroRel.Business;
/// <summary>
/// Fetches YouTube videos through YoutubeExplode as MirinoFileStream; ffmpeg (found through PATH) merges the separate video and audio streams above 360p and converts audio to mp3.
/// </summary>
public static class YoutubeDownloader
{
	/// <summary>
	/// One client serves every call.
	/// </summary>
	private static readonly YoutubeClient _youtubeClient = new YoutubeClient();

	public static async Task<MirinoFileStream> GetMirinoLowQualityFileStream(string youtubeVideoLink)
	{
		var video = await _youtubeClient.Videos.GetAsync(youtubeVideoLink);
		var manifest = await _youtubeClient.Videos.Streams.GetManifestAsync(video.Id);
		// Muxed streams hold video and audio together, so no ffmpeg step is needed here.
		var streamInfo = manifest.GetMuxedStreams().Where(s => s.VideoQuality.MaxHeight <= 360).TryGetWithHighestVideoQuality();
		if (streamInfo == null)
			return null;

		var stream = await _youtubeClient.Videos.Streams.GetAsync(streamInfo);
		return new MirinoFileStream(stream, ToFileName(video.Title, streamInfo.Container.Name));
	}

	public static async Task<MirinoFileStream> GetMirinoQuality720pFileStream(string youtubeVideoLink)
	{
		return await GetMergedMp4FileStream(youtubeVideoLink, 720);
	}

	public static async Task<MirinoFileStream> GetMirinoHighQualityFileStream(string youtubeVideoLink)
	{
		return await GetMergedMp4FileStream(youtubeVideoLink, 1080);
	}

	public static async Task<MirinoFileStream> GetMirinoMp3FileStream(string youtubeVideoLink)
	{
		var video = await _youtubeClient.Videos.GetAsync(youtubeVideoLink);
		var manifest = await _youtubeClient.Videos.Streams.GetManifestAsync(video.Id);
		var audioStreamInfo = manifest.GetAudioOnlyStreams().TryGetWithHighestBitrate();
		if (audioStreamInfo == null)
			return null;

		// If the download fails, the temp file is removed here; otherwise ConvertToMp3 takes it
		// over and deletes it.
		var audioPath = Path.GetTempFileName();
		try
		{
			await _youtubeClient.Videos.Streams.DownloadAsync(audioStreamInfo, audioPath);
		}
		catch
		{
			File.Delete(audioPath);
			throw;
		}
		return new MirinoFileStream(await ConvertToMp3(audioPath), ToFileName(video.Title, "mp3"));
	}

	private static async Task<MirinoFileStream> GetMergedMp4FileStream(string youtubeVideoLink, int maxHeight)
	{
		var video = await _youtubeClient.Videos.GetAsync(youtubeVideoLink);
		var manifest = await _youtubeClient.Videos.Streams.GetManifestAsync(video.Id);
		// Both streams must be mp4 so that ffmpeg can copy them into an .mp4 without re-encoding.
		var videoStreamInfo = manifest.GetVideoOnlyStreams().Where(s => s.Container == Container.Mp4 && s.VideoQuality.MaxHeight <= maxHeight).TryGetWithHighestVideoQuality();
		var audioStreamInfo = manifest.GetAudioOnlyStreams().Where(s => s.Container == Container.Mp4).TryGetWithHighestBitrate();
		if (videoStreamInfo == null || audioStreamInfo == null)
			return null;

		var videoPath = Path.GetTempFileName();
		var audioPath = Path.GetTempFileName();
		try
		{
			await _youtubeClient.Videos.Streams.DownloadAsync(videoStreamInfo, videoPath);
			await _youtubeClient.Videos.Streams.DownloadAsync(audioStreamInfo, audioPath);
		}
		catch
		{
			File.Delete(videoPath);
			File.Delete(audioPath);
			throw;
		}
		return new MirinoFileStream(await MergeVideoAndAudio(videoPath, audioPath), ToFileName(video.Title, "mp4"));
	}

	internal static Task<Stream> MergeVideoAndAudio(string videoPath, string audioPath)
	{
		return RunFfmpegAsync(new[] { videoPath, audioPath }, ".mp4", "-c", "copy");
	}

	internal static Task<Stream> ConvertToMp3(string audioPath)
	{
		return RunFfmpegAsync(new[] { audioPath }, ".mp3", "-vn", "-c:a", "libmp3lame");
	}

	/// <summary>
	/// Runs ffmpeg on the input files into a new temp file, deletes the inputs, and returns the output opened to be deleted when closed.
	/// </summary>
	private static async Task<Stream> RunFfmpegAsync(string[] inputPaths, string outputExtension, params string[] codecArguments)
	{
		// The output name ends in the requested extension, which ffmpeg uses to pick the output
		// format.
		var outputPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + outputExtension);
		var startInfo = new ProcessStartInfo
		{
			FileName = "ffmpeg",
			UseShellExecute = false,
			CreateNoWindow = true
		};
		// For a merge this builds "ffmpeg -nostdin -i video -i audio -c copy output.mp4";
		// ArgumentList passes each path as one argument, so spaces in paths need no quoting.
		startInfo.ArgumentList.Add("-nostdin");
		foreach (var inputPath in inputPaths)
		{
			startInfo.ArgumentList.Add("-i");
			startInfo.ArgumentList.Add(inputPath);
		}
		foreach (var codecArgument in codecArguments)
			startInfo.ArgumentList.Add(codecArgument);
		startInfo.ArgumentList.Add(outputPath);

		try
		{
			using (var process = Process.Start(startInfo))
			{
				await process.WaitForExitAsync();
				if (process.ExitCode != 0)
				{
					// A failed run may leave a partial output file, so it is removed before
					// throwing.
					File.Delete(outputPath);
					throw new InvalidOperationException("ffmpeg failed with exit code " + process.ExitCode + ".");
				}
			}
		}
		finally
		{
			// Inputs are deleted whether ffmpeg succeeded, failed or could not start, so callers
			// never have to clean them up.
			foreach (var inputPath in inputPaths)
				File.Delete(inputPath);
		}

		// DeleteOnClose removes the output file when the caller disposes the returned stream.
		return new FileStream(outputPath, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, FileOptions.DeleteOnClose);
	}

	private static string ToFileName(string title, string extension)
	{
		// Each invalid file-name character becomes an underscore, so "a/b" with "mp4" gives
		// "a_b.mp4".
		return string.Join("_", title.Split(Path.GetInvalidFileNameChars())) + "." + extension;
	}
}
