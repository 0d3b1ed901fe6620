/*
 * The silent jobs, through Payload.Read of the packed Setup.exe, InstallChoice and Installer, joined
 * as Program's silent path joins them. What a test writes stays in a temporary folder: under Mono,
 * LocalApplicationData follows XDG_DATA_HOME, the desktop XDG_DESKTOP_DIR, and the Start menu is the
 * working directory. The Apps entry a test made is taken out again.
 */
#nullable disable

using System;
using System.IO;
using System.Reflection;
using System.Text;
using Microsoft.Win32;
using Xunit;

// The tests share the registry, the environment and the working directory.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EltaLor.Setup.Tests;

public sealed class InstallerTests : IDisposable
{
	const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + Installer.AppName;

	readonly string _root = Path.Combine(Path.GetTempPath(), "setup-tests-" + Guid.NewGuid().ToString("N"));
	readonly string _folder;
	readonly string _startDirectory = Environment.CurrentDirectory;
	readonly Payload _payload = Payload.Read();

	public InstallerTests()
	{
		_folder = Path.Combine(_root, "Diag");
		Directory.CreateDirectory(Path.Combine(_root, "Desktop"));
		Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(_root, "data"));
		Environment.SetEnvironmentVariable("XDG_DESKTOP_DIR", Path.Combine(_root, "Desktop"));
		Environment.CurrentDirectory = _root;
	}

	public void Dispose()
	{
		Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, throwOnMissingSubKey: false);
		Environment.CurrentDirectory = _startDirectory;
		Directory.Delete(_root, recursive: true);
	}

	[Fact]
	public void SilentInstall_UnpacksTheBuildsPayload_MakesShortcuts_AndRegisters()
	{
		InstallSilently("--silent", "--claude", "--dir", _folder);

		long bytes = 0;
		foreach (var name in new[] { Installer.AppExe, Installer.McpExe, Installer.UninstallExe })
		{
			Assert.Equal(_payload.SizeOf(name), new FileInfo(Path.Combine(_folder, name)).Length);
			bytes += _payload.SizeOf(name);
		}
		AssertShortcut(Installer.StartMenuShortcut, _folder);
		AssertShortcut(Installer.DesktopShortcut, _folder);

		using (var key = Registry.CurrentUser.OpenSubKey(UninstallKey))
		{
			var uninstaller = "\"" + Path.Combine(_folder, Installer.UninstallExe) + "\"";
			Assert.Equal("1.0.0", key.GetValue("DisplayVersion"));
			Assert.Equal(_folder, key.GetValue("InstallLocation"));
			Assert.Equal(uninstaller, key.GetValue("UninstallString"));
			Assert.Equal(uninstaller + " --silent", key.GetValue("QuietUninstallString"));
			Assert.Equal((int)(bytes / 1024), key.GetValue("EstimatedSize"));
			Assert.Equal(1, key.GetValue("DesktopShortcut"));
			Assert.Equal(1, key.GetValue("ClaudeIntegration"));
		}
		var found = Installer.FindInstalled();
		Assert.Equal((_folder, "1.0.0", true, true), (found.Folder, found.Version, found.DesktopShortcut, found.Claude));
	}

	[Fact]
	public void ReinstallWithoutClaudeOrDesktop_TakesThemOff_AndAnUnregisteredCopyIsFoundOnDisk()
	{
		InstallSilently("--silent", "--claude");
		var folder = Installer.DefaultFolder;
		File.WriteAllText(Installer.StartMenuShortcut, "");

		// As the options page chooses: --silent keeps the options the last install had.
		Installer.CloseCopies(Installer.RunningCopies(folder));
		Installer.Install(_payload, new InstallChoice { Folder = folder, DesktopShortcut = false, Claude = false }, (_, __) => { });

		Assert.True(File.Exists(Path.Combine(folder, Installer.AppExe)));
		Assert.False(File.Exists(Path.Combine(folder, Installer.McpExe)));
		Assert.False(File.Exists(Installer.DesktopShortcut));
		AssertShortcut(Installer.StartMenuShortcut, folder);

		Registry.CurrentUser.DeleteSubKeyTree(UninstallKey);
		var found = Installer.FindInstalled();
		Assert.Equal((folder, "", false, false), (found.Folder, found.Version, found.DesktopShortcut, found.Claude));
	}

	[Fact]
	public void SilentUninstall_RemovesTheInstallation_AndTheDataOnlyWhenAsked()
	{
		InstallSilently("--silent", "--claude", "--dir", _folder);
		Directory.CreateDirectory(Installer.DataFolder);
		File.WriteAllText(Path.Combine(Installer.DataFolder, "settings.json"), "{}");

		Assert.Equal(0, UninstallSilently("--uninstall", "--silent"));
		Assert.False(Directory.Exists(_folder));
		Assert.Null(Registry.CurrentUser.OpenSubKey(UninstallKey));
		Assert.False(File.Exists(Installer.StartMenuShortcut));
		Assert.False(File.Exists(Installer.DesktopShortcut));
		Assert.True(Directory.Exists(Installer.DataFolder));
		Assert.Null(Installer.FindInstalled());
		// Nothing installed is a success too.
		Assert.Equal(0, UninstallSilently("--silent"));

		InstallSilently("--silent", "--dir", _folder);
		Assert.Equal(0, UninstallSilently("--silent", "--remove-data"));
		Assert.False(Directory.Exists(_folder));
		Assert.False(Directory.Exists(Installer.DataFolder));
	}

	[Fact]
	public void DamagedEntry_ThrowsAndLeavesNoFile()
	{
		var entry = _payload.Find(Installer.AppExe);
		var damaged = new Payload.Entry(entry.Name, entry.Offset, entry.Length, new string('0', 64));
		var target = Path.Combine(_root, Installer.AppExe + ".new");

		Assert.Throws<InvalidDataException>(() => _payload.Extract(damaged, target, _ => { }));
		Assert.False(File.Exists(target));
	}

	/// <summary>
	/// InstallSilently as Program has it past SystemProblem, which stops it on any system but
	/// Windows 10 or 11.
	/// </summary>
	void InstallSilently(params string[] args)
	{
		var options = SetupArgs.Parse(args);
		var installed = Installer.FindInstalled();
		var choice = new InstallChoice
		{
			Folder = options.Folder ?? installed?.Folder ?? Installer.DefaultFolder,
			DesktopShortcut = !options.NoDesktop && (installed?.DesktopShortcut ?? true),
			Claude = (options.Claude || installed?.Claude == true) && _payload.HasMcp
		};
		Installer.CloseCopies(Installer.RunningCopies(choice.Folder));
		Installer.Install(_payload, choice, (_, __) => { });
	}

	/// <summary>Program's own silent uninstall, then the self-delete that Main runs as it ends.</summary>
	static int UninstallSilently(params string[] args)
	{
		var method = typeof(Program).GetMethod("UninstallSilently", BindingFlags.NonPublic | BindingFlags.Static);
		var code = (int)method.Invoke(null, new object[] { SetupArgs.Parse(args) });
		Installer.RunPendingSelfDelete();
		return code;
	}

	/// <summary>
	/// A shell link to EltaLor.exe in folder, which runs there: the target as the Unicode base path,
	/// and the folder as the last string before the terminal block.
	/// </summary>
	static void AssertShortcut(string file, string folder)
	{
		var bytes = BitConverter.ToString(File.ReadAllBytes(file));
		Assert.StartsWith("4C-00-00-00-01-14-02-00-00-00-00-00-C0-00-00-00-00-00-00-46", bytes);
		Assert.Contains(BitConverter.ToString(Encoding.Unicode.GetBytes(Path.Combine(folder, Installer.AppExe) + "\0")), bytes);
		var workingDirectory = BitConverter.GetBytes((ushort)folder.Length);
		Assert.EndsWith(BitConverter.ToString(workingDirectory) + "-" + BitConverter.ToString(Encoding.Unicode.GetBytes(folder)) + "-00-00-00-00", bytes);
	}
}
