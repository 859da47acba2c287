// Part of the Mono.Linker stand-in (no registry serves it): resolution that answers null where a
// reference's assembly or member is not there.
using System;
using Mono.Cecil;

namespace Mono.Linker.Steps
{
	static class Resolver
	{
		public static TypeDefinition Resolve(TypeReference type)
		{
			return type == null ? null : Resolve(type.Resolve);
		}

		public static MethodDefinition Resolve(MethodReference method)
		{
			return Resolve(method.Resolve);
		}

		public static FieldDefinition Resolve(FieldReference field)
		{
			return Resolve(field.Resolve);
		}

		static T Resolve<T>(Func<T> resolve) where T : class
		{
			try
			{
				return resolve();
			}
			catch (AssemblyResolutionException)
			{
				return null;
			}
		}
	}
}
