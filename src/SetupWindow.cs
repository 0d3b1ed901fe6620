/*
 * The setup's window, built in code and styled by Dark.xaml. Installing, it shows the options page
 * prefilled as the silent install is, then progress, then a done page; uninstalling, a page naming
 * the installed folder, then progress and done. Installer does the work off the UI thread, and any
 * failure is shown with its message. ExitCode tells Program how it ended.
 */
#nullable disable

using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace EltaLor.Setup;

/// <summary>The install or uninstall window, one page at a time.</summary>
sealed class SetupWindow : Window
{
	readonly Payload _payload;
	readonly SetupArgs _options;
	readonly Installed _installed;
	readonly StackPanel _page = new();
	readonly StackPanel _buttons = new()
	{
		Orientation = Orientation.Horizontal,
		HorizontalAlignment = HorizontalAlignment.Right,
		Margin = new Thickness(0, 16, 0, 0)
	};
	/// <summary>While Install or Uninstall runs, the window stays open so it isn't cut off halfway.</summary>
	bool _busy;

	/// <summary>
	/// 0 when the install or uninstall finished, or there was nothing to remove; 1 on a failure, a
	/// system problem, or a close before it finished.
	/// </summary>
	public int ExitCode { get; private set; } = 1;

	public SetupWindow(Payload payload, SetupArgs options, bool uninstall)
	{
		_payload = payload;
		_options = options;
		Title = uninstall ? "Uninstall " + Installer.AppName : Installer.AppName + " Setup";
		Width = 520;
		SizeToContent = SizeToContent.Height;
		ResizeMode = ResizeMode.NoResize;
		WindowStartupLocation = WindowStartupLocation.CenterScreen;
		SetResourceReference(BackgroundProperty, "WindowBackground");
		SetResourceReference(ForegroundProperty, "TextBrush");

		var root = new DockPanel { Margin = new Thickness(24) };
		DockPanel.SetDock(_buttons, Dock.Bottom);
		root.Children.Add(_buttons);
		root.Children.Add(_page);
		Content = root;
		Closing += (_, e) => e.Cancel = _busy;

		_installed = Installer.FindInstalled();
		if (uninstall) ShowUninstall();
		else ShowInstall();
	}

	// ---- installing ---------------------------------------------------------

	void ShowInstall()
	{
		var problem = Installer.SystemProblem();
		if (problem != null)
		{
			ShowPage("Can't install " + Installer.AppName, new[] { Note(problem) }, PageButton("Close", Close, primary: true));
			return;
		}

		// Prefilled as InstallSilently chooses, so the window and --silent install the same way.
		var folder = new TextBox { Text = _options.Folder ?? _installed?.Folder ?? Installer.DefaultFolder };
		var desktop = new CheckBox { Content = "Create a desktop shortcut", IsChecked = !_options.NoDesktop && (_installed?.DesktopShortcut ?? true) };
		var claude = new CheckBox { Content = "Add the Claude integration", IsChecked = _options.Claude || _installed?.Claude == true };
		var space = Note("");
		void ShowSpace() => space.Text = "Space needed: " + Megabytes(_payload.SizeOf(Installer.AppExe)
			+ (claude.IsChecked == true ? _payload.SizeOf(Installer.McpExe) : 0) + _payload.SizeOf(Installer.UninstallExe));
		claude.Checked += (_, __) => ShowSpace();
		claude.Unchecked += (_, __) => ShowSpace();
		ShowSpace();

		var parts = new List<UIElement>
		{
			Note(_installed?.Version is { Length: > 0 } found
				? "Version " + found + " is installed. This is version " + Installer.Version + "."
				: "This is version " + Installer.Version + "."),
			Note("Install to:"),
			folder,
			desktop
		};
		// The integration can only be offered when its program is packed.
		if (_payload.HasMcp) parts.Add(claude);
		parts.Add(space);

		ShowPage("Install " + Installer.AppName, parts.ToArray(),
			PageButton("Install", () =>
			{
				string path;
				try { path = Path.GetFullPath(folder.Text.Trim()); }
				catch (Exception ex)
				{
					MessageBox.Show(this, ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Warning);
					return;
				}
				// Read here, since the controls can't be read from the thread that installs.
				var choice = new InstallChoice { Folder = path, DesktopShortcut = desktop.IsChecked == true, Claude = claude.IsChecked == true && _payload.HasMcp };
				Run("Installing " + Installer.AppName, path, report => Installer.Install(_payload, choice, report), () => ShowInstalled(path));
			}, primary: true),
			PageButton("Cancel", Close));
	}

