// Stand-in for Mono.Linker.Steps' SweepStep (the IL linker library; no registry serves it): removes
// what MarkStep did not mark from the Link assemblies, deletes the Link assemblies of which nothing
// is kept and, on request, the references to deleted assemblies.
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;

namespace Mono.Linker.Steps
{
	public class SweepStep : BaseStep
	{
		readonly bool _sweepReferences;

		public SweepStep(bool sweepReferences)
		{
			_sweepReferences = sweepReferences;
		}

		protected override void Process()
		{
			foreach (var assembly in Context.GetAssemblies().Where(a => Annotations.GetAction(a) == AssemblyAction.Link))
				SweepAssembly(assembly);

			if (!_sweepReferences)
				return;
			foreach (var assembly in Context.GetAssemblies())
			{
				var action = Annotations.GetAction(assembly);
				if (action == AssemblyAction.Link || action == AssemblyAction.Copy || action == AssemblyAction.Save)
					SweepReferences(assembly);
			}
		}

		void SweepAssembly(AssemblyDefinition assembly)
		{
			var module = assembly.MainModule;
			if (Annotations.IsMarked(assembly) || module.Types.Any(Annotations.IsMarked))
			{
				foreach (var type in module.Types.ToArray())
				{
					if (type.Name == "<Module>" || Annotations.IsMarked(type))
						SweepType(type);
					else
					{
						ElementRemoved(type);
						module.Types.Remove(type);
					}
				}
			}
			else if (!(Context.KeepTypeForwarderOnlyAssemblies && module.HasExportedTypes && module.Types.Count == 1))
			{
				Annotations.SetAction(assembly, AssemblyAction.Delete);
				ElementRemoved(assembly);
			}
		}

		/// <summary>
		/// A reference to a deleted assembly goes once its type references have moved to the
		/// assemblies that define their types.
		/// </summary>
		void SweepReferences(AssemblyDefinition assembly)
		{
			var module = assembly.MainModule;
			foreach (var reference in module.AssemblyReferences.ToArray())
			{
				var deleted = (AssemblyDefinition)Context.Resolver.AssemblyCache[reference.Name];
				if (deleted == null || Annotations.GetAction(deleted) != AssemblyAction.Delete)
					continue;

				var types = module.GetTypeReferences().Where(t => t.DeclaringType == null && t.Scope == reference).ToList();
				if (!types.All(CanChangeScope))
					continue;
				foreach (var type in types)
				{
					var definition = Resolver.Resolve(type);
					if (definition != null)
						type.Scope = ScopeFor(module, definition.Module.Assembly.Name);
				}
				if (module.GetTypeReferences().Any(t => t.DeclaringType == null && t.Scope == reference))
					continue;

				module.AssemblyReferences.Remove(reference);
				ReferenceRemoved(assembly, reference);
				if (Annotations.GetAction(assembly) == AssemblyAction.Copy)
					Annotations.SetAction(assembly, AssemblyAction.Save);
			}
		}

		static AssemblyNameReference ScopeFor(ModuleDefinition module, AssemblyNameReference name)
		{
			var reference = module.AssemblyReferences.FirstOrDefault(r => r.Name == name.Name);
			if (reference == null)
				module.AssemblyReferences.Add(reference = new AssemblyNameReference(name.Name, name.Version) { PublicKeyToken = name.PublicKeyToken, Culture = name.Culture });
			return reference;
		}

		protected virtual bool CanChangeScope(TypeReference type)
		{
			return true;
		}

		protected virtual void ReferenceRemoved(AssemblyDefinition assembly, AssemblyNameReference reference)
		{
		}

		/// <summary>
		/// Only fields, methods and nested types are swept here; the Mono linker's SweepStep also
		/// removes unmarked interface implementations.
		/// </summary>
		protected virtual void SweepType(TypeDefinition type)
		{
			if (type.HasFields)
				SweepCollection(type.Fields);
			if (type.HasMethods)
				SweepCollection(type.Methods);
			if (type.HasNestedTypes)
				SweepNestedTypes(type);
		}

		protected void SweepNestedTypes(TypeDefinition type)
		{
			foreach (var nested in type.NestedTypes.ToArray())
			{
				if (Annotations.IsMarked(nested))
					SweepType(nested);
				else
				{
					ElementRemoved(nested);
					type.NestedTypes.Remove(nested);
				}
			}
		}

		/// <summary>
		/// Each element is reported before it leaves the collection, while it still knows its module.
		/// </summary>
		protected void SweepCollection<T>(IList<T> list) where T : IMetadataTokenProvider
		{
			for (var i = 0; i < list.Count; i++)
			{
				if (Annotations.IsMarked(list[i]))
					continue;
				ElementRemoved(list[i]);
				list.RemoveAt(i--);
			}
		}

		protected virtual void ElementRemoved(object element)
		{
		}
	}
}
