/*
 * How command-line words become switches: dashes, slashes and case don't matter, unknown words are
 * skipped, and --dir takes the next word as a folder made absolute.
 */
#nullable disable

using System;
using System.IO;
using Xunit;

namespace EltaLor.Setup.Tests;

public sealed class SetupArgsTests
{
	[Fact]
	public void Parse_IgnoresDashesSlashesAndCase_AndMakesTheFolderAbsolute()
	{
		var options = SetupArgs.Parse(new[] { "--Silent", "/NO-DESKTOP", "-claude", "/launch", "--remove-data", "--uninstall", "--what", "--dir", "Diag" });

		Assert.True(options.Silent && options.NoDesktop && options.Claude && options.Launch && options.RemoveData && options.Uninstall);
		Assert.Equal(Path.Combine(Environment.CurrentDirectory, "Diag"), options.Folder);
		Assert.True(SetupArgs.Parse(new[] { "/s" }).Silent);
		Assert.False(SetupArgs.Parse(new[] { "--what" }).Silent);
		Assert.Null(SetupArgs.Parse(new[] { "--dir" }).Folder);
	}
}
