/*
 * Stand-in for EltaLor.exe and EltaLor.Mcp.exe, the app that the setup installs: it isn't part of
 * this project. It prints its own name and the folder it runs from, then waits for Enter, so an
 * install can be seen to have put it in place and a shortcut to start it there.
 */
using System;
using System.IO;
using System.Reflection;

static class StandIn
{
	static void Main()
	{
		var self = Assembly.GetEntryAssembly().Location;
		Console.WriteLine(Path.GetFileName(self) + " (stand-in) running from " + Path.GetDirectoryName(self));
		Console.WriteLine("Press Enter to close.");
		Console.ReadLine();
	}
}
