/*
 * Does the machine work behind the setup. It checks the system, finds an earlier installation from
 * its Apps entry or the default folder, closes copies running from a folder, unpacks and swaps in
 * files, creates shortcuts and writes the Apps entry, and reverses all of this on uninstall.
 * Callers close running copies before Install or Uninstall, because those methods throw on in-use
 * files after retrying. When the uninstaller being removed is this running process, Uninstall only
 * records the folder, and RunPendingSelfDelete must be called as the process ends so a delayed cmd
 * command can finish the job.
 */
#nullable disable

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Microsoft.Win32;

namespace EltaLor.Setup;

/// <summary>Installs, detects, closes and removes.</summary>
static class Installer
{
	public const string AppName = "TorraTra PC Diag";
	public const string AppExe = "EltaLor.exe";
	public const string McpExe = "EltaLor.Mcp.exe";
	public const string UninstallExe = "Uninstall.exe";

	const string Description = "Remote PC diagnostics between friends";
	/// <summary>
	/// Under HKEY_CURRENT_USER, and FindInstalled, Register and Uninstall all read or write this
	/// same key.
	/// </summary>
	const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + AppName;

	/// <summary>The product version, taken from this assembly's version.</summary>
	public static string Version { get; } = FormatVersion(typeof(Installer).Assembly.GetName().Version);

	/// <summary>
	/// Three parts, such as "1.0.1", and four only when the revision isn't 0,
	/// such as "1.0.0.2".
	/// </summary>
	static string FormatVersion(Version version)
	{
		if (version is null) return "1.0.0";
		if (version.Revision > 0) return version.ToString(4);
		return version.ToString(3);
	}

	/// <summary>Where it goes unless another folder is chosen.</summary>
	public static string DefaultFolder => Path.Combine(LocalAppData, "Programs", AppName);

	/// <summary>Settings and saved reports, not something the installer owns.</summary>
	public static string DataFolder => Path.Combine(LocalAppData, AppName);

	public static string StartMenuShortcut => Path.Combine(
		Environment.GetFolderPath(Environment.SpecialFolder.Programs), AppName + ".lnk");

