/*
 * Declares each step between two family-file versions as its own converter type, giving only the
 * Source and Target descriptors. Upgrades run 20070723, 20070723_1, 20090330, 20100406, 20110721,
 * 20110721_1, 20130101. Downgrades run back along the same versions, and 20090204 reaches 20090330
 * only through 20090211. Two Mac converters turn a Mac file into a Windows one at the same
 * version. CompoundFileConverter runs several of these in order when a conversion spans more than
 * one step.
 */
namespace FTM.Data.NextDB.Converters
{
	// Each converter only names its two versions; FileConverter does the work.

	public class FileConverter20070723To20070723_1 : FileConverter
	{
		public FileConverter20070723To20070723_1() : base(new FileDescriptor(20070723), new FileDescriptor(20070723, 1)) { }
	}

	public class FileConverter20070723_1To20090330 : FileConverter
	{
		public FileConverter20070723_1To20090330() : base(new FileDescriptor(20070723, 1), new FileDescriptor(20090330)) { }
	}

	/// <summary>
	/// Nothing converts into 20090204 or 20090211, so no chain of these steps can end at either
	/// version.
	/// </summary>
	public class FileConverter20090204To20090211 : FileConverter
	{
		public FileConverter20090204To20090211() : base(new FileDescriptor(20090204), new FileDescriptor(20090211)) { }
	}

	public class FileConverter20090211To20090330 : FileConverter
	{
		public FileConverter20090211To20090330() : base(new FileDescriptor(20090211), new FileDescriptor(20090330)) { }
	}

	public class FileConverter20090330To20100406 : FileConverter
	{
		public FileConverter20090330To20100406() : base(new FileDescriptor(20090330), new FileDescriptor(20100406)) { }
	}

	public class FileConverter20100406To20110721 : FileConverter
	{
		public FileConverter20100406To20110721() : base(new FileDescriptor(20100406), new FileDescriptor(20110721)) { }
	}

	public class FileConverter20110721To20110721_1 : FileConverter
	{
		public FileConverter20110721To20110721_1() : base(new FileDescriptor(20110721), new FileDescriptor(20110721, 1)) { }
	}

	public class FileConverter20110721_1To20130101 : FileConverter
	{
		public FileConverter20110721_1To20130101() : base(new FileDescriptor(20110721, 1), new FileDescriptor(20130101)) { }
	}

	/// <summary>
	/// Goes to 20110721_1, not to 20110721, so a full downgrade passes through both revisions of
	/// 20110721, just as the upgrade does.
	/// </summary>
	public class FileConverter20130101To20110721_1 : FileConverter
	{
		public FileConverter20130101To20110721_1() : base(new FileDescriptor(20130101), new FileDescriptor(20110721, 1)) { }
	}

	public class FileConverter20110721_1To20110721 : FileConverter
	{
		public FileConverter20110721_1To20110721() : base(new FileDescriptor(20110721, 1), new FileDescriptor(20110721)) { }
	}

	public class FileConverter20110721To20100406 : FileConverter
	{
		public FileConverter20110721To20100406() : base(new FileDescriptor(20110721), new FileDescriptor(20100406)) { }
	}

	public class FileConverter20100406To20090330 : FileConverter
	{
		public FileConverter20100406To20090330() : base(new FileDescriptor(20100406), new FileDescriptor(20090330)) { }
	}

	public class FileConverter20090330To20070723_1 : FileConverter
	{
		public FileConverter20090330To20070723_1() : base(new FileDescriptor(20090330), new FileDescriptor(20070723, 1)) { }
	}

	public class FileConverter20070723_1To20070723 : FileConverter
	{
		public FileConverter20070723_1To20070723() : base(new FileDescriptor(20070723, 1), new FileDescriptor(20070723)) { }
	}

	/// <summary>
	/// Only the platform changes. A 20110721mac file upgraded to 20130101 goes 20110721mac,
	/// 20110721, 20110721_1, 20130101.
	/// </summary>
	public class FileConverterMac1Win : FileConverter
	{
		public FileConverterMac1Win() : base(new FileDescriptor(20100406, 0, FileDescriptor.PLATFORM_TYPE_MAC), new FileDescriptor(20100406)) { }
	}

	public class FileConverterMac2Win : FileConverter
	{
		public FileConverterMac2Win() : base(new FileDescriptor(20110721, 0, FileDescriptor.PLATFORM_TYPE_MAC), new FileDescriptor(20110721)) { }
	}
}
