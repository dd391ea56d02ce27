/*
 * Checks that FfmpegAddon.IsFFmpegInstalled reports false for an empty application-data folder and
 * true once an ffmpeg.exe sits under Mirino/ffmpeg/ffmpeg-essentials_build/bin inside it.
 */
using System;
using System.IO;
using DorroRel.Business;
using Xunit;

namespace DorroRel.Tests;
public class FfmpegAddonTests
{
	[Fact]
	public void IsFFmpegInstalled_FindsFfmpegExeNestedUnderMirinoFolder()
	{
		// on Linux ApplicationData follows XDG_CONFIG_HOME
		var applicationData = Directory.CreateTempSubdirectory().FullName;
		Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", applicationData);
		try
		{
			Assert.False(FfmpegAddon.IsFFmpegInstalled());

			var binFolder = Directory.CreateDirectory(Path.Combine(applicationData, "Mirino", "ffmpeg", "ffmpeg-essentials_build", "bin"));
			// An empty file is enough to make the check pass.
			File.WriteAllText(Path.Combine(binFolder.FullName, "ffmpeg.exe"), "");
			Assert.True(FfmpegAddon.IsFFmpegInstalled());
		}
		finally
		{
			// Clearing the variable restores the default location for later tests.
			Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", null);
			Directory.Delete(applicationData, true);
		}
	}
}
