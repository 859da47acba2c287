// Stand-in for Unity.IL2CPP.IoCServices' assembly services (the shared compiler-support library;
// no registry serves it): loading an assembly from a file, and naming what an assembly references.
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;

namespace Unity.IL2CPP.IoCServices
{
	public interface IAssemblyLoader
	{
		AssemblyDefinition Load(string name);
	}

	public interface IAssemblyDependencies
	{
		IEnumerable<AssemblyNameReference> GetReferencedAssembliesFor(AssemblyDefinition assembly);
	}

	public class AssemblyDependenciesComponent : IAssemblyDependencies
	{
		public IEnumerable<AssemblyNameReference> GetReferencedAssembliesFor(AssemblyDefinition assembly)
		{
			return assembly.Modules.SelectMany(m => m.AssemblyReferences);
		}
	}
}
