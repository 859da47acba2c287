using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Mono.Cecil;

namespace UnityLinker.Tests
{
	/// <summary>
	/// Compiles test sources with mcs and runs the built UnityLinker.exe and its output under mono.
	/// </summary>
	class Linker
	{
		public static readonly string CoreDirectory = Path.GetDirectoryName(typeof(object).Assembly.Location);

		public readonly string Directory = Path.Combine(Path.GetTempPath(), "linker-tests", Guid.NewGuid().ToString("N"));

		public Linker()
		{
			System.IO.Directory.CreateDirectory(Path.Combine(Directory, "lib"));
		}

		public string Out
		{
			get { return Path.Combine(Directory, "OUT"); }
		}

		/// <summary>
		/// Compiles the source to the file, relative to the test's folder; references name files there too.
		/// </summary>
		public string Compile(string file, string source, params string[] references)
		{
			var sourceFile = Path.Combine(Directory, Path.GetFileNameWithoutExtension(file) + ".cs");
			File.WriteAllText(sourceFile, source);
			var target = file.EndsWith(".exe") ? "exe" : "library";
			System.IO.Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(Directory, file)));
			var refs = string.Concat(references.Select(r => string.Format(" -r:\"{0}\"", Path.Combine(Directory, r))));
			var result = Run("mcs", string.Format("-debug -unsafe -target:{0} -out:\"{1}\"{2} \"{3}\"", target, Path.Combine(Directory, file), refs, sourceFile));
			if (result.ExitCode != 0)
				throw new Exception(result.Output);
			return Path.Combine(Directory, file);
		}

		/// <summary>
		/// Runs the linker in the test's folder, searching lib/ and mscorlib's folder and writing to OUT.
		/// </summary>
		public Result Link(string arguments)
		{
			return Start(string.Format("--search-directory=lib,\"{0}\" --out=OUT {1}", CoreDirectory, arguments));
		}

		public Result Start(string arguments)
		{
			return Run("mono", string.Format("\"{0}\" {1}", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "UnityLinker.exe"), arguments));
		}

		public Result Run(string program, string arguments)
		{
			var info = new ProcessStartInfo(program, arguments)
			{
				WorkingDirectory = Directory,
				UseShellExecute = false,
				RedirectStandardOutput = true,
				RedirectStandardError = true
			};
			using (var process = Process.Start(info))
			{
				var error = process.StandardError.ReadToEndAsync();
				var output = process.StandardOutput.ReadToEnd() + error.Result;
				process.WaitForExit();
				return new Result { ExitCode = process.ExitCode, Output = output };
			}
		}

		public AssemblyDefinition Output(string file)
		{
			return AssemblyDefinition.ReadAssembly(new MemoryStream(File.ReadAllBytes(Path.Combine(Out, file))));
		}

		public string Report
		{
			get { return File.ReadAllText(Path.Combine(Out, "SweepReport.log")); }
		}

		public class Result
		{
			public int ExitCode;
			public string Output;
		}
	}
}
