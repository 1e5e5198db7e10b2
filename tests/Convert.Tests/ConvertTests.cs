/*
 * Each test instance gets a new temporary folder as its working directory, and Dispose deletes it
 * again. Family builds a family file from FamilyFile.sql and adds one FileInfo row and one person.
 * Sql runs parameterized SQL with @p0, @p1 and so on, and returns the first value as text. Version
 * reads the stored version back. Run starts Convert.exe under mono as a separate process, while
 * RunInDomain runs it inside the test process, which the shared-memory queries need.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.MemoryMappedFiles;
using Mono.Data.Sqlite;
using Xunit;

namespace FTM.Convert_32bit.Tests
{
	/// <summary>
	/// Runs Convert.exe as a user does, or in an AppDomain of the test as the calling application
	/// does, in a folder of its own, on family files made from FamilyFile.sql.
	/// </summary>
	public class ConvertTests : IDisposable
	{
		/// <summary>
		/// Written into every FileInfo row so that the /pid test can compare against a known value.
		/// </summary>
		private const string ProjectID = "0f8fad5b-d9cb-469f-a165-70867728950e";
		private static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
		/// <summary>
		/// xUnit builds a new instance for each test, so every test works in a folder of its own.
		/// </summary>
		private readonly string _dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;

		public ConvertTests()
		{
			// RunInDomain sets no working directory, so relative file names there resolve through
			// this one.
			Environment.CurrentDirectory = _dir;
		}

		public void Dispose()
		{
			Environment.CurrentDirectory = Bin;
			Directory.Delete(_dir, true);
		}

		private void Family(string file, int version, int revision = 0, int platform = 0)
		{
			Sql(file, File.ReadAllText(Path.Combine(Bin, "FamilyFile.sql")));
			// The row's last value 1 matches the ID of the inserted person, whom the /fi test
			// expects as the home person.
			Sql(file, "INSERT INTO FileInfo VALUES (@p0, @p1, @p2, @p3, 1); INSERT INTO Person VALUES (1, @p4)",
				version, revision, platform, ProjectID, "Ann Smith");
		}

		private string Sql(string file, string sql, params object[] values)
		{
			using (SqliteConnection connection = new SqliteConnection("Data Source=" + Path.Combine(_dir, file)))
			using (SqliteCommand command = new SqliteCommand(sql, connection))
			{
				connection.Open();
				for (int i = 0; i < values.Length; i++)
					command.Parameters.AddWithValue("@p" + i, values[i]);
				// Statements with no result give null here, which Convert.ToString turns into an
				// empty string.
				return System.Convert.ToString(command.ExecuteScalar());
			}
		}

		private string Version(string file)
		{
			// Example: version 20110721, revision 1, Windows reads as 20110721_1_0.
			return Sql(file, "SELECT FileVersion || '_' || FileRevision || '_' || Platform FROM FileInfo");
		}

		private (int code, string output) Run(params string[] args)
		{
			// The arguments are joined with spaces, so none of them may contain a space.
			ProcessStartInfo start = new ProcessStartInfo("mono", Path.Combine(Bin, "Convert.exe") + " " + string.Join(" ", args))
			{
				WorkingDirectory = _dir,
				UseShellExecute = false,
				RedirectStandardOutput = true
			};
			using (Process process = Process.Start(start))
			{
				// Standard output is read to the end before waiting, so a full pipe can't stall
				// the child process.
				string output = process.StandardOutput.ReadToEnd();
				process.WaitForExit();
				// A process exit status arrives in the range 0 to 255, so the sbyte cast turns 255
				// back into -1 and lets negative return codes compare as ints.
				return ((sbyte)process.ExitCode, output);
			}
		}

		private static int RunInDomain(params string[] args)
		{
			// The memory-mapped file a test creates can be opened only from within this process.
			// Run's separate process can't find it, as FailsAQueryWithoutSharedMemory shows.
			return AppDomain.CreateDomain(Guid.NewGuid().ToString()).ExecuteAssembly(Path.Combine(Bin, "Convert.exe"), args);
		}

		[Fact]
		public void UpgradesIntoACopyAndLeavesTheInFile()
		{
			Family("old.ftm", 20070723);
			Assert.Equal(0, Run("old.ftm", "new.ftm", "/iv", "20070723", "/ov", "20130101").code);
			Assert.Equal("20070723_0_0", Version("old.ftm"));
			Assert.Equal("20130101_0_0", Version("new.ftm"));
		}

		[Fact]
		public void DowngradesInPlaceFromTheFilesOwnVersion()
		{
			Family("new.ftm", 20130101);
			// Without /iv, the source version is read from the file itself.
			Assert.Equal(0, Run("new.ftm", "/ov", "20070723").code);
			Assert.Equal("20070723_0_0", Version("new.ftm"));
		}

		[Theory]
		[InlineData("20110721mac", 20110721, "20130101")]
		[InlineData("20100406mac", 20100406, "20110721")]
		public void ConvertsAMacFileToWindowsFirst(string inVersion, int version, string outVersion)
		{
			// Platform 1 marks a Mac file, which becomes a Windows file before any version step.
			Family("mac.ftm", version, 0, 1);
			Assert.Equal(0, Run("mac.ftm", "/iv", inVersion, "/ov", outVersion).code);
			Assert.Equal(outVersion + "_0_0", Version("mac.ftm"));
		}

		[Fact]
		public void ConvertsTheSyncFileAlong()
		{
			Family("in.ftm", 20110721);
			Family("sync.ftm", 20110721);
			// The third positional argument is the sync file, which is converted together with the
			// family file.
			Assert.Equal(0, Run("in.ftm", "out.ftm", "sync.ftm", "/iv", "20110721", "/ov", "20130101").code);
			Assert.Equal("20130101_0_0", Version("sync.ftm"));
		}

		[Fact]
		public void ValidatesOnlyWithoutTouchingTheFile()
		{
			Family("in.ftm", 20070723);
			Assert.Equal(0, Run("in.ftm", "/iv", "20070723", "/ov", "20130101", "/v", "x").code);
			Assert.Equal("20070723_0_0", Version("in.ftm"));
		}

		[Fact]
		public void CompactsWhenNoChainExists()
		{
			Family("in.ftm", 20130101);
			// A blob of 100000 bytes is inserted and then deleted, which leaves free pages that
			// VACUUM must remove.
			Sql("in.ftm", "INSERT INTO MediaFile (FileName) VALUES (randomblob(100000)); DELETE FROM MediaFile");
			Assert.NotEqual("0", Sql("in.ftm", "PRAGMA freelist_count"));
			Assert.Equal(0, Run("in.ftm", "/iv", "20130101", "/ov", "20130101", "/compact").code);
			Assert.Equal("0", Sql("in.ftm", "PRAGMA freelist_count"));
		}

		[Fact]
		public void IntegrityFailureStopsTheConversionUnlessFixed()
		{
			Family("in.ftm", 20110721);
			// Rewriting the stored index definition to another column makes the index entries
			// disagree with it, so integrity_check fails until /fix runs REINDEX.
			Sql("in.ftm", "CREATE INDEX PersonName ON Person(FullName)");
			Sql("in.ftm", "PRAGMA writable_schema = ON; UPDATE sqlite_master SET sql = @p0 WHERE name = @p1",
				"CREATE INDEX PersonName ON Person(ID)", "PersonName");
			Assert.Equal((int)ReturnCode.IntegrityCheckFailed, Run("in.ftm", "/ov", "20130101").code);
			Assert.Equal(0, Run("in.ftm", "/ov", "20130101", "/fix").code);
			Assert.Equal("20130101_0_0", Version("in.ftm"));
		}

		[Fact]
		public void ReportsNoConverterWhenNoChainExists()
		{
			Family("in.ftm", 20130101);
			(int code, string output) = Run("in.ftm", "/ov", "20090211");
			Assert.Equal((int)ReturnCode.NoConverter, code);
			Assert.Contains("No converter found", output);
		}

		[Fact]
		public void PrintsTheUsageForABadVersion()
		{
			(int code, string output) = Run("in.ftm", "/ov", "20131301");
			Assert.Equal((int)ReturnCode.Error, code);
			Assert.Contains("Convert.exe <inFile>", output);
		}

		[Fact]
		public void FailsOnAFileThatIsNotAtTheConvertersSource()
		{
			Family("in.ftm", 20130101);
			// The first step expects 20110721, so its UPDATE matches no row and throws, and the
			// file keeps its version.
			Assert.Equal((int)ReturnCode.Error, Run("in.ftm", "/iv", "20110721", "/ov", "20130101").code);
			Assert.Equal("20130101_0_0", Version("in.ftm"));
		}

		[Fact]
		public void WritesTheFileDescriptorToSharedMemory()
		{
			Family("in.ftm", 20110721, 1);
			using (MemoryMappedFile memory = MemoryMappedFile.CreateNew("ftmconvert", 4096))
			{
				Assert.Equal(0, RunInDomain("in.ftm", "/fd"));
				BinaryReader reader = new BinaryReader(memory.CreateViewStream());
				Assert.Equal(new[] { 20110721, 1, 0 }, new[] { reader.ReadInt32(), reader.ReadInt32(), reader.ReadInt32() });
			}
		}

		[Fact]
		public void WritesTheFileInfoToSharedMemory()
		{
			Family("in.ftm", 20130101);
			// A second person and one media file make the counts 2 and 1, while the home person
			// stays person 1.
			Sql("in.ftm", "INSERT INTO Person (FullName) VALUES (@p0); INSERT INTO MediaFile (FileName) VALUES (@p1)", "Bob Smith", "photo.jpg");
			using (MemoryMappedFile memory = MemoryMappedFile.CreateNew("ftmconvertex", 4096))
			{
				Assert.Equal(0, RunInDomain("in.ftm", "/fi"));
				BinaryReader reader = new BinaryReader(memory.CreateViewStream());
				Assert.Equal("20130101 0 2 1 Ann Smith", string.Join(" ", reader.ReadInt32(), reader.ReadInt32(),
					reader.ReadInt32(), reader.ReadInt32(), reader.ReadString()));
			}
		}

		[Fact]
		public void WritesTheProjectIdToSharedMemory()
		{
			Family("in.ftm", 20130101);
			using (MemoryMappedFile memory = MemoryMappedFile.CreateNew("ftmconvert", 4096))
			{
				Assert.Equal(0, RunInDomain("in.ftm", "/pid"));
				Assert.Equal(ProjectID, new BinaryReader(memory.CreateViewStream()).ReadString());
			}
		}

		[Fact]
		public void AnswersNotSupportedForAFileThatIsNotAFamilyFile()
		{
			File.WriteAllText(Path.Combine(_dir, "notes.txt"), "not a family file");
			(int code, string output) = Run("notes.txt", "/fi");
			Assert.Equal(0, code);
			Assert.Contains("Not supported file.", output);
		}

		[Fact]
		public void FailsAQueryWithoutSharedMemory()
		{
			Family("in.ftm", 20130101);
			(int code, string output) = Run("in.ftm", "/fd");
			Assert.Equal((int)ReturnCode.Error, code);
			Assert.Contains("Memory-mapped file does not exist", output);
		}
	}
}
