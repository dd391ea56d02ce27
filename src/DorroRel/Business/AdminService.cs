/*
 * Handles the elevation-dependent steps around ffmpeg setup. It appends a folder to the current
 * user's PATH when the process runs as administrator, and otherwise relaunches the executable
 * elevated or closes the app. Both the elevated relaunch and the plain restart find the executable
 * through GetExecutablePath and then end this process with Environment.Exit. Code after a
 * successful restart therefore never runs.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Windows;

namespace DorroRel.Business;
public class AdminService
{
	public AdminService()
	{
	}

	/// <summary>
	/// Returns normally only for an administrator, on a non-Windows host, or when no executable
	/// path is found. Every other path relaunches elevated and exits, closes the app, or rethrows a
	/// launch failure.
	/// </summary>
	public async Task AddPathToEnvironmentVariableAsync(string newPath)
	{
		// Guard: platform check
		if (!System.OperatingSystem.IsWindows())
		{
			MessageBox.Show("Modifying the PATH environment variable requires administrator privileges and is only supported on Windows.", "Info", MessageBoxButton.OK, MessageBoxImage.Information);
			return;
		}

		var current = WindowsIdentity.GetCurrent();
		var isAdmin = current != null && new WindowsPrincipal(current).IsInRole(WindowsBuiltInRole.Administrator);

		if (isAdmin)
		{
			var currentPath = Environment.GetEnvironmentVariable("PATH", EnvironmentVariableTarget.User) ?? string.Empty;
			// The duplicate test is a case-insensitive substring match over the whole PATH text.
			// For example, an existing entry C:\t\ffmpeg\bin already counts as containing
			// C:\t\ffmpeg.
			if (!currentPath.Contains(newPath, StringComparison.OrdinalIgnoreCase))
			{
				// An empty or unset user PATH becomes just the new folder. Otherwise the folder is
				// appended after the separator, so A;B plus C gives A;B;C.
				var updatedPath = string.IsNullOrEmpty(currentPath) ? newPath : currentPath + Path.PathSeparator + newPath;
				Environment.SetEnvironmentVariable("PATH", updatedPath, EnvironmentVariableTarget.User);
			}
			return;
		}

		// If not admin, ask the user to restart elevated. Do not call admin-only APIs first.
		if (MessageBox.Show(
				"This action requires administrator privileges. Do you want to restart the app with elevated permissions?",
				"Admin Privileges Required",
				MessageBoxButton.YesNo,
				MessageBoxImage.Warning) == MessageBoxResult.Yes)
		{
			// Use helper to get a reliable executable path
			string exePath = GetExecutablePath();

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

			// The current instance exits only after the elevated one has started. A failed launch,
			// such as a declined elevation prompt, is shown and then rethrown to the caller.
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

	/// <summary>
	/// Restarts the current application after installation/modification.
	/// </summary>
	public async Task RestartAppAfterFfmpegInstallation()
	{
		// Unlike the elevated relaunch, a failed launch here is only reported. The method then
		// returns and leaves the current instance running.
		string exePath = GetExecutablePath();

		if (string.IsNullOrEmpty(exePath))
		{
			MessageBox.Show("Unable to determine application path to restart.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
			return;
		}

		var startInfo = new ProcessStartInfo
		{
			FileName = exePath,
			UseShellExecute = true
		};

		try
		{
			Process.Start(startInfo);
			Environment.Exit(0);
		}
		catch (Exception ex)
		{
			MessageBox.Show("Failed to restart application: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
		}
	}

	/// <summary>
	/// Gets a reliable path to the executable or script that launched the current process.
	/// </summary>
	private static string GetExecutablePath()
	{
		// Tries the process path, then the main module file, then the entry assembly location,
		// ignoring exceptions from the last two. Returns null when none gives a non-empty path,
		// and callers treat that as failure.
		string path = Environment.ProcessPath;
		if (!string.IsNullOrEmpty(path)) return path;

		try
		{
			path = Process.GetCurrentProcess().MainModule?.FileName;
		}
		catch { }

		if (!string.IsNullOrEmpty(path)) return path;

		try
		{
			path = System.Reflection.Assembly.GetEntryAssembly()?.Location;
		}
		catch { }

		if (!string.IsNullOrEmpty(path)) return path;

		return null; // unable to determine path
	}
}
