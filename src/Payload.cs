/*
 * Reads the table of files appended to the setup executable and writes each one back out. Read
 * seeks to a fixed-size trailer at the end of the file, checks it, then reads one index record per
 * entry. Any problem yields an empty list, which Main treats as the uninstaller. Extract copies an
 * entry's byte range to a file while hashing it, and deletes the file and throws when the SHA-256
 * differs from the index.
 */
#nullable disable

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;

namespace EltaLor.Setup;

/// <summary>
/// The files appended to this executable, and where they are. Found from the
/// running assembly, not from a path relative to the working directory.
/// </summary>
sealed class Payload
{
	// The index's offset and entry count, little endian, then TELMETRA.
	const string Magic = "TELMETRA";
	/// <summary>
	/// An 8-byte index offset, a 4-byte entry count and 8 magic bytes, read in that order by Read.
	/// </summary>
	const int TrailerSize = 20;

	public string File { get; }
	public IReadOnlyList<Entry> Entries { get; }

	Payload(string file, IReadOnlyList<Entry> entries)
	{
		File = file;
		Entries = entries;
	}

	public bool HasApp => Find("EltaLor.exe") != null;
	public bool HasMcp => Find("EltaLor.Mcp.exe") != null;

	public Entry Find(string name)
		=> Entries.FirstOrDefault(e => string.Equals(e.Name, name, StringComparison.OrdinalIgnoreCase));

	public long SizeOf(string name) => Find(name)?.Length ?? 0;

	public static string SelfPath => Assembly.GetExecutingAssembly().Location;

	/// <summary>The packed files, or nothing when there aren't any, which reads as an Uninstall.exe.</summary>
	public static Payload Read()
	{
		var self = SelfPath;
		var entries = new List<Entry>();

		try
		{
			using var stream = new FileStream(self, FileMode.Open, FileAccess.Read, FileShare.Read);
			if (stream.Length <= TrailerSize) return new Payload(self, entries);

			using var reader = new BinaryReader(stream, Encoding.UTF8);
			stream.Seek(-TrailerSize, SeekOrigin.End);
			long indexOffset = reader.ReadInt64();
			int entryCount = reader.ReadInt32();
			string magic = Encoding.ASCII.GetString(reader.ReadBytes(Magic.Length));
			// An offset outside the file or a count outside 1 to 99 means no payload, not an
			// error.
			if (magic != Magic || indexOffset <= 0 || indexOffset >= stream.Length || entryCount <= 0 || entryCount >= 100)
				return new Payload(self, entries);

			stream.Seek(indexOffset, SeekOrigin.Begin);
			// Each record is a length-prefixed name, the data offset, the length and the hex
			// SHA-256, in that order. A truncated index throws, and the list is emptied.
			for (int i = 0; i < entryCount; i++)
				entries.Add(new Entry(reader.ReadString(), reader.ReadInt64(), reader.ReadInt64(), reader.ReadString()));
		}
		catch (Exception) { entries.Clear(); }

		return new Payload(self, entries);
	}

	/// <summary>Writes a packed file out, and throws when it isn't the one the build packed.</summary>
	public void Extract(Entry entry, string target, Action<long> copied)
	{
		using var source = new FileStream(File, FileMode.Open, FileAccess.Read, FileShare.Read, 0x10000);
		using var output = new FileStream(target, FileMode.Create, FileAccess.Write, FileShare.None, 0x10000);
		using var sha = SHA256.Create();

		source.Seek(entry.Offset, SeekOrigin.Begin);
		var buffer = new byte[1 << 20];
		long left = entry.Length;
		while (left > 0)
		{
			// Reads at most 1 MB at a time and less for the tail, so a 2.5 MB entry reads 1, 1,
			// then 0.5 MB and reports each chunk to copied.
			int read = source.Read(buffer, 0, (int)Math.Min(buffer.Length, left));
			if (read <= 0) throw new InvalidDataException("The setup file is incomplete. Download it again.");
			output.Write(buffer, 0, read);
			sha.TransformBlock(buffer, 0, read, null, 0);
			left -= read;
			copied(read);
		}
		sha.TransformFinalBlock(Array.Empty<byte>(), 0, 0);

		// Upper-case hex without dashes, compared with the index value ignoring case.
		var hash = BitConverter.ToString(sha.Hash).Replace("-", "");
		if (!string.Equals(hash, entry.Sha256, StringComparison.OrdinalIgnoreCase))
		{
			// The output is closed first, since its FileShare.None handle would block the delete.
			output.Dispose();
			System.IO.File.Delete(target);
			throw new InvalidDataException(entry.Name + " in the setup file is damaged. Download the setup again.");
		}
	}

	public sealed class Entry
	{
		public Entry(string name, long offset, long length, string sha256) { Name = name; Offset = offset; Length = length; Sha256 = sha256; }
		public string Name { get; }
		public long Offset { get; }
		public long Length { get; }
		public string Sha256 { get; }
	}
}
