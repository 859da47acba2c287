/*
 * Checks marking rules that keep members no direct call reaches: the factory, composable and
 * static interfaces named on Windows Runtime types, types that cryptography and web requests
 * create by name, and the slot order of COM import interfaces. Each test compiles small sources
 * into a fresh temp folder through Linker, links with App.exe as the root, and reads the linked
 * assemblies back with Cecil.
 */
using System.IO;
using System.Linq;
using Mono.Cecil;
using Xunit;

namespace UnityLinker.Tests
{
	public class MarkRulesTests
	{
		/// <summary>
		/// Widget's constructor and its static Count each take an int, so Create(int),
		/// CreateComposed and Count have counterparts on Widget while CreateNamed(string) and
		/// Unused do not; the test expects only those three to survive.
		/// </summary>
		const string Windows = @"
using System;
namespace Windows.Foundation.Metadata
{
	public class ActivatableAttribute : Attribute { public ActivatableAttribute(Type factory, uint version) {} }
	public class ComposableAttribute : Attribute { public ComposableAttribute(Type factory, int kind, uint version) {} }
	public class StaticAttribute : Attribute { public StaticAttribute(Type statics, uint version) {} }
}
namespace Windows.Foundation
{
	public class Uri {}
	public interface IClosable { void Close(); }
}
namespace Windows.Widgets
{
	using Windows.Foundation.Metadata;
	public interface IWidgetFactory { Widget Create(int size); Widget CreateNamed(string name); }
	public interface IWidgetComposable { Widget CreateComposed(int size, object outer, out object inner); }
	public interface IWidgetStatics { int Count(int kind); int Unused(); }
	public interface IBase { void Inherited(); }
	public interface IThing : IBase { void Called(); void NotCalled(); }

	[Activatable(typeof(IWidgetFactory), 1), Composable(typeof(IWidgetComposable), 0, 1), Static(typeof(IWidgetStatics), 1)]
	public class Widget
	{
		public Widget(int size) {}
		public static int Count(int kind) { return kind; }
	}
}";

		/// <summary>
		/// Main uses Widget's constructor and Count, names Windows.Foundation.Uri only through
		/// typeof, pulls in System.dll through StringCollection, and calls only Called on Thing.
		/// </summary>
		const string App = @"
using Windows.Widgets;
class Thing : IThing, System.IDisposable
{
	public void Inherited() {}
	public void Called() {}
	public void NotCalled() {}
	public void Dispose() {}
}
class Program
{
	static void Main()
	{
		new Widget(1);
		Widget.Count(2);
		System.Console.WriteLine(typeof(Windows.Foundation.Uri));
		System.Console.WriteLine(new System.Collections.Specialized.StringCollection());
		new Thing().Called();
	}
}";

		[Fact]
		public void KeepsWhatWindowsRuntimeTypesNeed()
		{
			var linker = new Linker();
			var windows = linker.Compile("lib/Windows.dll", Windows);
			linker.Compile("App.exe", App, "lib/Windows.dll");
			// The source alone does not mark these four types as Windows Runtime, so the compiled
			// Windows.dll is read through a MemoryStream, flagged with Cecil and written back over
			// the same file before linking.
			using (var assembly = AssemblyDefinition.ReadAssembly(new MemoryStream(File.ReadAllBytes(windows))))
			{
				foreach (var name in new[] { "Windows.Foundation.Uri", "Windows.Foundation.IClosable", "Windows.Widgets.Widget", "Windows.Widgets.IThing" })
					assembly.MainModule.GetType(name).IsWindowsRuntime = true;
				assembly.Write(windows);
			}

			// --core-action=link links mscorlib and System.dll too, which lets the later asserts
			// see what was kept inside them.
			var result = linker.Link("--include-assembly=App.exe --core-action=link --i18n=none");

			Assert.True(result.ExitCode == 0, result.Output);
			var module = linker.Output("Windows.dll").MainModule;
			Assert.Equal(new[] { "Create" }, Methods(module, "Windows.Widgets.IWidgetFactory"));
			Assert.Equal(new[] { "CreateComposed" }, Methods(module, "Windows.Widgets.IWidgetComposable"));
			Assert.Equal(new[] { "Count" }, Methods(module, "Windows.Widgets.IWidgetStatics"));
			Assert.NotNull(module.GetType("Windows.Foundation.Metadata.ActivatableAttribute"));
			// The app names only Windows.Foundation.Uri, yet System.Uri is expected in the linked
			// System.dll.
			Assert.NotNull(linker.Output("System.dll").MainModule.GetType("System.Uri"));
			// NotCalled is never called but is expected to stay because IThing is flagged as
			// Windows Runtime; IBase's Inherited and IClosable's Close are expected as well.
			Assert.Equal(new[] { "Called", "NotCalled" }, Methods(module, "Windows.Widgets.IThing"));
			Assert.Equal(new[] { "Inherited" }, Methods(module, "Windows.Widgets.IBase"));
			Assert.Equal(new[] { "Close" }, Methods(module, "Windows.Foundation.IClosable"));
		}

