/*
 * Decides between installing and uninstalling, then either runs that path silently and returns its
 * exit code or shows the window with the dark theme. Either way, the deferred self-delete starts
 * just before exit.
 */
#nullable disable

using System;
using System.Windows;
using System.Windows.Markup;

namespace EltaLor.Setup;

/// <summary>
/// The setup and its uninstaller, one program. One with no file packed into it
/// behaves as an uninstaller, which is what a second copy of itself is.
/// </summary>
static class Program
{
	[STAThread]
	static int Main(string[] args)
	{
		var options = SetupArgs.Parse(args);
		var payload = Payload.Read();
		// A setup with no app packed into it always uninstalls, whatever the switches say.
		bool uninstall = options.Uninstall || !payload.HasApp;

		int code;
		if (options.Silent)
			code = uninstall ? UninstallSilently(options) : InstallSilently(payload, options);
		else
		{
			var app = new Application { ShutdownMode = ShutdownMode.OnMainWindowClose };
			// The theme is merged into the application resources before the window is built, so
			// its styles resolve.
			using (var stream = typeof(Program).Assembly.GetManifestResourceStream("Dark.xaml"))
				app.Resources.MergedDictionaries.Add((ResourceDictionary)XamlReader.Load(stream));

			var window = new SetupWindow(payload, options, uninstall);
			app.Run(window);
			code = window.ExitCode;
		}

		// Runs last, after the window has closed, because the cmd it starts waits for this process
		// to exit.
		Installer.RunPendingSelfDelete();
		return code;
	}

	// ---- silent -------------------------------------------------------------

	static int InstallSilently(Payload payload, SetupArgs options)
	{
		if (Installer.SystemProblem() != null) return 1;

		var installed = Installer.FindInstalled();
		var choice = new InstallChoice
		{
			Folder = options.Folder ?? installed?.Folder ?? Installer.DefaultFolder,
			DesktopShortcut = !options.NoDesktop && (installed?.DesktopShortcut ?? true),
			Claude = (options.Claude || installed?.Claude == true) && payload.HasMcp
		};

		try
		{
			Installer.CloseCopies(Installer.RunningCopies(choice.Folder));
			Installer.Install(payload, choice, (_, __) => { });
			if (options.Launch) Installer.Launch(choice.Folder);
			return 0;
		}
		catch (Exception) { return 1; }
	}

	static int UninstallSilently(SetupArgs options)
	{
		var installed = Installer.FindInstalled();
		// Nothing installed counts as success.
		if (installed == null) return 0;

		try
		{
			Installer.CloseCopies(Installer.RunningCopies(installed.Folder));
			Installer.Uninstall(installed, options.RemoveData, (_, __) => { });
			return 0;
		}
		catch (Exception) { return 1; }
	}
}