	void ShowInstalled(string folder)
	{
		var start = new CheckBox { Content = "Start " + Installer.AppName, IsChecked = true };
		ShowPage(Installer.AppName + " is installed", new UIElement[] { Note("It's in " + folder + "."), start },
			PageButton("Finish", () =>
			{
				// The install is done either way, so a program that won't start is only reported.
				if (start.IsChecked == true)
					try { Installer.Launch(folder); }
					catch (Exception ex) { MessageBox.Show(this, ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Warning); }
				Close();
			}, primary: true));
	}

	// ---- uninstalling -------------------------------------------------------

	void ShowUninstall()
	{
		if (_installed == null)
		{
			// Nothing to remove counts as done, as UninstallSilently has it.
			ExitCode = 0;
			ShowPage(Installer.AppName + " isn't installed", new[] { Note("There is nothing to remove.") }, PageButton("Close", Close, primary: true));
			return;
		}

		var removeData = new CheckBox { Content = "Also remove settings and saved reports", IsChecked = _options.RemoveData };
		ShowPage("Uninstall " + Installer.AppName, new UIElement[] { Note("It will be removed from " + _installed.Folder + "."), removeData },
			PageButton("Uninstall", () =>
			{
				bool data = removeData.IsChecked == true;
				Run("Uninstalling " + Installer.AppName, _installed.Folder, report => Installer.Uninstall(_installed, data, report),
					() => ShowPage(Installer.AppName + " is uninstalled", new[] { Note("It has been removed from this PC.") }, PageButton("Close", Close, primary: true)));
			}, primary: true),
			PageButton("Cancel", Close));
	}

	// ---- both ---------------------------------------------------------------

	/// <summary>
	/// Closes the copies running from folder once the user agrees, since Install and Uninstall throw
	/// on files in use. Then shows work's progress while it runs off the UI thread, and done, or
	/// what went wrong.
	/// </summary>
	async void Run(string heading, string folder, Action<Action<double, string>> work, Action done)
	{
		var running = Installer.RunningCopies(folder);
		if (running.Count > 0 && MessageBox.Show(this, Installer.AppName + " is running from " + folder + ". Close it and go on?",
			Title, MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
		{
			running.ForEach(process => process.Dispose());
			return;
		}

		var bar = new ProgressBar { Maximum = 1 };
		var status = Note("");
		ShowPage(heading, new UIElement[] { bar, status });
		_busy = true;
		try
		{
			await Task.Run(() =>
			{
				// Closing a stubborn copy can take seconds, so it too waits off the UI thread.
				Installer.CloseCopies(running);
				work((value, text) => Dispatcher.BeginInvoke(new Action(() =>
				{
					bar.Value = value;
					status.Text = text;
				})));
			});
			ExitCode = 0;
			done();
		}
		catch (Exception ex)
		{
			ShowPage("Something went wrong", new[] { Note(ex.Message) }, PageButton("Close", Close, primary: true));
		}
		finally { _busy = false; }
	}

	/// <summary>Puts a page in the window: its heading, what goes under it, and its buttons.</summary>
	void ShowPage(string heading, UIElement[] parts, params Button[] buttons)
	{
		_page.Children.Clear();
		_page.Children.Add(new TextBlock { Text = heading, Style = (Style)FindResource("Heading") });
		foreach (var part in parts) _page.Children.Add(part);
		_buttons.Children.Clear();
		foreach (var button in buttons) _buttons.Children.Add(button);
	}

	TextBlock Note(string text) => new() { Text = text, Style = (Style)FindResource("Note") };

	/// <summary>A button; the primary one is the page's default, answering Enter.</summary>
	Button PageButton(string text, Action click, bool primary = false)
	{
		var button = new Button { Content = text, IsDefault = primary };
		if (primary) button.Style = (Style)FindResource("PrimaryButton");
		button.Click += (_, __) => click();
		return button;
	}

	static string Megabytes(long bytes) => (bytes / 1048576.0).ToString("0.0") + " MB";
}