		[Fact]
		public void KeepsCryptographyAndWebRequestTypesCreatedByName()
		{
			var linker = new Linker();
			// CreateFromName gets only the string "SHA256", and WebRequest is named only through
			// typeof, so none of the types asserted below is referenced directly.
			linker.Compile("App.exe", @"
class Program
{
	static void Main()
	{
		System.Console.WriteLine(System.Security.Cryptography.CryptoConfig.CreateFromName(""SHA256""));
		System.Console.WriteLine(typeof(System.Net.WebRequest));
	}
}", Path.Combine(Linker.CoreDirectory, "System.dll"));

			var result = linker.Link("--include-assembly=App.exe --core-action=link --i18n=none");

			Assert.True(result.ExitCode == 0, result.Output);
			// RIPEMD160Managed is never named by the app, yet its parameterless constructor must
			// remain in the linked mscorlib.
			var ripemd = linker.Output("mscorlib.dll").MainModule.GetType("System.Security.Cryptography.RIPEMD160Managed");
			Assert.Contains(ripemd.Methods, m => m.IsConstructor && !m.HasParameters);
			var system = linker.Output("System.dll").MainModule;
			Assert.NotNull(system.GetType("System.Net.HttpRequestCreator"));
			Assert.NotNull(system.GetType("System.Net.FileWebRequestCreator"));
			// Runs the linked app; Trim drops the trailing newline, and the literal "\n" assumes
			// mono writes Unix line endings.
			Assert.Equal("System.Security.Cryptography.SHA256Managed\nSystem.Net.WebRequest", linker.Run("mono", "OUT/App.exe").Output.Trim());
		}

		[Fact]
		public void KeepsTheSlotsOfComImportInterfaces()
		{
			var linker = new Linker();
			linker.Compile("lib/Lib.dll", @"
using System.Runtime.InteropServices;
[ComImport, Guid(""0000000a-0000-0000-c000-000000000046""), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IComThing { void First(); void Second(); void Third(); }");
			// Second is referenced only inside a branch taken when arguments are given; the link
			// marks it either way.
			linker.Compile("App.exe", "class Program { static void Main(string[] args) { if (args.Length > 0) ((IComThing)null).Second(); } }", "lib/Lib.dll");

			var result = linker.Link("--include-assembly=App.exe");

			Assert.True(result.ExitCode == 0, result.Output);
			// First and Third are renamed with numbered $__Stripped prefixes instead of being
			// removed, so Second keeps its middle slot and all three keep their order.
			Assert.Equal(new[] { "$__Stripped0_First", "Second", "$__Stripped1_Third" }, linker.Output("Lib.dll").MainModule.GetType("IComThing").Methods.Select(m => m.Name));
			// The sweep report lists the renamed methods, indented beneath the interface name.
			Assert.Contains("    IComThing\n        First()\n        Third()\n", linker.Report);
		}

		/// <summary>
		/// Sorting the names makes the asserts independent of declaration order; GetType returns
		/// null and Select throws if the type was removed.
		/// </summary>
		static string[] Methods(ModuleDefinition module, string type)
		{
			return module.GetType(type).Methods.Select(m => m.Name).OrderBy(n => n).ToArray();
		}
	}
}
