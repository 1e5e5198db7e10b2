/*
 * Opens a family file as a SQLite database and reads from its FileInfo row: the version triple, a
 * summary with person and media counts, or the project ID. Each method opens its own connection
 * through Open and disposes the reader, command and connection before returning; only GetFileInfo
 * turns SQLite errors into null.
 */
using System;
using FTM.Data.DB.DDA;
using FTM.Data.NextDB;
using Mono.Data.Sqlite;

namespace FTM.Data.DB
{
	/// <summary>
	/// Reads what a calling application asks about a family file from its FileInfo row.
	/// </summary>
	public class DbProviderFactory
	{
		/// <summary>
		/// The class holds no state, so this one instance can serve every caller.
		/// </summary>
		public static DbProviderFactory Default { get; } = new DbProviderFactory();

		internal static SqliteConnection Open(string filename)
		{
			// FailIfMissing makes a missing path fail here instead of SQLite creating a new, empty
			// database file.
			SqliteConnection connection = new SqliteConnection(
				new SqliteConnectionStringBuilder { DataSource = filename, FailIfMissing = true }.ToString());
			connection.Open();
			return connection;
		}

		public FileDescriptor GetFileDescriptor(string filename)
		{
			using (SqliteConnection connection = Open(filename))
			using (SqliteCommand command = new SqliteCommand("SELECT FileVersion, FileRevision, Platform FROM FileInfo", connection))
			using (SqliteDataReader reader = command.ExecuteReader())
			{
				reader.Read();
				return new FileDescriptor(reader.GetInt32(0), reader.GetInt32(1), reader.GetInt32(2));
			}
		}

		/// <summary>
		/// Returns null when the file can't be read as a family file.
		/// </summary>
		public FtmFileInfo GetFileInfo(string filename)
		{
			try
			{
				using (SqliteConnection connection = Open(filename))
				using (SqliteCommand command = new SqliteCommand(
					"SELECT FileVersion, FileRevision, (SELECT COUNT(*) FROM Person), (SELECT COUNT(*) FROM MediaFile), " +
					"(SELECT FullName FROM Person WHERE ID = HomePersonID) FROM FileInfo", connection))
				using (SqliteDataReader reader = command.ExecuteReader())
				{
					// A FileInfo table without rows gives null, the same answer as an unreadable
					// file.
					if (!reader.Read())
						return null;
					// The subqueries count all rows of Person and MediaFile. A HomePersonID that
					// matches no person, or a NULL FullName, becomes an empty name. Example: two
					// people and one media file give PeopleCount 2 and MediaCount 1.
					return new FtmFileInfo
					{
						Version = reader.GetInt32(0),
						Revision = reader.GetInt32(1),
						PeopleCount = reader.GetInt32(2),
						MediaCount = reader.GetInt32(3),
						HomePersonName = reader.IsDBNull(4) ? "" : reader.GetString(4)
					};
				}
			}
			catch (SqliteException)
			{
				// This covers a file that is not a SQLite database as well as one without these
				// tables or columns.
				return null;
			}
		}

		public Guid GetProjectID(string filename)
		{
			using (SqliteConnection connection = Open(filename))
			using (SqliteCommand command = new SqliteCommand("SELECT ProjectID FROM FileInfo", connection))
				return new Guid((string)command.ExecuteScalar());
		}
	}
}
