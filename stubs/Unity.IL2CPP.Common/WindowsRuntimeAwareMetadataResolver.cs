// Stand-in for Unity.IL2CPP.Common's WindowsRuntimeAwareMetadataResolver (the shared
// compiler-support library; no registry serves it): where a type of a Windows Runtime assembly
// does not resolve the usual way, it is looked up in each .winmd file of the search directories.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Mono.Cecil;

namespace Unity.IL2CPP.Common
{
	public class WindowsRuntimeAwareMetadataResolver : MetadataResolver
	{
		readonly IAssemblyResolver _resolver;
		readonly Dictionary<string, ModuleDefinition> _modules = new Dictionary<string, ModuleDefinition>();

		public WindowsRuntimeAwareMetadataResolver(IAssemblyResolver resolver)
			: base(resolver)
		{
			_resolver = resolver;
		}

		public override TypeDefinition Resolve(TypeReference type)
		{
			var scope = type.Scope as AssemblyNameReference;
			if (scope == null || !scope.IsWindowsRuntime)
				return base.Resolve(type);

			try
			{
				var definition = base.Resolve(type);
				if (definition != null)
					return definition;
			}
			catch (AssemblyResolutionException)
			{
			}

			var files = _resolver.GetSearchDirectories().Where(d => Directory.Exists(d.ToString())).SelectMany(d => Directory.GetFiles(d.ToString(), "*.winmd"));
			return files.Select(f => Module(f).GetType(type.FullName)).FirstOrDefault(t => t != null);
		}

		ModuleDefinition Module(string file)
		{
			ModuleDefinition module;
			if (!_modules.TryGetValue(file, out module))
				_modules[file] = module = ModuleDefinition.ReadModule(file, new ReaderParameters { AssemblyResolver = _resolver, MetadataResolver = this });
			return module;
		}
	}
}
