// Stand-in for Mono.Linker.Steps' CleanStep and RegenerateGuidStep (the IL linker library; no
// registry serves it): the tidying after the sweep, and a new Mvid for each rewritten assembly.
using System;
using System.Linq;
using Mono.Cecil;

namespace Mono.Linker.Steps
{
	/// <summary>
	/// Drops the properties and events whose accessors were all swept, and the links to swept accessors.
	/// </summary>
	public class CleanStep : BaseStep
	{
		protected override void ProcessAssembly(AssemblyDefinition assembly)
		{
			if (Annotations.GetAction(assembly) != AssemblyAction.Link)
				return;

			foreach (var type in assembly.MainModule.GetTypes())
			{
				foreach (var property in type.Properties.ToArray())
				{
					property.GetMethod = Kept(type, property.GetMethod);
					property.SetMethod = Kept(type, property.SetMethod);
					if (property.GetMethod == null && property.SetMethod == null)
						type.Properties.Remove(property);
				}
				foreach (var @event in type.Events.ToArray())
				{
					@event.AddMethod = Kept(type, @event.AddMethod);
					@event.RemoveMethod = Kept(type, @event.RemoveMethod);
					@event.InvokeMethod = Kept(type, @event.InvokeMethod);
					if (@event.AddMethod == null && @event.RemoveMethod == null && @event.InvokeMethod == null)
						type.Events.Remove(@event);
				}
			}
		}

		static MethodDefinition Kept(TypeDefinition type, MethodDefinition method)
		{
			return method != null && type.Methods.Contains(method) ? method : null;
		}
	}

	public class RegenerateGuidStep : BaseStep
	{
		protected override void ProcessAssembly(AssemblyDefinition assembly)
		{
			var action = Annotations.GetAction(assembly);
			if (action == AssemblyAction.Link || action == AssemblyAction.Save)
				assembly.MainModule.Mvid = Guid.NewGuid();
		}
	}
}
