/*
 * Checks what keeps code alive: link.xml files, descriptor directories, [Preserve] attributes,
 * MonoBehaviour subclasses and IntPtr fields. LinkLib compiles the shared Lib and an App that
 * names only typeof(Lib.Used), links with the given extra arguments, asserts success and returns
 * the linked Lib module. Members lists a type's field and method names together in ordinal order.
 */
using System.IO;
using System.Linq;
using Mono.Cecil;
using Xunit;

namespace UnityLinker.Tests
{
	public class RootsTests
	{
		/// <summary>
		/// Lib declares its own PreserveAttribute and UnityEngine.MonoBehaviour so that the rules
		/// matching those names have something to match without a Unity reference.
		/// </summary>
		const string Lib = @"
using System;
namespace UnityEngine { public class MonoBehaviour {} }
namespace Lib
{
	public class PreserveAttribute : Attribute {}
	public class Used { IntPtr handle; int unused; }
	public class Unused { IntPtr handle; }
	[Preserve] public class Kept {}
	public class Members
	{
		[Preserve] void Method() {}
		[Preserve] int field;
		[Preserve] int Property { get; set; }
		[Preserve] event Action Event;
		void Other() {}
	}
	public class Player : UnityEngine.MonoBehaviour { int health; void Update() {} }
	public class All { public int f; public void M() {} }
	public class Fields { public int f; public void M() {} }
	public class Methods { public int f; public void M() {} }
	public class Named { public int f, g; public int Sig(string s) { return 0; } public void ByName() {} public void Other() {} public class Nested { public void N() {} } }
}";

		static ModuleDefinition LinkLib(Linker linker, string arguments)
		{
			linker.Compile("lib/Lib.dll", Lib);
			linker.Compile("App.exe", "class Program { static void Main() { System.Console.WriteLine(typeof(Lib.Used)); } }", "lib/Lib.dll");
			var result = linker.Link("--include-assembly=App.exe " + arguments);
			Assert.True(result.ExitCode == 0, result.Output);
			return linker.Output("Lib.dll").MainModule;
		}

		static string[] Members(ModuleDefinition module, string type)
		{
			var definition = module.GetType(type);
			// Ordinal order puts '.' and '<' before upper case, and upper case before lower case,
			// which gives ".ctor", "M", "f".
			return definition.Fields.Select(f => f.Name).Concat(definition.Methods.Select(m => m.Name)).OrderBy(n => n, System.StringComparer.Ordinal).ToArray();
		}

		[Fact]
		public void KeepsWhatLinkXmlNames()
		{
			var linker = new Linker();
			linker.Compile("lib/Lib.dll", Lib);
			var whole = linker.Compile("lib/Whole.dll", "public class W { void M() {} }");
			// Types without a preserve attribute are kept whole; Named lists single members by
			// signature or by name; Missing is marked ignoreIfMissing.
			File.WriteAllText(Path.Combine(linker.Directory, "link.xml"), @"<linker>
	<assembly fullname=""Lib"">
		<type fullname=""Lib.All"" />
		<type fullname=""Lib.Fields"" preserve=""fields"" />
		<type fullname=""Lib.Methods"" preserve=""methods"" />
		<type fullname=""Lib.Named""><method signature=""System.Int32 Sig(System.String)"" /><method name=""ByName"" /><field name=""g"" /></type>
		<type fullname=""Lib.Named/Nested"" preserve=""nothing"" />
	</assembly>
	<assembly fullname=""Whole"" preserve=""all"" />
	<assembly fullname=""Missing"" ignoreIfMissing=""1"" />
</linker>");
			// The same Missing entry without ignoreIfMissing is expected to fail the link.
			File.WriteAllText(Path.Combine(linker.Directory, "missing.xml"), @"<linker><assembly fullname=""Missing"" /></linker>");

			var result = linker.Link("--include-link-xml=link.xml");

			Assert.True(result.ExitCode == 0, result.Output);
			var module = linker.Output("Lib.dll").MainModule;
			Assert.Equal(new[] { ".ctor", "M", "f" }, Members(module, "Lib.All"));
			Assert.Equal(new[] { "f" }, Members(module, "Lib.Fields"));
			Assert.Equal(new[] { ".ctor", "M" }, Members(module, "Lib.Methods"));
			// Only the listed Sig, ByName and g survive; f, Other and the constructor are dropped.
			Assert.Equal(new[] { "ByName", "Sig", "g" }, Members(module, "Lib.Named"));
			// preserve="nothing" keeps Nested itself, since Members would throw if it were gone,
			// but none of its members.
			Assert.Empty(Members(module, "Lib.Named/Nested"));
			// Used is dropped here because no App is included, so link.xml is the only root.
			Assert.Null(module.GetType("Lib.Used"));
			// preserve="all" copies Whole.dll unchanged.
			Assert.Equal(File.ReadAllBytes(whole), File.ReadAllBytes(Path.Combine(linker.Out, "Whole.dll")));

			var missing = linker.Link("--include-link-xml=missing.xml");
			Assert.Equal(1, missing.ExitCode);
			Assert.Contains("Failed to resolve assembly: 'Missing", missing.Output);
		}

		[Fact]
		public void AppliesDescriptorFilesOfLoadedAssemblies()
		{
			var linker = new Linker();
			Directory.CreateDirectory(Path.Combine(linker.Directory, "descriptors"));
			File.WriteAllText(Path.Combine(linker.Directory, "descriptors", "Lib.xml"), @"<linker><assembly fullname=""Lib""><type fullname=""Lib.All"" /></assembly></linker>");
			// Ghost.xml names an assembly that is never loaded; LinkLib still asserts that the
			// link succeeds.
			File.WriteAllText(Path.Combine(linker.Directory, "descriptors", "Ghost.xml"), @"<linker><assembly fullname=""Ghost"" /></linker>");

			var module = LinkLib(linker, "--descriptor-directory=descriptors");

			Assert.Equal(new[] { ".ctor", "M", "f" }, Members(module, "Lib.All"));
			// Fields is not named in any descriptor, so it is removed.
			Assert.Null(module.GetType("Lib.Fields"));
		}

		[Fact]
		public void KeepsWhatCarriesPreserveAttribute()
		{
			var module = LinkLib(new Linker(), "");

			Assert.NotNull(module.GetType("Lib.Kept"));
			// Preserving the property keeps its accessors and backing field; preserving the event
			// keeps add, remove and its field, which is also named Event. Other and the
			// constructor are dropped.
			Assert.Equal(new[] { "<Property>k__BackingField", "Event", "Method", "add_Event", "field", "get_Property", "remove_Event", "set_Property" }, Members(module, "Lib.Members"));
			Assert.Equal(new[] { "Event" }, module.GetType("Lib.Members").Events.Select(e => e.Name));
		}

		[Fact]
		public void KeepsMonoBehavioursWhole()
		{
			// --api is given an arbitrary value and the link still succeeds; Player is kept whole
			// although nothing references it.
			var module = LinkLib(new Linker(), "--api=anything");

			Assert.Equal(new[] { ".ctor", "Update", "health" }, Members(module, "Lib.Player"));
			Assert.Null(module.GetType("Lib.All"));
		}

		[Fact]
		public void KeepsIntPtrFieldsWithTheirType()
		{
			var module = LinkLib(new Linker(), "");

			// Used keeps its IntPtr field but loses the int one; Unused is dropped along with its
			// IntPtr field because nothing references the type.
			Assert.Equal(new[] { "handle" }, Members(module, "Lib.Used"));
			Assert.Null(module.GetType("Lib.Unused"));
		}
	}
}
