/*
 * Compiles four assemblies, links from App.exe and Whole.dll, and checks that the output runs and
 * keeps only what Main reaches.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace UnityLinker.Tests
{
	public class LinkTests
	{
		/// <summary>
		/// Main reaches Impl's Name through Base and Greet through IGreeter; NeverUsed alone refers
		/// to the Unused assembly.
		/// </summary>
		const string Lib = @"
namespace Lib
{
	public interface IGreeter { string Greet(); string Unused(); }
	public abstract class Base { public abstract string Name(); public virtual string Extra() { return ""x""; } }
	public class Impl : Base, IGreeter
	{
		public int used = 3;
		public int unused;
		public override string Name() { return ""impl"" + used; }
		public string Greet() { return ""hello""; }
		public string Unused() { return ""u""; }
		public void NotCalled() {}
	}
	public class NeverUsed { public Unused.U u; }
}";

		const string App = @"
class Program
{
	static void Main()
	{
		Lib.Base b = new Lib.Impl();
		System.Console.WriteLine(b.Name() + "" "" + ((Lib.IGreeter)b).Greet());
	}
}";

		[Fact]
		public void LinksAnExecutableAndWhatItReaches()
		{
			var linker = new Linker();
			linker.Compile("lib/Unused.dll", "namespace Unused { public class U {} }");
			linker.Compile("lib/Lib.dll", Lib, "lib/Unused.dll");
			linker.Compile("App.exe", App, "lib/Lib.dll");
			var whole = linker.Compile("Whole.dll", "public class W { void M() {} }");

			var result = linker.Link("--include-assembly=App.exe,Whole.dll");

			Assert.True(result.ExitCode == 0, result.Output);
			// The output impl3 needs the kept field used and its initializer value 3.
			Assert.Equal("impl3 hello", linker.Run("mono", "OUT/App.exe").Output.Trim());
			var impl = linker.Output("Lib.dll").MainModule.GetType("Lib.Impl");
			// Unused and NotCalled are gone; Extra is inherited, not declared, in Impl.
			Assert.Equal(new[] { ".ctor", "Greet", "Name" }, impl.Methods.Select(m => m.Name).OrderBy(n => n));
			Assert.Equal(new[] { "used" }, impl.Fields.Select(f => f.Name));
			Assert.Contains("    Lib.NeverUsed\n", linker.Report);
			Assert.Contains("        NotCalled()\n", linker.Report);
			// Only NeverUsed's field referred to Unused.dll, so it is not written, though the
			// report names it.
			Assert.False(File.Exists(Path.Combine(linker.Out, "Unused.dll")));
			Assert.Contains("Unused, Version=0.0.0.0", linker.Report);
			// Whole.dll comes out byte for byte as compiled.
			Assert.Equal(File.ReadAllBytes(whole), File.ReadAllBytes(Path.Combine(linker.Out, "Whole.dll")));
		}
	}
}
