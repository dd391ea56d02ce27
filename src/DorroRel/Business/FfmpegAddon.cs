/*
 * Detects, downloads and installs ffmpeg under the user's roaming application data folder.
 * DownloadAndSetupFFmpegAsync first enforces administrator rights, which may relaunch or close the
 * app. It then streams the release zip to the temp folder, extracts it and locates ffmpeg.exe at
 * any depth. The folder holding that exe is returned and, when an AdminService is available, added
 * to the user PATH. IsFFmpegInstalled uses the same recursive search, so any install this class
 * performs is found by it afterwards.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.IO.Compression;
using System.Windows;

namespace DorroRel.Business;
/// <summary>
/// Provides methods to check if ffmpeg is installed and, optionally, to download and set it up.
/// </summary>
public class FfmpegAddon
{
	/// <summary>
	/// Null when the parameterless constructor is used, as the main window does. In that case only
	/// the argument passed to DownloadAndSetupFFmpegAsync can supply an AdminService.
	/// </summary>
	private readonly AdminService _adminService;

	public FfmpegAddon(AdminService adminService)
	{
		_adminService = adminService;
	}

	public FfmpegAddon() { }

	/// <summary>
	/// Returns true if ffmpeg.exe exists in the default ffmpeg folder inside ApplicationData\Mirino\ffmpeg.
	/// </summary>
	public static bool IsFFmpegInstalled()
	{
		// Checking the folder first matters because Directory.GetFiles throws on a missing
		// directory. Any ffmpeg.exe anywhere below the folder counts as installed.
		var ffmpegFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Mirino", "ffmpeg");

		// quick existence check
		if (!Directory.Exists(ffmpegFolder))
			return false;

		// recursive search for ffmpeg.exe
		var found = Directory.GetFiles(ffmpegFolder, "ffmpeg.exe", SearchOption.AllDirectories).FirstOrDefault();
		return !string.IsNullOrEmpty(found);
	}

	/// <summary>
	/// Unlike AdminService, this variant never prompts or relaunches. It throws
	/// UnauthorizedAccessException when the process is not elevated and has no platform guard of
	/// its own.
	/// </summary>
	public static void AddPathToEnvironmentVariable(string newPath)
	{
		// Check if the current process is elevated (has admin rights)
		var identity = System.Security.Principal.WindowsIdentity.GetCurrent();
		var principal = new System.Security.Principal.WindowsPrincipal(identity);
		if (principal.IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator))
		{
			var currentPath = Environment.GetEnvironmentVariable("PATH", EnvironmentVariableTarget.User) ?? string.Empty;
			if (!currentPath.Contains(newPath, StringComparison.OrdinalIgnoreCase))
			{
				var updatedPath = string.IsNullOrEmpty(currentPath) ? newPath : currentPath + Path.PathSeparator + newPath;
				Environment.SetEnvironmentVariable("PATH", updatedPath, EnvironmentVariableTarget.User);
			}
		}
		else
		{
			throw new UnauthorizedAccessException("Administrator privileges are required to modify the system PATH.");
		}
	}

	/// <summary>
	/// The argument takes precedence over the injected instance. If both are null the install still
	/// completes and returns the folder, but PATH is left untouched here.
	/// </summary>
	public async Task<string> DownloadAndSetupFFmpegAsync(AdminService adminService)
	{
		// If adminService is provided, it will override the injected instance.
		var adminSvc = adminService ?? _adminService;

		// For a non-administrator this call either relaunches elevated or closes the app, so the
		// download below runs only when elevated or off Windows.
		await CheckIfAppIsRunningAsAdminAsync();

		const string ffmpegUrl = "https://www.gyan.dev/ffmpeg/builds/ffmpeg-release-essentials.zip";
		// Uses a fixed temp file name. FileMode.Create below overwrites any earlier zip left at
		// that path.
		var downloadPath = Path.Combine(Path.GetTempPath(), "ffmpeg.zip");
		var appDataMirino = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Mirino");
		var ffmpegFolder = Path.Combine(appDataMirino, "ffmpeg");

		try
		{
			// Ensure destination exists
			Directory.CreateDirectory(ffmpegFolder);

			using (var client = new HttpClient
			{
				Timeout = TimeSpan.FromMinutes(23)
			})
			using (var response = await client.GetAsync(ffmpegUrl, HttpCompletionOption.ResponseHeadersRead))
			{
				response.EnsureSuccessStatusCode();
				using (var fs = new FileStream(downloadPath, FileMode.Create, FileAccess.Write, FileShare.None))
				{
					await response.Content.CopyToAsync(fs);
				}
			}

			// Extract zip to ffmpeg folder
			if (File.Exists(downloadPath))
			{
				// Overwriting lets a repeated install extract over an earlier one. The zip is
				// deleted only after a successful extraction.
				ZipFile.ExtractToDirectory(downloadPath, ffmpegFolder, overwriteFiles: true);
				File.Delete(downloadPath);
			}

			// Find ffmpeg.exe (may be nested in subfolder like 'ffmpeg-...-essentials_build\bin\ffmpeg.exe')
			var foundExe = Directory.GetFiles(ffmpegFolder, "ffmpeg.exe", SearchOption.AllDirectories).FirstOrDefault();
			// Takes the first match from the recursive search. With the release archive this is
			// normally inside a versioned subfolder's bin directory.
			if (string.IsNullOrEmpty(foundExe))
			{
				throw new FileNotFoundException("ffmpeg executable not found after extraction.");
			}

			// The directory containing ffmpeg.exe is what we should add to PATH
			var ffmpegExecutablePath = Path.GetDirectoryName(foundExe) ?? ffmpegFolder;

			// If an AdminService is available, use it to add the path with elevation handling.
			if (adminSvc != null)
			{
				// A PATH failure is downgraded to a warning dialog. The install is still reported
				// as successful and the folder is returned.
				try
				{
					await adminSvc.AddPathToEnvironmentVariableAsync(ffmpegExecutablePath);
				}
				catch (Exception ex)
				{
					MessageBox.Show("Failed to update PATH: " + ex.Message, "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
				}
			}

			return ffmpegExecutablePath;
		}
		catch (Exception ex)
		{
			// Shows the error and rethrows, so a caller that also reports errors shows a second
			// dialog.
			MessageBox.Show("Failed to download or setup ffmpeg: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
			throw;
		}
	}

	/// <summary>
	/// Same elevation flow as AdminService.AddPathToEnvironmentVariableAsync, but without touching
	/// PATH. It returns normally only when already administrator, off Windows, or when no
	/// executable path is found.
	/// </summary>
	private async Task CheckIfAppIsRunningAsAdminAsync()
	{
		// Guard: platform check
		if (!System.OperatingSystem.IsWindows())
		{
			MessageBox.Show("Modifying the PATH environment variable requires administrator privileges and is only supported on Windows.", "Info", MessageBoxButton.OK, MessageBoxImage.Information);
			return;
		}

		var current = System.Security.Principal.WindowsIdentity.GetCurrent();
		var isAdmin = current != null && new System.Security.Principal.WindowsPrincipal(current).IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator);

		if (!isAdmin)
		{
			if (MessageBox.Show(
					"This action requires administrator privileges. Do you want to restart the app with elevated permissions?",
					"Admin Privileges Required",
					MessageBoxButton.YesNo,
					MessageBoxImage.Warning) == MessageBoxResult.Yes)
			{
				var exePath = GetExecutablePath();
				if (string.IsNullOrEmpty(exePath))
				{
					MessageBox.Show("Unable to determine application path to restart with elevated privileges.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
					return;
				}

				var startInfo = new ProcessStartInfo
				{
					FileName = exePath,
					UseShellExecute = true,
					Verb = "runas"
				};

				try
				{
					Process.Start(startInfo);
					Environment.Exit(0);
				}
				catch (Exception ex)
				{
					MessageBox.Show("Failed to restart with admin privileges: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
					throw;
				}
			}
			else
			{
				MessageBox.Show("This action is required, the application will be closed.", "Close", MessageBoxButton.OK, MessageBoxImage.Warning);
				Environment.Exit(0);
			}
		}
	}

	/// <summary>
	/// Same three-step fallback as in AdminService. Returns null when none of the sources yields a
	/// path.
	/// </summary>
	private static string GetExecutablePath()
	{
		string path = Environment.ProcessPath;
		if (!string.IsNullOrEmpty(path)) return path;

		try
		{
			path = System.Diagnostics.Process.GetCurrentProcess().MainModule?.FileName;
		}
		catch { }

		if (!string.IsNullOrEmpty(path)) return path;

		try
		{
			path = System.Reflection.Assembly.GetEntryAssembly()?.Location;
		}
		catch { }

		if (!string.IsNullOrEmpty(path)) return path;

		return null;
	}
}
