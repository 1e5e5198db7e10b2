// Stand-in for the calling application that asks Convert about a file: it creates the shared
// memory ftmconvert and ftmconvertex, runs Convert.exe with its own arguments in a new AppDomain
// (Mono keeps named shared memory within one process), then prints Convert's exit code and what
// Convert wrote, read in Program's order.
using System;
using System.IO;
using System.IO.MemoryMappedFiles;

class ConvertHost
{
	static int Main(string[] args)
	{
		using (MemoryMappedFile ftmconvert = MemoryMappedFile.CreateNew("ftmconvert", 4096))
		using (MemoryMappedFile ftmconvertex = MemoryMappedFile.CreateNew("ftmconvertex", 4096))
		{
			string convert = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Convert.exe");
			AppDomain domain = AppDomain.CreateDomain("Convert", null,
				new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory, ConfigurationFile = convert + ".config" });
			int code = domain.ExecuteAssembly(convert, args);
			Console.WriteLine("Exit code: {0}", code);
			Func<string, bool> asked = sw => Array.Exists(args, a => a.Length > 1 && "/-".IndexOf(a[0]) >= 0 && a.Substring(1).ToLower() == sw);
			using (BinaryReader reader = new BinaryReader(ftmconvert.CreateViewStream()))
			using (BinaryReader readerEx = new BinaryReader(ftmconvertex.CreateViewStream()))
			{
				if (asked("fd"))
					Console.WriteLine("FileVersion {0}, FileRevision {1}, Platform {2}", reader.ReadInt32(), reader.ReadInt32(), reader.ReadInt32());
				else if (asked("fi"))
					Console.WriteLine("Version {0}, Revision {1}, PeopleCount {2}, MediaCount {3}, HomePersonName '{4}'",
						readerEx.ReadInt32(), readerEx.ReadInt32(), readerEx.ReadInt32(), readerEx.ReadInt32(), readerEx.ReadString());
				else if (asked("pid"))
					Console.WriteLine("ProjectID {0}", reader.ReadString());
			}
			return code;
		}
	}
}
