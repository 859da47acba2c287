// Stand-in for Unity.IL2CPP.Metadata's VirtualMethodResolution (the shared compiler-support
// library; no registry serves it).
using System.Linq;
using Mono.Cecil;

namespace Unity.IL2CPP.Metadata
{
	public static class VirtualMethodResolution
	{
		/// <summary>
		/// Same return and parameter types and generic arity, whether static or not.
		/// </summary>
		public static bool MethodSignaturesMatchIgnoreStaticness(MethodReference a, MethodReference b)
		{
			return a.ReturnType.FullName == b.ReturnType.FullName
				&& a.GenericParameters.Count == b.GenericParameters.Count
				&& a.Parameters.Select(p => p.ParameterType.FullName).SequenceEqual(b.Parameters.Select(p => p.ParameterType.FullName));
		}
	}
}
