/*
 * Checks how the linker handles its command line: error and usage output for missing, unknown or
 * invalid options, roots from an x-api file, copying of I18N assemblies, placement of custom
 * steps, dropping facades, MVID regeneration, symbol writing, search directories and copying core
 * assemblies. Each test works in a fresh temp folder, and several link twice into OUT so that the
 * second run overwrites the first.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace UnityLinker.Tests
{
	public class OptionsTests
	{
		[Fact]
		public void RefusesAMissingIncludeAnUnknownOptionAndABadValue()
		{
			var linker = new Linker();

			// With no arguments the run exits with 1, names the three include options and prints
			// usage; --api, which RootsTests passes, is absent from that text.
			var usage = linker.Start("");
			Assert.Equal(1, usage.ExitCode);
			Assert.Contains("Error: No resolver was created (use --include-link-xml, --include-assembly or --include-x-api)", usage.Output);
			Assert.Contains("  --search-directory=<value,value,..>", usage.Output);
			Assert.Contains("  --link-symbols ", usage.Output);
			Assert.DoesNotContain("--api", usage.Output);

			// The unknown option is echoed back together with the usage text.
			var unknown = linker.Start("--include-assembly=App.exe --bogus");
			Assert.Equal(1, unknown.ExitCode);
			Assert.Contains("--bogus", unknown.Output);
			Assert.Contains("  --out=<value>", unknown.Output);

			// The rejected value appears in single quotes in the error.
			var bad = linker.Start("--include-assembly=App.exe --core-action=nonsense");
			Assert.Equal(1, bad.ExitCode);
			Assert.Contains("'nonsense'", bad.Output);
		}

		/// <summary>
		/// Foo has two fields and two methods; App calls only Keep, so Drop and both fields are
		/// unused.
		/// </summary>
		const string Lib = "namespace Lib { public class Foo { public int kept, dropped; public void Keep(int a) {} public void Drop() {} } }";

		const string App = "class Program { static void Main() { new Lib.Foo().Keep(1); } }";

		[Fact]
		public void RootsWhatAnApiFileLists()
		{
			var linker = new Linker();
			linker.Compile("lib/Lib.dll", Lib);
			// The file lists the field kept and Keep by its full signature with the return type
			// first.
			File.WriteAllText(Path.Combine(linker.Directory, "api.xml"), @"<assemblies><assembly name=""Lib""><namespaces><namespace name=""Lib""><classes>
<class name=""Foo""><fields><field name=""kept"" /></fields><methods><method name=""System.Void Keep(System.Int32)"" /></methods></class>
</classes></namespace></namespaces></assembly></assemblies>");

			// No assembly is included, so api.xml is the only root.
			var result = linker.Link("--include-x-api=api.xml");

			Assert.True(result.ExitCode == 0, result.Output);
			var foo = linker.Output("Lib.dll").MainModule.GetType("Lib.Foo");
			// Even the default constructor is dropped because api.xml does not list it.
			Assert.Equal(new[] { "Keep" }, foo.Methods.Select(m => m.Name));
			Assert.Equal(new[] { "kept" }, foo.Fields.Select(f => f.Name));
		}

		[Fact]
		public void CopiesTheChosenI18nAssemblies()
		{
			var linker = new Linker();
			linker.Compile("App.exe", "class Program { static void Main() {} }");

			Assert.Equal(0, linker.Link("--include-assembly=App.exe --i18n=west").ExitCode);
			// An ordinal sort compares 'W' (0x57) against 'd' (0x64) after "I18N.", so
			// I18N.West.dll sorts before I18N.dll.
			Assert.Equal(new[] { "I18N.West.dll", "I18N.dll" }, Directory.GetFiles(linker.Out, "I18N*").Select(Path.GetFileName).OrderBy(f => f, StringComparer.Ordinal));

			var bad = linker.Link("--include-assembly=App.exe --i18n=klingon");
			Assert.Equal(1, bad.ExitCode);
			Assert.Contains("klingon", bad.Output);
		}

		[Fact]
		public void PlacesCustomSteps()
		{
			var linker = new Linker();
			linker.Compile("App.exe", "class Program { static void Main() {} }");
			// Probe is compiled next to UnityLinker.exe against Stubs.dll; each time it runs, it
			// appends the type names of the current pipeline's steps and a newline to steps.log in
			// the working folder.
			linker.Compile(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Probe.dll"), @"
public class Probe : Mono.Linker.Steps.IStep
{
	public void Process(Mono.Linker.LinkContext context)
	{
		foreach (var step in context.Pipeline.GetSteps())
			System.IO.File.AppendAllText(""steps.log"", step.GetType().Name + "" "");
		System.IO.File.AppendAllText(""steps.log"", System.Environment.NewLine);
	}
}", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Stubs.dll"));

			// The three placements are: no position, before CleanStep ("Probe:CleanStep"), and
			// after TypeMapStep ("TypeMapStep:Probe").
			var result = linker.Link("--include-assembly=App.exe --custom-step=\"Probe, Probe\" --custom-step=\"Probe, Probe:CleanStep\",\"TypeMapStep:Probe, Probe\"");

			Assert.True(result.ExitCode == 0, result.Output);
			var runs = File.ReadAllLines(Path.Combine(linker.Directory, "steps.log"));
			// One line per Probe instance; the regex expects the unpositioned Probe after
			// UnityOutputStep, the ":CleanStep" one before CleanStep, and the "TypeMapStep:" one
			// after TypeMapStep.
			Assert.Equal(3, runs.Length);
			Assert.Matches("TypeMapStep Probe UnityMarkStep UnitySweepStep Probe CleanStep .* UnityOutputStep Probe $", runs[0]);
		}

		[Fact]
		public void DropsFacadesOnRequest()
		{
			var linker = new Linker();
			linker.Compile("lib/Real.dll", "namespace N { public class Foo { public static string Hi() { return \"hi\"; } } }");
			linker.Compile("ref/Facade.dll", "namespace N { public class Foo { public static string Hi() { return null; } } }");
			linker.Compile("App.exe", "class Program { static void Main() { System.Console.WriteLine(N.Foo.Hi()); } }", "ref/Facade.dll");
			// App is built against ref/Facade.dll, but the linker searches lib/, where Facade.dll
			// only forwards N.Foo to Real.dll.
			linker.Compile("lib/Facade.dll", "[assembly: System.Runtime.CompilerServices.TypeForwardedTo(typeof(N.Foo))]", "lib/Real.dll");

			Assert.Equal(0, linker.Link("--include-assembly=App.exe").ExitCode);
			Assert.True(File.Exists(Path.Combine(linker.Out, "Facade.dll")));

			// Link already passes --out=OUT; the asserts below expect this later --out=DROPPED to
			// be used.
			var result = linker.Link("--include-assembly=App.exe --disable-keep-facades --out=DROPPED");

			Assert.True(result.ExitCode == 0, result.Output);
			Assert.False(File.Exists(Path.Combine(linker.Directory, "DROPPED", "Facade.dll")));
			Assert.Contains("  References Removed = 1\n    Facade\n", File.ReadAllText(Path.Combine(linker.Directory, "DROPPED", "SweepReport.log")));
			// Printing "hi" shows that the app reaches Real.dll's Foo without the facade.
			Assert.Equal("hi", linker.Run("mono", "DROPPED/App.exe").Output.Trim());
		}

		[Fact]
		public void RegeneratesTheMvidUnlessDisabled()
		{
			var linker = new Linker();
			var app = linker.Compile("App.exe", "class Program { static void Main() {} }");
			var mvid = Mono.Cecil.ModuleDefinition.ReadModule(app).Mvid;

			linker.Link("--include-assembly=App.exe");
			// Both links write to OUT, so each comparison reads the assembly from the latest run.
			Assert.NotEqual(mvid, linker.Output("App.exe").MainModule.Mvid);

			linker.Link("--include-assembly=App.exe --disable-regen-guid");
			Assert.Equal(mvid, linker.Output("App.exe").MainModule.Mvid);
		}

		[Fact]
		public void WritesSymbolsOnlyWhenLinkingThem()
		{
			var linker = new Linker();
			linker.Compile("lib/Lib.dll", Lib);
			linker.Compile("App.exe", App, "lib/Lib.dll");

			linker.Link("--include-assembly=App.exe");
			// Compile passes -debug, yet a link without --link-symbols writes no Lib.dll.mdb.
			Assert.False(File.Exists(Path.Combine(linker.Out, "Lib.dll.mdb")));

			var result = linker.Link("--include-assembly=App.exe --link-symbols");

			Assert.True(result.ExitCode == 0, result.Output);
			// Two methods remain: Keep and the constructor; Drop is removed.
			Assert.True(linker.Output("Lib.dll").MainModule.GetType("Lib.Foo").Methods.Count == 2);
			Assert.True(File.Exists(Path.Combine(linker.Out, "App.exe.mdb")));
			Assert.True(File.Exists(Path.Combine(linker.Out, "Lib.dll.mdb")));
		}

		[Fact]
		public void SearchesDirectoriesAndCopiesCoreAssemblies()
		{
			var linker = new Linker();
			// lib/Lib.dll is plain text and is searched first, because Link already lists lib; the
			// second --search-directory adds real.
			File.WriteAllText(Path.Combine(linker.Directory, "lib", "Lib.dll"), "not an assembly");
			linker.Compile("real/Lib.dll", "namespace Lib { public class Foo { public void Keep(int a) {} } }");
			linker.Compile("real/Lib.exe", Lib + " class P { static void Main() {} }");
			linker.Compile("App.exe", App, "real/Lib.exe");

			var result = linker.Link("--include-assembly=App.exe --search-directory=real --core-action=copy");

			Assert.True(result.ExitCode == 0, result.Output);
			// The output is expected to hold Lib.exe, the file App was compiled against.
			Assert.NotNull(linker.Output("Lib.exe").MainModule.GetType("Lib.Foo"));
			// --core-action=copy leaves mscorlib.dll byte-for-byte identical to the runtime's own
			// copy.
			Assert.Equal(File.ReadAllBytes(typeof(object).Assembly.Location), File.ReadAllBytes(Path.Combine(linker.Out, "mscorlib.dll")));
		}
	}
}
