/*
 * Turns command-line words into switches. Leading dashes and slashes are stripped and case is
 * ignored, so --Silent and /s both match, and unknown words are skipped.
 */
#nullable disable

using System.IO;

namespace EltaLor.Setup;

/// <summary>
/// How the installer was started. Anyone who passes nothing gets the window, the
/// way it was launched from Settings › Apps.
/// </summary>
sealed class SetupArgs
{
	public bool Uninstall { get; private set; }
	public bool Silent { get; private set; }
	public bool NoDesktop { get; private set; }
	public bool Claude { get; private set; }
	public bool Launch { get; private set; }
	public bool RemoveData { get; private set; }
	public string Folder { get; private set; }

	public static SetupArgs Parse(string[] args)
	{
		var options = new SetupArgs();
		for (int i = 0; i < args.Length; i++)
		{
			switch (args[i].TrimStart('-', '/').ToLowerInvariant())
			{
				case "uninstall": options.Uninstall = true; break;
				case "silent": case "quiet": case "q": case "s": options.Silent = true; break;
				case "no-desktop": options.NoDesktop = true; break;
				case "claude": options.Claude = true; break;
				case "launch": options.Launch = true; break;
				case "remove-data": options.RemoveData = true; break;
				case "dir" when i + 1 < args.Length:
					// Takes the next argument as the folder, made absolute against the current
					// directory. A --dir with nothing after it is ignored.
					options.Folder = Path.GetFullPath(args[++i]);
					break;
			}
		}
		return options;
	}
}
