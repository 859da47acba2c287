// Stand-in for Mono.Linker.Steps' TypeMapStep (the IL linker library; no registry serves it): pairs
// each virtual method with the base-type and interface methods it may override, by name and
// parameter count, and with its explicit overrides. Keeping too much is safe, missing one is not.
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;

namespace Mono.Linker.Steps
{
	public class TypeMapStep : BaseStep
	{
		protected override void ProcessAssembly(AssemblyDefinition assembly)
		{
			if (Annotations.GetAction(assembly) == AssemblyAction.Skip)
				return;

			foreach (var type in assembly.MainModule.GetTypes())
			{
				var hierarchy = new List<TypeDefinition> { type };
				for (var baseType = Resolver.Resolve(type.BaseType); baseType != null; baseType = Resolver.Resolve(baseType.BaseType))
					hierarchy.Add(baseType);

				foreach (var method in type.Methods.Where(m => m.IsVirtual))
				{
					foreach (var overridden in method.Overrides)
						AddOverride(Resolver.Resolve(overridden), method);
					foreach (var baseMethod in hierarchy.Skip(1).SelectMany(t => t.Methods).Where(m => SameSlot(m, method)))
						AddOverride(baseMethod, method);
				}

				// An interface method may be implemented in the type or in any of its base types.
				foreach (var interfaceMethod in hierarchy.SelectMany(Interfaces).Distinct().SelectMany(i => i.Methods))
				{
					foreach (var method in hierarchy.SelectMany(t => t.Methods).Where(m => SameSlot(interfaceMethod, m)))
						AddOverride(interfaceMethod, method);
				}
			}
		}

		void AddOverride(MethodDefinition baseMethod, MethodDefinition method)
		{
			if (baseMethod != null)
				Annotations.AddOverride(baseMethod, method);
		}

		static bool SameSlot(MethodDefinition baseMethod, MethodDefinition method)
		{
			return baseMethod.IsVirtual && method.IsVirtual && baseMethod.Name == method.Name && baseMethod.Parameters.Count == method.Parameters.Count;
		}

		static IEnumerable<TypeDefinition> Interfaces(TypeDefinition type)
		{
			foreach (var implementation in type.Interfaces)
			{
				var definition = Resolver.Resolve(implementation.InterfaceType);
				if (definition == null)
					continue;
				yield return definition;
				foreach (var inherited in Interfaces(definition))
					yield return inherited;
			}
		}
	}
}
