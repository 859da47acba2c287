using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;
using Mono.Linker;
using Mono.Linker.Steps;

namespace AlreTro.Steps
{
	/// <summary>
	/// Base for steps that run against a UnityLinkContext; the Context cast throws if the step is
	/// given any other context type.
	/// </summary>
	public abstract class BaseUnityStep : BaseStep
	{
		public UnityLinkContext Context { get { return (UnityLinkContext)base.Context; } }
		public UnityAnnotationStore Annotations { get { return Context.Annotations; } }

		/// <summary>
		/// The types of a Link assembly, nested ones included; none of any other assembly.
		/// </summary>
		protected IEnumerable<TypeDefinition> LinkedTypes(AssemblyDefinition assembly)
		{
			return Annotations.GetAction(assembly) == AssemblyAction.Link ? assembly.MainModule.GetTypes() : Enumerable.Empty<TypeDefinition>();
		}
	}
}
