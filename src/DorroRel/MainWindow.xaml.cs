/*
 * Binds the main window to itself. It exposes a link, progress, status and four download commands
 * whose availability follows IsLoading. On load it checks for ffmpeg and, if missing, installs it,
 * adds it to PATH and restarts the app. Each download command validates the link and asks
 * YoutubeDownloader for a stream. The user then picks a save location, and the stream is copied
 * there. IsLoading is set before the first await and cleared in finally, so the commands stay
 * disabled for the whole operation.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Net.Http;
using System.Windows.Input;
using DorroRel.Business;
using System.Runtime.CompilerServices;
using DorroRel.Models;
using Microsoft.Win32;

namespace DorroRel;

public partial class MainWindow : Window, INotifyPropertyChanged
{
	/// <summary>
	/// Null when the window is built with the parameterless constructor. CheckIfFfmpegExists
	/// creates one on demand.
	/// </summary>
	private AdminService _adminService;
	public ICommand DownloadVideoFileLowQualityCommand { get; }
	public ICommand DownloadVideoFileQuality720pCommand { get; }
	public ICommand DownloadVideoFileHighQualityCommand { get; }
	public ICommand DownloadAudioFileMp3Command { get; }
	/// <summary>
	/// Created without an AdminService, so the service must be passed explicitly to
	/// DownloadAndSetupFFmpegAsync.
	/// </summary>
	private FfmpegAddon _ffmpegAddon = new FfmpegAddon();

	public MainWindow() : this(null)
	{
	}

	public MainWindow(AdminService adminService)
	{
		InitializeComponent();

		_adminService = adminService;

		Loaded += MainWindow_Loaded;
		DataContext = this;

		// Each command disables itself while IsLoading is true. That works only because
		// IsLoading's setter raises CanExecuteChanged on every command.
		DownloadVideoFileLowQualityCommand = new AsyncCommand(
			 execute: () => DownloadVideoFileLowQuality(),
			 canExecute: () => !IsLoading);

		DownloadVideoFileQuality720pCommand = new AsyncCommand(
			 execute: () => DownloadVideoFileQuality720p(),
			 canExecute: () => !IsLoading);

		DownloadVideoFileHighQualityCommand = new AsyncCommand(
			 execute: () => DownloadVideoFileHighQuality(),
			 canExecute: () => !IsLoading);

		DownloadAudioFileMp3Command = new AsyncCommand(
			execute: () => DownloadAudioFileMp3(),
			canExecute: () => !IsLoading);
	}

	/// <summary>
	/// Exceptions are caught here because an async void handler has no caller to observe them.
	/// </summary>
	private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
	{
		try
		{
			// run the FFmpeg check in background without blocking UI render
			await CheckIfFfmpegExists();
		}
		catch (Exception ex)
		{
			MessageBox.Show("Erreur lors de l'initialisation : " + ex.Message, "Erreur", MessageBoxButton.OK, MessageBoxImage.Error);
		}
	}

	private string _youtubeVideoLink;
	public string YoutubeVideoLink
	{
		get => _youtubeVideoLink;
		set
		{
			_youtubeVideoLink = value;
			OnPropertyChanged(nameof(YoutubeVideoLink));
		}
	}

	private int _progress;
	public int Progress
	{
		get => _progress;
		set
		{
			_progress = value;
			OnPropertyChanged(nameof(Progress));
		}
	}

	private bool _isLoading;
	public bool IsLoading
    {
		get => _isLoading;
		set
		{
			// Notifies only on a real change. It then tells every command to re-query CanExecute,
			// so bound buttons enable or disable at once.
			if (_isLoading != value)
			{
				_isLoading = value;
				OnPropertyChanged(nameof(IsLoading));

				((AsyncCommand)DownloadVideoFileLowQualityCommand)?.RaiseCanExecuteChanged();
				((AsyncCommand)DownloadVideoFileQuality720pCommand)?.RaiseCanExecuteChanged();
				((AsyncCommand)DownloadVideoFileHighQualityCommand)?.RaiseCanExecuteChanged();
				((AsyncCommand)DownloadAudioFileMp3Command)?.RaiseCanExecuteChanged();
			}
		}
	}

	private bool _ffmpegExists;
	public bool FfmpegExists
	{
		get => _ffmpegExists;
		set
		{
			_ffmpegExists = value;
			OnPropertyChanged(nameof(FfmpegExists));
		}
	}

	private string _statusMessage;
	public string StatusMessage
	{
		get => _statusMessage;
		set
		{
			_statusMessage = value;
			OnPropertyChanged(nameof(StatusMessage));
		}
	}

	public event PropertyChangedEventHandler PropertyChanged;

	private void OnPropertyChanged(string propertyName)
	{
		PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
	}

	/// <summary>
	/// When ffmpeg is found, only the flag and status are set. Otherwise it installs ffmpeg, keeps
	/// the commands disabled during the install, and ends by restarting the app.
	/// </summary>
	private async Task CheckIfFfmpegExists()
	{
		FfmpegExists = FfmpegAddon.IsFFmpegInstalled();
		if (!FfmpegExists)
		{
			IsLoading = true;
			StatusMessage = "Installing FFmpeg...";

			// initialize AdminService lazily if not injected
			if (_adminService == null)
			{
				_adminService = new AdminService();
			}

			// DownloadAndSetupFFmpegAsync already adds the folder to PATH through this same
			// service. The second AddPath call normally finds it present and changes nothing,
			// though it repeats the platform and admin checks.
			try
			{
				// Start the FFmpeg download and setup, passing the underlying AdminService
				var installedPath = await _ffmpegAddon.DownloadAndSetupFFmpegAsync(_adminService);

				// Update PATH with elevation via the AdminService wrapper
				await _adminService.AddPathToEnvironmentVariableAsync(installedPath);

				FfmpegExists = true;
				// The SetEnvironmentVariable that follows changes only this process's own PATH,
				// appending the folder after the inherited value.
				StatusMessage = "FFmpeg installed. Restarting...";

				// Restart the app so the updated PATH is picked up
				Environment.SetEnvironmentVariable("PATH", Environment.GetEnvironmentVariable("PATH") + Path.PathSeparator + installedPath);
				// On a successful launch this call exits the process. If launching fails, it
				// returns after its own dialog and the finally block clears IsLoading.
				await _adminService.RestartAppAfterFfmpegInstallation();
			}
			catch (Exception ex)
			{
				// Failures from the download arrive here after FfmpegAddon has already shown its
				// own error dialog.
				StatusMessage = "Erreur lors de l'installation de FFmpeg : " + ex.Message;
				MessageBox.Show(StatusMessage, "Erreur", MessageBoxButton.OK, MessageBoxImage.Error);
				return;
			}
			finally
			{
				IsLoading = false;
			}

			return;
		}

		FfmpegExists = true;
		StatusMessage = "FFmpeg exists";
	}

	/// <summary>
	/// Nothing is written, and the stream is left unread, when the dialog is cancelled. Only the
	/// file-name part of the suggestion is offered.
	/// </summary>
	private async Task SaveStreamToFileAsync(Stream input, string suggestedFileName)
	{
		var dlg = new SaveFileDialog
		{
			FileName = Path.GetFileName(suggestedFileName),
			Filter = "All files|*.*"
		};

		if (dlg.ShowDialog() == true)
		{
			// ensure stream position is start
			if (input.CanSeek) input.Seek(0, SeekOrigin.Begin);

			using (var outFs = File.Create(dlg.FileName))
			{
				// copy asynchronously
				await input.CopyToAsync(outFs);
			}
		}
	}

	#region commands

	/// <summary>
	/// The same pattern is repeated by the three methods below with a different YoutubeDownloader
	/// call and status text. An early return inside try still runs finally, so IsLoading is always
	/// cleared.
	/// </summary>
	public async Task DownloadVideoFileLowQuality()
	{
		if (string.IsNullOrWhiteSpace(YoutubeVideoLink))
		{
			MessageBox.Show("Please provide a YouTube link.", "Info", MessageBoxButton.OK, MessageBoxImage.Information);
			return;
		}

		IsLoading = true;
		StatusMessage = "Downloading 360p video...";

		try
		{
			MirinoFileStream file = await YoutubeDownloader.GetMirinoLowQualityFileStream(YoutubeVideoLink);
			if (file == null || file.fileStream == null)
			{
				MessageBox.Show("Aucun fichier récupéré.", "Erreur", MessageBoxButton.OK, MessageBoxImage.Error);
				return;
			}

			await SaveStreamToFileAsync(file.fileStream, file.fileName);
			// The stream is disposed here only after a save completes without throwing.
			file.fileStream.Dispose();
			StatusMessage = "Download complete";
		}
		catch (Exception ex)
		{
			StatusMessage = "Erreur lors du téléchargement : " + ex.Message;
			MessageBox.Show(StatusMessage, "Erreur", MessageBoxButton.OK, MessageBoxImage.Error);
			return;
		}
		finally
		{
			IsLoading = false;
		}
	}

	public async Task DownloadVideoFileQuality720p()
	{
		if (string.IsNullOrWhiteSpace(YoutubeVideoLink))
		{
			MessageBox.Show("Please provide a YouTube link.", "Info", MessageBoxButton.OK, MessageBoxImage.Information);
			return;
		}

		IsLoading = true;
		StatusMessage = "Downloading 720p video...";

		try
		{
			MirinoFileStream file = await YoutubeDownloader.GetMirinoQuality720pFileStream(YoutubeVideoLink);
			if (file == null || file.fileStream == null)
			{
				MessageBox.Show("Aucun fichier récupéré.", "Erreur", MessageBoxButton.OK, MessageBoxImage.Error);
				return;
			}

			await SaveStreamToFileAsync(file.fileStream, file.fileName);
			file.fileStream.Dispose();
			StatusMessage = "Download complete";
		}
		catch (Exception ex)
		{
			StatusMessage = "Erreur lors du téléchargement : " + ex.Message;
			MessageBox.Show(StatusMessage, "Erreur", MessageBoxButton.OK, MessageBoxImage.Error);
			return;
		}
		finally
		{
			IsLoading = false;
		}
	}

	public async Task DownloadVideoFileHighQuality()
	{
		if (string.IsNullOrWhiteSpace(YoutubeVideoLink))
		{
			MessageBox.Show("Please provide a YouTube link.", "Info", MessageBoxButton.OK, MessageBoxImage.Information);
			return;
		}

		IsLoading = true;
		StatusMessage = "Downloading 1080p video...";

		try
		{
			MirinoFileStream file = await YoutubeDownloader.GetMirinoHighQualityFileStream(YoutubeVideoLink);
			if (file == null || file.fileStream == null)
			{
				MessageBox.Show("Aucun fichier récupéré.", "Erreur", MessageBoxButton.OK, MessageBoxImage.Error);
				return;
			}

			await SaveStreamToFileAsync(file.fileStream, file.fileName);
			file.fileStream.Dispose();
			StatusMessage = "Download complete";
		}
		catch (Exception ex)
		{
			StatusMessage = "Erreur lors du téléchargement : " + ex.Message;
			MessageBox.Show(StatusMessage, "Erreur", MessageBoxButton.OK, MessageBoxImage.Error);
			return;
		}
		finally
		{
			IsLoading = false;
		}
	}

	public async Task DownloadAudioFileMp3()
	{
		if (string.IsNullOrWhiteSpace(YoutubeVideoLink))
		{
			MessageBox.Show("Please provide a YouTube link.", "Info", MessageBoxButton.OK, MessageBoxImage.Information);
			return;
		}

		IsLoading = true;
		StatusMessage = "Downloading audio MP3...";

		try
		{
			MirinoFileStream file = await YoutubeDownloader.GetMirinoMp3FileStream(YoutubeVideoLink);
			if (file == null || file.fileStream == null)
			{
				MessageBox.Show("Aucun fichier récupéré.", "Erreur", MessageBoxButton.OK, MessageBoxImage.Error);
				return;
			}

			await SaveStreamToFileAsync(file.fileStream, file.fileName);
			file.fileStream.Dispose();
			StatusMessage = "Download complete";
		}
		catch (Exception ex)
		{
			StatusMessage = "Erreur lors du téléchargement : " + ex.Message;
			MessageBox.Show(StatusMessage, "Erreur", MessageBoxButton.OK, MessageBoxImage.Error);
			return;
		}
		finally
		{
			IsLoading = false;
		}
	}

	#endregion

	/// <summary>
	/// Minimal ICommand for async work. CanExecute is re-queried only when RaiseCanExecuteChanged
	/// is called, not by WPF's global requery.
	/// </summary>
	private class AsyncCommand : ICommand
	{
		private readonly Func<Task> _execute;
		private readonly Func<bool> _canExecute;

		public AsyncCommand(Func<Task> execute, Func<bool> canExecute = null)
		{
			_execute = execute ?? throw new ArgumentNullException(nameof(execute));
			_canExecute = canExecute;
		}

		/// <summary>
		/// With no predicate supplied, the command is always enabled.
		/// </summary>
		public bool CanExecute(object parameter) => _canExecute?.Invoke() ?? true;

		public async void Execute(object parameter)
		{
			try
			{
				// The download method runs synchronously up to its first await, so IsLoading is
				// already true when control returns here. Because of ConfigureAwait(false), the
				// catch may run on a worker thread, which is why the dialog goes through the
				// dispatcher.
				await _execute().ConfigureAwait(false);
			}
			catch (Exception ex)
			{
				// use the current application dispatcher for showing error
				Application.Current?.Dispatcher.Invoke(() =>
					MessageBox.Show("Unexpected error: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error));
			}
		}

		public event EventHandler CanExecuteChanged;

		public void RaiseCanExecuteChanged()
		{
			CanExecuteChanged?.Invoke(this, EventArgs.Empty);
		}
	}
}
