using System;
using FTM.Data.DB;
using Mono.Data.Sqlite;

namespace FTM.Data.NextDB
{
	/// <summary>
	/// Converts a family file, and the sync file when SyncFilename is set, from Source to Target.
	/// </summary>
	public abstract class FileConverter
	{
		public enum ActionBeforeConvert
		{
			None,
			Verify,
			VerifyAndFix
		}

		protected FileConverter(FileDescriptor source, FileDescriptor target)
		{
			Source = source;
			Target = target;
		}

		public virtual FileDescriptor Source { get; }
		public virtual FileDescriptor Target { get; }
		public string SyncFilename { get; set; }

		public virtual void Convert(string filename, ActionBeforeConvert action = ActionBeforeConvert.None)
		{
			CheckBeforeConvert(filename, action);
			ConvertFile(filename);
			if (!string.IsNullOrEmpty(SyncFilename))
				ConvertFile(SyncFilename);
		}

		/// <summary>
		/// Verify runs SQLite's integrity check; VerifyAndFix rebuilds the indexes and the file
		/// first, so that only a file that is still damaged fails.
		/// </summary>
		protected static void CheckBeforeConvert(string filename, ActionBeforeConvert action)
		{
			if (action == ActionBeforeConvert.None)
				return;
			using (SqliteConnection connection = DbProviderFactory.Open(filename))
			{
				if (action == ActionBeforeConvert.VerifyAndFix)
				{
					Execute(connection, "REINDEX");
					Execute(connection, "VACUUM");
				}
				if (!"ok".Equals(Execute(connection, "PRAGMA integrity_check")))
					throw new FileConverterIntegrityCheckFailedException(filename);
			}
		}

		/// <summary>
		/// Moves the file's FileInfo row from Source to Target, and throws when the file is not at
		/// Source.
		/// </summary>
		protected virtual void ConvertFile(string filename)
		{
			using (SqliteConnection connection = DbProviderFactory.Open(filename))
			using (SqliteCommand command = new SqliteCommand(
				"UPDATE FileInfo SET FileVersion = @tv, FileRevision = @tr, Platform = @tp " +
				"WHERE FileVersion = @sv AND FileRevision = @sr AND Platform = @sp", connection))
			{
				command.Parameters.AddWithValue("@tv", Target.FileVersion);
				command.Parameters.AddWithValue("@tr", Target.FileRevision);
				command.Parameters.AddWithValue("@tp", Target.Platform);
				command.Parameters.AddWithValue("@sv", Source.FileVersion);
				command.Parameters.AddWithValue("@sr", Source.FileRevision);
				command.Parameters.AddWithValue("@sp", Source.Platform);
				if (command.ExecuteNonQuery() == 0)
					throw new InvalidOperationException(string.Format("'{0}' is not at version {1}", filename, Source));
			}
		}

		protected static object Execute(SqliteConnection connection, string sql)
		{
			using (SqliteCommand command = new SqliteCommand(sql, connection))
				return command.ExecuteScalar();
		}
	}
}
