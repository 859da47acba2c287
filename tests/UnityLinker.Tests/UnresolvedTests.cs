/*
 * Checks linking against a library that lacks what the app was compiled against: ref/Lib.dll has
 * Vanished and Present.Gone, while lib/Lib.dll, which the linker finds, has neither. The first
 * link needs only Vanished; the second adds App.exe and lib/Lib.dll as roots.
 */
using System.IO;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Xunit;

namespace UnityLinker.Tests
{
	public class UnresolvedTests
	{
		[Fact]
		public void StubsWhatTheLibraryLacks()
		{
			var linker = new Linker();
			linker.Compile("ref/Lib.dll", "namespace Lib { public class Vanished {} public class Present { public static void Here() {} public static int Gone(string s) { return 0; } } }");
			linker.Compile("lib/Lib.dll", "namespace Lib { public class Present { public static void Here() {} } }");
			linker.Compile("Only.exe", "class Program { static void Main() { new Lib.Vanished(); } }", "ref/Lib.dll");
			linker.Compile("App.exe", "class Program { static void Main() { new Lib.Vanished(); Lib.Present.Gone(\"x\"); } }", "ref/Lib.dll");

			var result = linker.Link("--include-assembly=Only.exe");

			Assert.True(result.ExitCode == 0, result.Output);
			// The missing Vanished is added to the linked Lib.dll; Present is dropped because
			// Only.exe does not use it.
			Assert.Equal(new[] { "<Module>", "Vanished" }, linker.Output("Lib.dll").MainModule.Types.Select(t => t.Name));

			result = linker.Link("--include-assembly=App.exe,Only.exe,lib/Lib.dll");

			Assert.True(result.ExitCode == 0, result.Output);
			var module = linker.Output("Lib.dll").MainModule;
			// Both apps need Vanished, yet only one copy is added.
			Assert.Single(module.Types, t => t.Name == "Vanished");
			var gone = module.GetType("Lib.Present").Methods.Single(m => m.Name == "Gone");
			Assert.Equal("System.Int32 Lib.Present::Gone(System.String)", gone.FullName);
			// The stubbed Gone keeps its signature, but its body only constructs a
			// MissingMethodException and throws it, which the run below prints.
			Assert.Equal(new[] { OpCodes.Newobj, OpCodes.Throw }, gone.Body.Instructions.Select(i => i.OpCode));
			Assert.Equal("System.MissingMethodException", ((MethodReference)gone.Body.Instructions[0].Operand).DeclaringType.FullName);
			Assert.Contains("MissingMethodException", linker.Run("mono", "OUT/App.exe").Output);
		}
	}
}