	public static string DesktopShortcut => Path.Combine(
		Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), AppName + ".lnk");

	static string LocalAppData => Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

	/// <summary>Why this machine can't have it, or null when it can.</summary>
	public static string SystemProblem()
	{
		// Bitness is checked first, so 32-bit Windows 10 gets the 64-bit message rather than the
		// version one.
		if (!Environment.Is64BitOperatingSystem)
			return AppName + " needs 64-bit Windows 10 or 11.";
		if (Environment.OSVersion.Version.Major < 10)
			return AppName + " needs Windows 10 or 11.";
		return null;
	}

	/// <summary>
	/// What's installed: first the version Settings › Apps has registered, then a
	/// copy that exists but wasn't registered.
	/// </summary>
	public static Installed FindInstalled()
	{
		try
		{
			using var key = Registry.CurrentUser.OpenSubKey(UninstallKey);
			// Only an entry with a non-empty InstallLocation counts. A missing DesktopShortcut
			// value reads as on and a missing ClaudeIntegration value as off, and any registry
			// error falls through to the disk check.
			if (key?.GetValue("InstallLocation") is string folder && folder.Length > 0)
				return new Installed
				{
					Folder = folder,
					Version = key.GetValue("DisplayVersion") as string ?? "",
					DesktopShortcut = ((key.GetValue("DesktopShortcut") as int?) ?? 1) != 0,
					Claude = ((key.GetValue("ClaudeIntegration") as int?) ?? 0) != 0
				};
		}
		catch (Exception) { }

		// The unregistered fallback looks only in DefaultFolder and leaves Version empty. It
		// infers the options from whether the desktop shortcut and the MCP program exist.
		if (File.Exists(Path.Combine(DefaultFolder, AppExe)))
			return new Installed
			{
				Folder = DefaultFolder,
				DesktopShortcut = File.Exists(DesktopShortcut),
				Claude = File.Exists(Path.Combine(DefaultFolder, McpExe))
			};

		return null;
	}

	// ---- what's running, and making it let go -------------------------------

	/// <summary>The program's own copies running out of a folder.</summary>
	public static List<Process> RunningCopies(string folder)
	{
		var found = new List<Process>();
		// Matches by process name without the extension, then keeps only processes whose image
		// path lies inside the folder, so copies started from elsewhere keep running. Processes
		// that aren't kept are disposed here, and the returned ones belong to the caller, such as
		// CloseCopies.
		foreach (var name in new[] { Path.GetFileNameWithoutExtension(AppExe), Path.GetFileNameWithoutExtension(McpExe) })
			foreach (var process in Process.GetProcessesByName(name))
			{
				// Null when the process can't be opened or queried, and such a process is skipped
				// rather than closed.
				var path = ImagePath(process.Id);
				if (path != null && IsInside(path, folder)) found.Add(process);
				else process.Dispose();
			}
		return found;
	}

	/// <summary>Asks each copy to close, kills it if it won't, and lets go of it.</summary>
	public static void CloseCopies(IEnumerable<Process> processes)
	{
		foreach (var process in processes)
		{
			try
			{
				// Only a copy with a main window gets asked to close. Each stage waits at most 5
				// seconds, so one stubborn copy can take up to 10 seconds.
				if (!process.HasExited && process.MainWindowHandle != IntPtr.Zero)
				{
					process.CloseMainWindow();
					process.WaitForExit(5000);
				}
				if (!process.HasExited)
				{
					process.Kill();
					process.WaitForExit(5000);
				}
			}
			catch (Exception) { }
			finally { process.Dispose(); }
		}
	}

	// ---- installing ---------------------------------------------------------

	public static void Install(Payload payload, InstallChoice choice, Action<double, string> report)
	{
		var folder = choice.Folder;
		Directory.CreateDirectory(folder);

		// Precondition: the payload contains AppExe. Main guarantees this by switching to
		// uninstall when it doesn't, since otherwise this list would hold null.
		var wanted = new List<Payload.Entry> { payload.Find(AppExe) };
		// The MCP program is unpacked only when it is both chosen and packed, and the uninstaller
		// whenever it is packed.
		if (choice.Claude && payload.Find(McpExe) is { } mcp) wanted.Add(mcp);
		if (payload.Find(UninstallExe) is { } uninstaller) wanted.Add(uninstaller);

		// Copying fills the first 90% of progress by bytes: with 40 MB wanted, 10 MB copied
		// reports 10/40 × 0.9 = 0.225.
		var total = wanted.Sum(f => f.Length);
		long done = 0;

		foreach (var file in wanted)
		{
			var target = Path.Combine(folder, file.Name);
			// Each file is unpacked beside its target under a .new name and verified by Extract
			// before Replace moves it over. Uninstall clears any leftover .new files.
			var temp = target + ".new";

			report(done / (double)total * 0.9, "Copying " + file.Name + "…");
			payload.Extract(file, temp, copied =>
			{
				done += copied;
				report(done / (double)total * 0.9, "Copying " + file.Name + "…");
			});

			// Swapped in whole, so a run that dies mid-copy is never left with a half
			// written program.
			Replace(temp, target);
		}

		// Without a packed uninstaller, the setup itself becomes it.
		if (payload.Find(UninstallExe) == null)
			File.Copy(payload.File, Path.Combine(folder, UninstallExe), true);

		// A reinstall without the Claude integration takes a copy left over from
		// before off disk, so the folder doesn't pretend it's installed.
		if (!choice.Claude)
			Delete(Path.Combine(folder, McpExe));

		// The Start menu shortcut is always created again, and the desktop one is created or
		// removed to match the choice.
		report(0.93, "Creating shortcuts…");
		var appPath = Path.Combine(folder, AppExe);
		Shortcut.Create(StartMenuShortcut, appPath, folder, Description);
		if (choice.DesktopShortcut) Shortcut.Create(DesktopShortcut, appPath, folder, Description);
		else Delete(DesktopShortcut);

		report(0.97, "Adding it to Settings › Apps…");
		// Counts only the files unpacked from the payload, not a setup copied in as the
		// uninstaller.
		Register(choice, wanted.Sum(f => f.Length));
		report(1, "Done");
	}

	/// <summary>The Apps entry Windows shows under Installed apps, and the uninstaller runs from.</summary>
	static void Register(InstallChoice choice, long bytes)
	{
		var uninstaller = Path.Combine(choice.Folder, UninstallExe);

		// CreateSubKey opens the key when it already exists, so a reinstall overwrites its values
		// in place.
		using var key = Registry.CurrentUser.CreateSubKey(UninstallKey);
		key.SetValue("DisplayName", AppName);
		key.SetValue("DisplayVersion", Version);
		key.SetValue("Publisher", "TorraTra");
		key.SetValue("Comments", Description);
		key.SetValue("DisplayIcon", Path.Combine(choice.Folder, AppExe) + ",0");
		key.SetValue("InstallLocation", choice.Folder);
		key.SetValue("InstallDate", DateTime.Now.ToString("yyyyMMdd"));
		key.SetValue("UninstallString", Quote(uninstaller));
		key.SetValue("QuietUninstallString", Quote(uninstaller) + " --silent");
		// EstimatedSize is in kilobytes, so 5,242,880 bytes is written as 5120.
		key.SetValue("EstimatedSize", (int)(bytes / 1024), RegistryValueKind.DWord);
		key.SetValue("NoModify", 1, RegistryValueKind.DWord);
		key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
		// What was chosen, so the next run knows it.
		key.SetValue("DesktopShortcut", choice.DesktopShortcut ? 1 : 0, RegistryValueKind.DWord);
		// FindInstalled reads these two values back to prefill the next run.
		key.SetValue("ClaudeIntegration", choice.Claude ? 1 : 0, RegistryValueKind.DWord);
	}

	/// <summary>Starts the installed program.</summary>
	public static void Launch(string folder)
	{
		// The process handle is disposed at once, and the setup neither waits for the program nor
		// tracks it.
		var start = new ProcessStartInfo(Path.Combine(folder, AppExe))
		{
			UseShellExecute = true,
			WorkingDirectory = folder
		};
		Process.Start(start)?.Dispose();
	}

	// ---- uninstalling -------------------------------------------------------

	public static void Uninstall(Installed installed, bool removeData, Action<double, string> report)
	{
		var folder = installed.Folder;

		// Delete throws on a locked file, so shortcuts and the Apps entry are removed before any
		// program file is touched.
		report(0.1, "Removing shortcuts…");
		Delete(StartMenuShortcut);
		Delete(DesktopShortcut);

		report(0.3, "Removing it from Settings › Apps…");
		Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, throwOnMissingSubKey: false);

		// The .new names are temp files that an interrupted Install can leave behind.
		report(0.5, "Removing files…");
		// The uninstaller last, since it may be the one running.
		foreach (var name in new[] { AppExe, McpExe, AppExe + ".new", McpExe + ".new", UninstallExe + ".new" })
			Delete(Path.Combine(folder, name));

		var own = Path.Combine(folder, UninstallExe);
		// Full paths are compared ignoring case. When this process is the uninstaller file, it
		// can't delete itself, so the deletion is deferred.
		if (!string.Equals(Path.GetFullPath(Payload.SelfPath), Path.GetFullPath(own), StringComparison.OrdinalIgnoreCase))
		{
			Delete(own);
			// The folder goes only when nothing else is left in it.
			TryRemoveEmptyFolder(folder);
		}
		else
			// Can't delete the running program. cmd waits it out and finishes.
			_selfDeleteFolder = folder;

		// Removed recursively only on request. A locked file in it makes Directory.Delete throw
		// after the installation is already gone.
		if (removeData && Directory.Exists(DataFolder))
		{
			report(0.8, "Removing settings and saved reports…");
			Directory.Delete(DataFolder, recursive: true);
		}

		report(1, "Done");
	}

	/// <summary>
	/// Set only by Uninstall when it is running as the installed uninstaller. Null means
	/// RunPendingSelfDelete has nothing to do.
	/// </summary>
	static string _selfDeleteFolder;

	/// <summary>Removes the uninstaller itself, once this process has closed.</summary>
	public static void RunPendingSelfDelete()
	{
		if (_selfDeleteFolder == null) return;

		// Waits for this process to close, takes the file out, then the folder if
		// nothing else is in it. Hidden, and runs for seconds after the setup's gone.
		var folder = _selfDeleteFolder;
		var own = Path.Combine(folder, UninstallExe);
		// ping -n 3 sends three echoes about a second apart, which gives this process roughly two
		// seconds to exit. rmdir without /s removes the folder only when it is empty.
		var command = "/c ping 127.0.0.1 -n 3 > nul & del /f /q " + Quote(own) + " & rmdir " + Quote(folder);

		try
		{
			// The working directory is the temp folder, so cmd itself doesn't hold the install
			// folder open.
			var start = new ProcessStartInfo("cmd.exe", command)
			{
				UseShellExecute = false,
				CreateNoWindow = true,
				WindowStyle = ProcessWindowStyle.Hidden,
				WorkingDirectory = Path.GetTempPath()
			};
			Process.Start(start)?.Dispose();
		}
		catch (Exception) { }
	}

	// ---- shared plumbing ----------------------------------------------------

	/// <summary>Moves a finished temp file over its target, waiting out anything that has it open.</summary>
	static void Replace(string temp, string target)
	{
		// Up to ten attempts with nine 300 ms pauses, about 2.7 seconds of waiting. File.Move
		// won't overwrite an existing file, hence the delete first.
		for (int attempt = 1; ; attempt++)
		{
			try
			{
				if (File.Exists(target)) File.Delete(target);
				File.Move(temp, target);
				return;
			}
			catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
			{
				// On the last failure the temp copy is removed, and the caller gets an IOException
				// that names the file.
				if (attempt >= 10)
				{
					Delete(temp);
					throw new IOException(Path.GetFileName(target) + " is in use. Close " + AppName + " (also a copy running as administrator) and try again.", ex);
				}
				Thread.Sleep(300);
			}
		}
	}

	/// <summary>Takes a file out, and says what's in it when it won't.</summary>
	static void Delete(string file)
	{
		// A missing file is not an error. A locked one becomes an IOException naming the path,
		// which stops Install or Uninstall.
		try
		{
			if (File.Exists(file)) File.Delete(file);
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
		{
			throw new IOException("Could not delete " + file + ": " + ex.Message, ex);
		}
	}

	static void TryRemoveEmptyFolder(string folder)
	{
		try
		{
			// Any remaining entry, such as a file the program wrote, keeps the folder. Errors
			// leave the folder in place without failing the uninstall.
			if (Directory.Exists(folder) && !Directory.EnumerateFileSystemEntries(folder).Any())
				Directory.Delete(folder);
		}
		catch (Exception) { }
	}

	static bool IsInside(string path, string folder)
	{
		// The trailing backslash stops C:\Apps\Diag2\EltaLor.exe from matching the folder
		// C:\Apps\Diag.
		var parent = Path.GetFullPath(folder).TrimEnd('\\') + '\\';
		return Path.GetFullPath(path).StartsWith(parent, StringComparison.OrdinalIgnoreCase);
	}

	/// <summary>
	/// AppName contains spaces, and so do the paths built from it, so they are quoted for the
	/// command line.
	/// </summary>
	static string Quote(string path) => "\"" + path + "\"";

	// Another process's image path, read with QueryFullProcessImageName.
	[DllImport("kernel32.dll", SetLastError = true)]
	static extern IntPtr OpenProcess(uint access, bool inheritHandle, int processId);

	[DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
	static extern bool QueryFullProcessImageName(IntPtr process, int flags, StringBuilder name, ref int size);

	[DllImport("kernel32.dll")]
	static extern bool CloseHandle(IntPtr handle);

	static string ImagePath(int processId)
	{
		// Limited query access is enough to read another process's image path.
		const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;
		var handle = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, processId);
		if (handle == IntPtr.Zero) return null;
		try
		{
			var name = new StringBuilder(1024);
			// size goes in as the buffer length in characters and comes back as the number
			// written, so ToString takes exactly the path.
			var size = name.Capacity;
			return QueryFullProcessImageName(handle, 0, name, ref size) ? name.ToString(0, size) : null;
		}
		finally { CloseHandle(handle); }
	}
}
