// Stand-in for Unity.IL2CPP.Common's IAssemblyResolver (the shared compiler-support library; no
// registry serves it): a Cecil resolver that tells where it searches.
using System.Collections.Generic;
using NiceIO;

namespace Unity.IL2CPP.Common
{
	public interface IAssemblyResolver : Mono.Cecil.IAssemblyResolver
	{
		IEnumerable<NPath> GetSearchDirectories();
	}
}
