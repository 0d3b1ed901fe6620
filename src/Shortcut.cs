/*
 * Writes Windows shortcut files (.lnk) in the Shell Link binary format: the header, a LinkInfo that
 * holds the target as its local base path in ANSI and in Unicode, then the description and the
 * working directory as Unicode strings. The bytes are written here rather than through the shell's
 * COM object, so the same code works wherever the setup runs.
 */
#nullable disable

using System;
using System.IO;
using System.Text;

namespace EltaLor.Setup;

/// <summary>The Start menu and desktop shortcuts.</summary>
static class Shortcut
{
	/// <summary>The shell link class, which every .lnk header names.</summary>
	static readonly Guid LinkClsid = new("00021401-0000-0000-C000-000000000046");

	/// <summary>HasLinkInfo, HasName, HasWorkingDir and IsUnicode: the parts that follow the header.</summary>
	const int LinkFlags = 0x02 | 0x04 | 0x10 | 0x80;

	const int HeaderSize = 0x4C;
	/// <summary>With the Unicode offsets, which a LinkInfo header this size carries.</summary>
	const int LinkInfoHeaderSize = 0x24;
	/// <summary>A fixed drive with no serial number and an empty label.</summary>
	const int VolumeIdSize = 0x11;

	/// <summary>Writes file as a shortcut to target, over one that is already there.</summary>
	public static void Create(string file, string target, string workingDirectory, string description)
	{
		var ansiPath = Encoding.Default.GetBytes(target + "\0");
		var unicodePath = Encoding.Unicode.GetBytes(target + "\0");
		// Offsets from the start of the LinkInfo: the volume, the base path, its empty suffix,
		// and then both again in Unicode.
		int basePath = LinkInfoHeaderSize + VolumeIdSize;
		int suffix = basePath + ansiPath.Length;
		int unicodeBasePath = suffix + 1;
		int unicodeSuffix = unicodeBasePath + unicodePath.Length;

		using var writer = new BinaryWriter(new FileStream(file, FileMode.Create, FileAccess.Write));
		writer.Write(HeaderSize);
		writer.Write(LinkClsid.ToByteArray());
		writer.Write(LinkFlags);
		// File attributes, the three file times and the target's size stay 0 (unknown), and the icon is
		// the target's first.
		writer.Write(new byte[4 + 3 * 8 + 4 + 4]);
		writer.Write(1); // SW_SHOWNORMAL
		// No hot key, and the reserved fields.
		writer.Write(new byte[2 + 2 + 4 + 4]);

		writer.Write(unicodeSuffix + 2);
		writer.Write(LinkInfoHeaderSize);
		writer.Write(1); // VolumeIDAndLocalBasePath
		writer.Write(LinkInfoHeaderSize);
		writer.Write(basePath);
		writer.Write(0); // no network share
		writer.Write(suffix);
		writer.Write(unicodeBasePath);
		writer.Write(unicodeSuffix);
		writer.Write(VolumeIdSize);
		writer.Write(3); // DRIVE_FIXED
		writer.Write(0);
		writer.Write(0x10); // the label follows right after these four fields
		writer.Write((byte)0);
		writer.Write(ansiPath);
		writer.Write((byte)0);
		writer.Write(unicodePath);
		writer.Write((short)0);

		WriteString(writer, description);
		WriteString(writer, workingDirectory);
		// The terminal block: no extra data.
		writer.Write(0);
	}

	/// <summary>A count of UTF-16 characters, then those characters, with no terminating null.</summary>
	static void WriteString(BinaryWriter writer, string value)
	{
		writer.Write((ushort)value.Length);
		writer.Write(Encoding.Unicode.GetBytes(value));
	}
}
