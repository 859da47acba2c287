// Stand-in for Unity.IL2CPP's Cecil extension methods (the shared compiler-support library; no
// registry serves it).
using Mono.Cecil;

namespace Unity.IL2CPP
{
	public static class Extensions
	{
		/// <summary>
		/// True when the type derives from System.Attribute through base types that resolve.
		/// </summary>
		public static bool IsAttribute(this TypeDefinition type)
		{
			for (var baseType = type.BaseType; baseType != null; )
			{
				if (baseType.FullName == "System.Attribute")
					return true;
				try
				{
					// A base type already swept from its module is still a definition, not to be resolved.
					var definition = baseType.GetElementType() as TypeDefinition ?? baseType.Resolve();
					baseType = definition == null ? null : definition.BaseType;
				}
				catch (AssemblyResolutionException)
				{
					return false;
				}
			}
			return false;
		}

		/// <summary>
		/// "ReturnType Namespace.Type::Name(ParameterType,ParameterType)".
		/// </summary>
		public static string GetFullName(this MethodReference method)
		{
			return method.FullName;
		}
	}
}
