/*
 * Converts a genealogy database file from one format version to another by chaining single-step
 * converters, or reports facts about a file to a calling process. The static constructor turns the
 * converter list into a graph of versions. Main then parses the arguments into static fields and
 * picks a mode. In conversion mode, GetConverter finds the fewest-step path through the graph and
 * wraps it in one compound converter. The input is copied to the output file unless the two are
 * the same, and a Mac pre-converter runs on Mac files. The chain then runs on the output file, and
 * some outputs get one header byte patched. In the query modes, results go into a named
 * memory-mapped file that the caller created. Every outcome becomes a ReturnCode exit value.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using FTM.Data.DB;
using FTM.Data.DB.DDA;
using System.Reflection;
using QuickGraph;
// ReSharper disable EmptyGeneralCatchClause
using QuickGraph.Algorithms;
using FTM.Data.NextDB.Converters;
using FTM.Data.NextDB;
using System.IO.MemoryMappedFiles;
using FTM.Convert_32bit.Properties;

namespace FTM.Convert_32bit
{
	class Program
	{
		// 20 160 500 / tresshold for Databas upgrade specification
		private const int CORRECT_HEADER_TRESHOLD = 20160500;
		/// <summary>
		/// Vertices are format versions, and each edge carries the converter that turns its source
		/// version into its target. It is built once by the static constructor and only read by
		/// GetConverter.
		/// </summary>
		private static readonly AdjacencyGraph<FileDescriptor, TaggedEdge<FileDescriptor, FileConverter>> ConversionGraph;

		/// <summary>
		/// Filled by ParseCmdLine from the positional arguments, in order: input, output, then sync
		/// file.
		/// </summary>
		private static string _inFile;
		private static string _outFile;
		private static string _syncFile;
		/// <summary>
		/// Stays null unless -iv is given, in which case Main reads the version from the input file
		/// instead.
		/// </summary>
		private static FileDescriptor _inVersion;
		private static FileDescriptor _outVersion;
		private static bool _validateOnly;
		private static bool _fileDescriptorRequested;
		private static bool _fileInfoRequested;
		private static bool _fileProjectIDRequested;
		private static bool _fixBeforeConvert;
		private static bool _compactConverter;

		/// <summary>
		/// Only its FileVersion is used, to decide whether Main patches the output header.
		/// </summary>
		private static readonly FileDescriptor _sqliteStartingVersion = new FileDescriptor(inFileVersion: 20130101);
		/// <summary>
		/// Each entry becomes one graph edge. The list holds both upgrading and downgrading steps,
		/// so paths can lead down as well as up.
		/// </summary>
		private static readonly List<FileConverter> Converters = new List<FileConverter>
		{
            // These template converters are here so that 0.7 databases can be converted to v15.50.

            // Converters 0.70-to-0.71
            new FileConverter20070723To20070723_1(),
            new FileConverter20070723_1To20090330(),

			// Converters 0.71-to-0.90
			new FileConverter20090204To20090211(),
			new FileConverter20090211To20090330(),

			// Converters 0.90-to-15.0
			new FileConverter20090330To20100406(),
			new FileConverter20100406To20110721(),

			// Converters 15.0-to-2009
			new FileConverter20110721To20110721_1(),
			new FileConverter20110721_1To20130101(),

            new FileConverter20130101To20110721_1(),

			new FileConverter20110721_1To20110721(),
			new FileConverter20110721To20100406(),
			new FileConverter20100406To20090330(),
			new FileConverter20090330To20070723_1(),
			new FileConverter20070723_1To20070723()

		};

		/// <summary>
		/// Runs before Main, so the graph is complete before any lookup.
		/// </summary>
		static Program()
		{
			// Create a graph of converters
			ConversionGraph = new AdjacencyGraph<FileDescriptor, TaggedEdge<FileDescriptor, FileConverter>>(false);
			// Relies on FileDescriptor equality, so a version shared by several converters becomes
			// a single vertex and edges meet there.
			Dictionary<FileDescriptor, FileDescriptor> keyGuard = new Dictionary<FileDescriptor, FileDescriptor>();
			foreach (var converter in Converters)
			{
				FileDescriptor sv = converter.Source,
					tv = converter.Target;
				if (!keyGuard.ContainsKey(sv))
				{
					keyGuard.Add(sv, sv);
					ConversionGraph.AddVertex(sv);
				}
				if (!keyGuard.ContainsKey(tv))
				{
					keyGuard.Add(tv, tv);
					ConversionGraph.AddVertex(tv);
				}
				// With parallel edges disallowed by the constructor argument, a second converter
				// with the same source and target would not be added.
				ConversionGraph.AddEdge(new TaggedEdge<FileDescriptor, FileConverter>(sv, tv, converter));
			}
		}

		/// <summary>
		/// The query switches win over conversion, checked in the order fd, fi, pid.
		/// </summary>
		static int Main(string[] args)
		{
			try
			{
				ParseCmdLine(args);

				if (_fileDescriptorRequested)
				{
					GetDdaFileDescriptor(_inFile);
				}
				else if (_fileInfoRequested)
				{
					GetDdaFileInfo(_inFile);
				}
				else if (_fileProjectIDRequested)
				{
					GetDdaProjectID(_inFile);
				}
				else
				{
					// An explicit -iv version takes precedence over the one stored in the file.
					_inVersion = _inVersion ?? DbProviderFactory.Default.GetFileDescriptor(_inFile);
					FileDescriptor sv = _inVersion; // We're not a CompoundConverter, so we need the right sv
					// Mac files start the chain from a non-Mac descriptor: 20110721 stays
					// 20110721, and any other version becomes 20100406. The same split picks the
					// pre-converter further down.
					if (_inVersion.Platform == FileDescriptor.PLATFORM_TYPE_MAC)
					{
						if (_inVersion.FileVersion == 20110721) //Mac FtM 1.40 and 1.41 test
							sv = new FileDescriptor(inFileVersion: 20110721);
						else
							sv = new FileDescriptor(inFileVersion: 20100406);
					}
					FileConverter converter = GetConverter(sv, _outVersion);
					// The compact converter is used only when the graph offers no chain.
					if (converter == null && _compactConverter)
						converter = new CompactConverter();
					// Reached when no path exists or GetConverter swallowed an exception.
					if (converter == null)
					{
						Trace.WriteLine(Resources.ErrorNoConversion);
						Console.WriteLine(Resources.ErrorNoConversion);
						return (int)ReturnCode.NoConverter;
					}

					if (!_validateOnly)
					{
						// With no output name, or one equal to the input, conversion happens in
						// place. Otherwise the input is copied over any existing output, and only
						// the copy changes.
						if (string.IsNullOrEmpty(_outFile) || _outFile.Equals(_inFile))
							_outFile = _inFile;
						else
							File.Copy(_inFile, _outFile, true);
						if (!string.IsNullOrEmpty(_syncFile))
							converter.SyncFilename = _syncFile;

						Stopwatch sw = Stopwatch.StartNew();
						Trace.WriteLine(string.Format(
							"Conversion starting at {3} for file '{0}' from version {1} to version {2}",
							Path.GetFileName(_inFile), _inVersion, _outVersion, DateTime.Now));

						// -fix turns the pre-conversion check into verify-and-fix; without it the
						// file is only verified.
						FileConverter.ActionBeforeConvert actionBeforeConvert = _fixBeforeConvert ?
							FileConverter.ActionBeforeConvert.VerifyAndFix : FileConverter.ActionBeforeConvert.Verify;
						// The Mac pre-conversion rewrites the output file before the chain runs on
						// it.
						if (_inVersion.Platform == FileDescriptor.PLATFORM_TYPE_MAC)
						{
							FileConverter mc;

							if (_inVersion.FileVersion == 20110721)
								mc = new FileConverterMac2Win();
							else
								mc = new FileConverterMac1Win();

							mc.Convert(_outFile); // No integrity checks from Mac to Win; done in this conversion (or Creates an empty sqliteFile)
						}

						converter.Convert(_outFile, actionBeforeConvert);

						Trace.WriteLine(string.Format("Conversion complete for file '{0}'", Path.GetFileName(_inFile)));
						sw.Stop();
						Trace.WriteLine(string.Format("Conversion took {0:c} seconds", sw.Elapsed));
					}
				}

				// This check sits outside the mode branches, so it is also reached after the query
				// modes.
				if (_compactConverter == false)
				{
					// With no -ov, the null-conditional yields null, which never equals the int,
					// so nothing is patched.
					if (_outVersion?.FileVersion == _sqliteStartingVersion.FileVersion && _validateOnly == false)
						CorrectDbHeader();
				}

				return (int)ReturnCode.Success;
			}
			catch (FileConverterIntegrityCheckFailedException)
			{
				// Caught before the general handler, so integrity failures report
				// IntegrityCheckFailed rather than Error.
				Trace.Fail("Integrity check failed");
				return (int)ReturnCode.IntegrityCheckFailed;
			}
			catch (Exception ex)
			{
				Trace.Fail("Conversion failed", ex.ToString());
				return (int)ReturnCode.Error;
			}
		}

		/// <summary>
		/// Picks the byte from the output version. Main only calls this for version 20130101, which
		/// is below 20160500, so 0x40 is written; 20160500 or higher would write 0x20.
		/// </summary>
		private static void CorrectDbHeader()
		{
			// 20 160 500 / tresshold for Databas upgrade specification
			if (_outVersion.FileVersion >= CORRECT_HEADER_TRESHOLD)
				WriteByte(0x20);
			else
				WriteByte(0x40);
		}

		/// <summary>
		/// Overwrites the single byte at offset 21 of the output file, opened with write rights
		/// only and no sharing. Any failure, such as a locked file, is ignored.
		/// </summary>
		private static void WriteByte(byte val)
		{
			try
			{
				using (FileStream outfileStream = new FileStream(_outFile, FileMode.Open,
					System.Security.AccessControl.FileSystemRights.WriteData, FileShare.None, 22, FileOptions.SequentialScan))
				{
					outfileStream.Seek(21, SeekOrigin.Begin);
					outfileStream.WriteByte(val);
					outfileStream.Close();
				}
			}
			catch { }
		}

		/// <summary>
		/// Switches start with / or - and match case-insensitively; -ov and -iv consume the next
		/// argument as a version. A fourth positional argument ends the process through EmitUsage.
		/// </summary>
		private static void ParseCmdLine(string[] args)
		{
			for (int i = 0; i < args.Length; i++)
			{
				if (args[i][0] == '/' || args[i][0] == '-') // We've got a switch
				{
					string sw = args[i].Substring(1).ToLower();
					if (sw == "ov")
						_outVersion = ParseVersion(args[++i]);
					if (sw == "iv")
						_inVersion = ParseVersion(args[++i]);
					if (sw == "v")
					{
						++i; // skip arg
						_validateOnly = true;
					}
					if (sw == "compact")
						_compactConverter = true;
					if (sw == "fix")
						_fixBeforeConvert = true;
					// Each query switch also deletes convert.log beside the executable.
					if (sw == "fd") // request FileDescriptor for given file
					{
						_fileDescriptorRequested = true;
						ClearTraceLog();
					}
					if (sw == "fi") // request FileInfo for given file
					{
						_fileInfoRequested = true;
						ClearTraceLog();
					}
					if (sw == "pid") // request projectID for given file
					{
						_fileProjectIDRequested = true;
						ClearTraceLog();
					}
				}
				else
				{
					if (string.IsNullOrEmpty(_inFile))
						_inFile = args[i];
					else if (string.IsNullOrEmpty(_outFile))
						_outFile = args[i];
					else if (string.IsNullOrEmpty(_syncFile))
						_syncFile = args[i];
					else
					{
						Trace.TraceInformation("Error Parsing command line: {0}", String.Join(" ", args));
						EmitUsage(string.Format(Resources.ErrorUnrecognizedInput, args[i]));
					}
				}
			}
			Trace.TraceInformation("Parsed command line: {0}", String.Join(" ", args));
		}

		/// <summary>
		/// An unparseable version ends the process inside EmitUsage, so the null return is not
		/// reached.
		/// </summary>
		private static FileDescriptor ParseVersion(string s)
		{
			FileDescriptor version;
			if (FileDescriptor.TryParse(s, out version))
				return version;
			EmitUsage(string.Format(Resources.ErrorVersionFormat, s));
			return null;
		}

		/// <summary>
		/// Writes the error and usage to trace and console, then exits with Error; callers never
		/// resume.
		/// </summary>
		private static void EmitUsage(string errorMsg)
		{
			Trace.TraceError(Resources.ErrorMsg, errorMsg);
			Console.WriteLine(Resources.ErrorMsg, errorMsg);
			Console.WriteLine(Resources.Usage);
			Environment.Exit((int)ReturnCode.Error);
		}

		/// <summary>
		/// Every edge weighs 1, so Dijkstra yields the path with the fewest steps. Example: from
		/// 20090204 to 20100406 the path runs 20090204→20090211→20090330→20100406, so three
		/// converters are added in that order. An unreachable target or any exception returns null.
		/// </summary>
		public static FileConverter GetConverter(FileDescriptor source, FileDescriptor target)
		{
			try
			{
				CompoundFileConverter cfc = new CompoundFileConverter(Array.Empty<FileConverter>());

				// Find the shortest chain of converters from source to target
				TryFunc<FileDescriptor, IEnumerable<TaggedEdge<FileDescriptor, FileConverter>>> tryGetPaths =
					ConversionGraph.ShortestPathsDijkstra(e => 1.0, source);

				if (tryGetPaths(target,
					out IEnumerable<TaggedEdge<FileDescriptor, FileConverter>> path))
				{
					foreach (TaggedEdge<FileDescriptor, FileConverter> edge in path)
						cfc.AddConverter(edge.Tag);
					return cfc;
				}
			}
			catch { }
			return null;
		}

		/// <summary>
		/// Failure to delete is ignored.
		/// </summary>
		private static void ClearTraceLog()
		{
			try
			{
				string logFile = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "convert.log");
				if (File.Exists(logFile))
					File.Delete(logFile);
			}
			catch { }
		}

		/// <summary>
		/// Writes the ID as a length-prefixed BinaryWriter string into the mapping named
		/// ftmconvert, which the caller must have created. A missing mapping is logged and
		/// rethrown, so Main returns Error.
		/// </summary>
		private static void GetDdaProjectID(string filename)
		{
			Guid projID = DbProviderFactory.Default.GetProjectID(filename);
			try
			{
				using (MemoryMappedFile mmf = MemoryMappedFile.OpenExisting("ftmconvert"))
				{
					using (MemoryMappedViewStream stream = mmf.CreateViewStream())
					{
						BinaryWriter writer = new BinaryWriter(stream);
						writer.Write(projID.ToString());
					}
				}
			}
			catch (FileNotFoundException)
			{
				Trace.TraceError("Memory-mapped file does not exist. Run from FTM");
				Console.WriteLine("Memory-mapped file does not exist. Run from FTM");
				throw;
			}
			catch (Exception e)
			{
				Trace.TraceError(e.Message);
				throw;
			}
		}

		/// <summary>
		/// Writes FileVersion, FileRevision and Platform in that order; the reader must read the
		/// same order and types.
		/// </summary>
		private static void GetDdaFileDescriptor(string filename)
		{
			FileDescriptor fd = DbProviderFactory.Default.GetFileDescriptor(filename);
			try
			{
				using (MemoryMappedFile mmf = MemoryMappedFile.OpenExisting("ftmconvert"))
				{
					using (MemoryMappedViewStream stream = mmf.CreateViewStream())
					{
						BinaryWriter writer = new BinaryWriter(stream);
						writer.Write(fd.FileVersion);
						writer.Write(fd.FileRevision);
						writer.Write(fd.Platform);
					}
				}
			}
			catch (FileNotFoundException)
			{
				Trace.TraceError("Memory-mapped file does not exist. Run from FTM");
				Console.WriteLine("Memory-mapped file does not exist. Run from FTM");
				throw;
			}
			catch (Exception e)
			{
				Trace.TraceError(e.Message);
				throw;
			}
		}

		/// <summary>
		/// Uses the separate mapping ftmconvertex. An unsupported file only prints a message and
		/// returns normally, so Main can still report Success.
		/// </summary>
		private static void GetDdaFileInfo(string filename)
		{
			FtmFileInfo fileInfo = DbProviderFactory.Default.GetFileInfo(filename);
			if (fileInfo == null)
			{
				Trace.TraceError("Not supported file.");
				Console.WriteLine("Not supported file.");
				return;
			}
			try
			{
				using (MemoryMappedFile mmf = MemoryMappedFile.OpenExisting("ftmconvertex"))
				{
					using (MemoryMappedViewStream stream = mmf.CreateViewStream())
					{
						BinaryWriter writer = new BinaryWriter(stream);
						writer.Write(fileInfo.Version);
						writer.Write(fileInfo.Revision);
						writer.Write(fileInfo.PeopleCount);
						writer.Write(fileInfo.MediaCount);
						writer.Write(fileInfo.HomePersonName);
					}
				}
			}
			catch (FileNotFoundException)
			{
				Trace.TraceError("Memory-mapped file does not exist. Run from FTM");
				Console.WriteLine("Memory-mapped file does not exist. Run from FTM");
				throw;
			}
			catch (Exception e)
			{
				Trace.TraceError(e.Message);
				throw;
			}
		}
	}
}
