using FTM.Data.DB;
using Mono.Data.Sqlite;

namespace FTM.Data.NextDB
{
	/// <summary>
	/// Compacts the file (VACUUM) and leaves its version as it is.
	/// </summary>
	public class CompactConverter : FileConverter
	{
		public CompactConverter() : base(null, null) { }

		protected override void ConvertFile(string filename)
		{
			using (SqliteConnection connection = DbProviderFactory.Open(filename))
				Execute(connection, "VACUUM");
		}
	}
}
