using System.Collections.Generic;

namespace FTM.Data.NextDB
{
	/// <summary>
	/// Runs its converters in order, from the first one's Source to the last one's Target, after
	/// one check before the first.
	/// </summary>
	public class CompoundFileConverter : FileConverter
	{
		private readonly List<FileConverter> _converters;

		public CompoundFileConverter(IEnumerable<FileConverter> converters) : base(null, null)
		{
			_converters = new List<FileConverter>(converters);
		}

		public override FileDescriptor Source => _converters[0].Source;
		public override FileDescriptor Target => _converters[_converters.Count - 1].Target;

		public void AddConverter(FileConverter converter)
		{
			_converters.Add(converter);
		}

		public override void Convert(string filename, ActionBeforeConvert action = ActionBeforeConvert.None)
		{
			CheckBeforeConvert(filename, action);
			foreach (FileConverter converter in _converters)
			{
				converter.SyncFilename = SyncFilename;
				converter.Convert(filename);
			}
		}
	}
}
