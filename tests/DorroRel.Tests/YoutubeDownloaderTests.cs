/*
 * Tests YoutubeDownloader against the real ffmpeg and ffprobe found on PATH. Synthetic one-second
 * clips are generated from ffmpeg's lavfi sources and fed to the merge and mp3 conversion. The
 * resulting streams are written back to disk and inspected with ffprobe. Run collects each
 * external call's stdout and fails the test on any non-zero exit.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using DorroRel.Business;
using Xunit;

namespace DorroRel.Tests;
public class YoutubeDownloaderTests
{
	private const string NotAYoutubeVideoLink = "https://example.com/not-a-video";

	[Fact]
	public async Task EveryDownload_RejectsALinkThatIsNotAYoutubeVideo()
	{
		// Each public entry point must throw ArgumentException for a link that is not a YouTube
		// video.
		await Assert.ThrowsAsync<ArgumentException>(() => YoutubeDownloader.GetMirinoLowQualityFileStream(NotAYoutubeVideoLink));
		await Assert.ThrowsAsync<ArgumentException>(() => YoutubeDownloader.GetMirinoQuality720pFileStream(NotAYoutubeVideoLink));
		await Assert.ThrowsAsync<ArgumentException>(() => YoutubeDownloader.GetMirinoHighQualityFileStream(NotAYoutubeVideoLink));
		await Assert.ThrowsAsync<ArgumentException>(() => YoutubeDownloader.GetMirinoMp3FileStream(NotAYoutubeVideoLink));
	}

	[Fact]
	public async Task MergeVideoAndAudio_GivesOneMp4WithVideoAndAudio_AndDeletesTheDownloads()
	{
		var videoPath = MakeClip("testsrc=duration=1:size=64x64:rate=10", ".mp4", "-c:v", "mpeg4");
		var audioPath = MakeClip("sine=duration=1", ".m4a", "-c:a", "aac");

		using (var merged = await YoutubeDownloader.MergeVideoAndAudio(videoPath, audioPath))
		{
			// csv=p=0 prints one value per line with no section prefix, so a video stream followed
			// by an audio stream reads as "video\naudio".
			Assert.Equal("video\naudio", Probe(merged, "-show_entries", "stream=codec_type"));
		}
		// Both inputs must be gone once the merge returns.
		Assert.False(File.Exists(videoPath));
		Assert.False(File.Exists(audioPath));
	}

	[Fact]
	public async Task ConvertToMp3_GivesMp3_AndThrowsWithTheExitCodeWhenFfmpegFails()
	{
		using (var mp3 = await YoutubeDownloader.ConvertToMp3(MakeClip("sine=duration=1", ".m4a", "-c:a", "aac")))
		{
			Assert.Equal("mp3", Probe(mp3, "-show_entries", "format=format_name"));
		}

		// Plain text makes ffmpeg exit with a non-zero code, which must surface as
		// InvalidOperationException.
		var notAudioPath = Path.GetTempFileName();
		File.WriteAllText(notAudioPath, "not audio");
		var error = await Assert.ThrowsAsync<InvalidOperationException>(() => YoutubeDownloader.ConvertToMp3(notAudioPath));
		Assert.Contains("exit code", error.Message);
	}

	private static string MakeClip(string lavfiSource, string extension, params string[] codecArguments)
	{
		var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + extension);
		Run("ffmpeg", new[] { "-nostdin", "-f", "lavfi", "-i", lavfiSource }, codecArguments, new[] { path });
		return path;
	}

	private static string Probe(Stream content, params string[] entries)
	{
		var path = Path.GetTempFileName();
		using (var file = File.Create(path))
		{
			// ffprobe reads from a path, so the stream is first copied to a temp file.
			content.CopyTo(file);
		}
		var output = Run("ffprobe", new[] { "-v", "error", "-of", "csv=p=0" }, entries, new[] { path });
		File.Delete(path);
		return output;
	}

	private static string Run(string fileName, params string[][] argumentGroups)
	{
		var startInfo = new ProcessStartInfo(fileName) { RedirectStandardOutput = true };
		foreach (var arguments in argumentGroups)
			foreach (var argument in arguments)
				startInfo.ArgumentList.Add(argument);
		using (var process = Process.Start(startInfo))
		{
			// Reading all output before WaitForExit keeps a full stdout pipe from blocking the
			// child process while the test waits.
			var output = process.StandardOutput.ReadToEnd();
			process.WaitForExit();
			Assert.Equal(0, process.ExitCode);
			return output.Trim();
		}
	}
}
