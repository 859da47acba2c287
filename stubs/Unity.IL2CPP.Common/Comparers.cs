// Stand-in for Unity.IL2CPP.Common's comparers (the shared compiler-support library; no registry
// serves it): a type or method reference equals another of the same full name and scope.
using System.Collections.Generic;
using Mono.Cecil;

namespace Unity.IL2CPP.Common
{
	public enum TypeComparisonMode
	{
		Exact
	}

	public class TypeReferenceEqualityComparer : IEqualityComparer<TypeReference>
	{
		public static bool AreEqual(TypeReference a, TypeReference b, TypeComparisonMode mode)
		{
			return a.FullName == b.FullName && ScopeName(a) == ScopeName(b);
		}

		public bool Equals(TypeReference a, TypeReference b)
		{
			return AreEqual(a, b, TypeComparisonMode.Exact);
		}

		public int GetHashCode(TypeReference type)
		{
			return type.FullName.GetHashCode();
		}

		internal static string ScopeName(TypeReference type)
		{
			var module = type.Scope as ModuleDefinition;
			return module != null ? module.Assembly.Name.Name : type.Scope?.Name;
		}
	}

	public class MethodReferenceComparer : IEqualityComparer<MethodReference>
	{
		public bool Equals(MethodReference a, MethodReference b)
		{
			return a.FullName == b.FullName && TypeReferenceEqualityComparer.ScopeName(a.DeclaringType) == TypeReferenceEqualityComparer.ScopeName(b.DeclaringType);
		}

		public int GetHashCode(MethodReference method)
		{
			return method.FullName.GetHashCode();
		}
	}
}
