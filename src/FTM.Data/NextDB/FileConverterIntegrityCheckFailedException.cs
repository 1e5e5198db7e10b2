using System;

namespace FTM.Data.NextDB
{
	public class FileConverterIntegrityCheckFailedException : Exception
	{
		public FileConverterIntegrityCheckFailedException(string filename)
			: base(string.Format("Integrity check failed for '{0}'", filename)) { }
	}
}
