// Stand-in for Mono.Linker's ILinkerAssemblyResolver (the IL linker library; no registry serves
// it): the resolver that a LinkContext loads assemblies through and whose cache it links.
using System.Collections;
using Mono.Cecil;

namespace Mono.Linker
{
	public interface ILinkerAssemblyResolver : IAssemblyResolver
	{
		IDictionary AssemblyCache { get; }

		void AddSearchDirectory(string directory);

		AssemblyDefinition CacheAssembly(AssemblyDefinition assembly);
	}
}
