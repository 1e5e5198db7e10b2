/*
 * Holds a file's version number, revision and platform, and converts between them and the text
 * form. TryParse reads that form, and ToString writes it with zero parts left out. Equals and
 * GetHashCode compare by value, so descriptors built separately still match.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace FTM.Data.NextDB
{
	/// <summary>
	/// A family file's version, written yyyyMMdd, then _N for revision N, then mac for a Mac file,
	/// as in 20110721_1 or 20110721mac. Two descriptors are equal when all three parts are.
	/// </summary>
	public class FileDescriptor
	{
		public const int PLATFORM_TYPE_WIN = 0;
		public const int PLATFORM_TYPE_MAC = 1;

		private static readonly Regex VersionFormat = new Regex(@"^([0-9]{8})(?:_([0-9]+))?(mac)?$");

		public FileDescriptor(int inFileVersion, int inFileRevision = 0, int inPlatform = PLATFORM_TYPE_WIN)
		{
			FileVersion = inFileVersion;
			FileRevision = inFileRevision;
			Platform = inPlatform;
		}

		public int FileVersion { get; }
		public int FileRevision { get; }
		public int Platform { get; }

		public static bool TryParse(string s, out FileDescriptor descriptor)
		{
			descriptor = null;
			Match match = VersionFormat.Match(s);
			// The pattern alone accepts any eight digits. The date check rejects values such as
			// 20131301, which has month 13.
			if (!match.Success || !DateTime.TryParseExact(match.Groups[1].Value, "yyyyMMdd",
				CultureInfo.InvariantCulture, DateTimeStyles.None, out _))
				return false;
			// 20110721_1 gives (20110721, 1, Windows), and 20110721mac gives (20110721, 0, Mac).
			descriptor = new FileDescriptor(int.Parse(match.Groups[1].Value),
				match.Groups[2].Success ? int.Parse(match.Groups[2].Value) : 0,
				match.Groups[3].Success ? PLATFORM_TYPE_MAC : PLATFORM_TYPE_WIN);
			return true;
		}

		public override bool Equals(object obj)
		{
			return obj is FileDescriptor other && other.FileVersion == FileVersion &&
				other.FileRevision == FileRevision && other.Platform == Platform;
		}

		public override int GetHashCode()
		{
			return (FileVersion * 31 + FileRevision) * 2 + Platform;
		}

		public override string ToString()
		{
			// Revision 0 and Windows add nothing, so 20110721_0 parses and prints back as
			// 20110721.
			return FileVersion + (FileRevision != 0 ? "_" + FileRevision : "") +
				(Platform == PLATFORM_TYPE_MAC ? "mac" : "");
		}
	}
}
