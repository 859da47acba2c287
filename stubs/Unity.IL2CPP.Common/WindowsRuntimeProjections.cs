// Stand-in for Unity.IL2CPP.Common's WindowsRuntimeProjections (the shared compiler-support
// library; no registry serves it): the standard table of Windows Runtime types and the .NET
// Framework types they are projected to.
using System.Collections.Generic;
using Mono.Cecil;

namespace Unity.IL2CPP.Common
{
	public class WindowsRuntimeProjections
	{
		// Windows Runtime name, CLR name, CLR assembly.
		static readonly string[,] Projections =
		{
			{ "Windows.Foundation.Uri", "System.Uri", "System" },
			{ "Windows.Foundation.DateTime", "System.DateTimeOffset", "mscorlib" },
			{ "Windows.Foundation.TimeSpan", "System.TimeSpan", "mscorlib" },
			{ "Windows.Foundation.EventRegistrationToken", "System.Runtime.InteropServices.WindowsRuntime.EventRegistrationToken", "mscorlib" },
			{ "Windows.Foundation.HResult", "System.Exception", "mscorlib" },
			{ "Windows.Foundation.IReference`1", "System.Nullable`1", "mscorlib" },
			{ "Windows.Foundation.IClosable", "System.IDisposable", "mscorlib" },
			{ "Windows.Foundation.Metadata.AttributeUsageAttribute", "System.AttributeUsageAttribute", "mscorlib" },
			{ "Windows.Foundation.Metadata.AttributeTargets", "System.AttributeTargets", "mscorlib" },
			{ "Windows.Foundation.Collections.IIterable`1", "System.Collections.Generic.IEnumerable`1", "mscorlib" },
			{ "Windows.Foundation.Collections.IIterator`1", "System.Collections.Generic.IEnumerator`1", "mscorlib" },
			{ "Windows.Foundation.Collections.IVector`1", "System.Collections.Generic.IList`1", "mscorlib" },
			{ "Windows.Foundation.Collections.IVectorView`1", "System.Collections.Generic.IReadOnlyList`1", "mscorlib" },
			{ "Windows.Foundation.Collections.IMap`2", "System.Collections.Generic.IDictionary`2", "mscorlib" },
			{ "Windows.Foundation.Collections.IMapView`2", "System.Collections.Generic.IReadOnlyDictionary`2", "mscorlib" },
			{ "Windows.Foundation.Collections.IKeyValuePair`2", "System.Collections.Generic.KeyValuePair`2", "mscorlib" },
			{ "Windows.UI.Xaml.Interop.IBindableIterable", "System.Collections.IEnumerable", "mscorlib" },
			{ "Windows.UI.Xaml.Interop.IBindableVector", "System.Collections.IList", "mscorlib" },
			{ "Windows.UI.Xaml.Interop.TypeName", "System.Type", "mscorlib" },
			{ "Windows.UI.Xaml.Interop.INotifyCollectionChanged", "System.Collections.Specialized.INotifyCollectionChanged", "System" },
			{ "Windows.UI.Xaml.Interop.NotifyCollectionChangedAction", "System.Collections.Specialized.NotifyCollectionChangedAction", "System" },
			{ "Windows.UI.Xaml.Interop.NotifyCollectionChangedEventArgs", "System.Collections.Specialized.NotifyCollectionChangedEventArgs", "System" },
			{ "Windows.UI.Xaml.Interop.NotifyCollectionChangedEventHandler", "System.Collections.Specialized.NotifyCollectionChangedEventHandler", "System" },
			{ "Windows.UI.Xaml.Data.INotifyPropertyChanged", "System.ComponentModel.INotifyPropertyChanged", "System" },
			{ "Windows.UI.Xaml.Data.PropertyChangedEventArgs", "System.ComponentModel.PropertyChangedEventArgs", "System" },
			{ "Windows.UI.Xaml.Data.PropertyChangedEventHandler", "System.ComponentModel.PropertyChangedEventHandler", "System" },
			{ "Windows.UI.Xaml.Input.ICommand", "System.Windows.Input.ICommand", "System" },
		};

		readonly IAssemblyResolver _resolver;
		readonly Dictionary<string, AssemblyDefinition> _assemblies = new Dictionary<string, AssemblyDefinition>();

		public WindowsRuntimeProjections(IAssemblyResolver resolver)
		{
			_resolver = resolver;
		}

		public TypeDefinition ProjectToClr(TypeDefinition type)
		{
			var row = Row(0, type.FullName);
			return row < 0 ? type : Find(Projections[row, 2], false, Projections[row, 1]) ?? type;
		}

		public TypeDefinition ProjectToWindowsRuntime(TypeDefinition type)
		{
			var row = Row(1, type.FullName);
			return row < 0 ? type : Find("Windows", true, Projections[row, 0]) ?? type;
		}

		static int Row(int column, string fullName)
		{
			for (var row = 0; row < Projections.GetLength(0); row++)
			{
				if (Projections[row, column] == fullName)
					return row;
			}
			return -1;
		}

		/// <summary>
		/// Each assembly is asked of the resolver once; one that is not there is remembered as null.
		/// </summary>
		TypeDefinition Find(string assemblyName, bool windowsRuntime, string fullName)
		{
			AssemblyDefinition assembly;
			if (!_assemblies.TryGetValue(assemblyName, out assembly))
			{
				try
				{
					assembly = _resolver.Resolve(new AssemblyNameReference(assemblyName, null) { IsWindowsRuntime = windowsRuntime });
				}
				catch (AssemblyResolutionException)
				{
				}
				_assemblies[assemblyName] = assembly;
			}
			return assembly == null ? null : assembly.MainModule.GetType(fullName);
		}
	}
}
