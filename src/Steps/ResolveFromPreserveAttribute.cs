using System.Linq;
using Mono.Cecil;

namespace AlreTro.Steps
{
	/// <summary>
	/// In Link assemblies, a type, method, field, property or event that carries an attribute named
	/// PreserveAttribute (of any namespace) is kept; a member keeps its declaring type, a property or
	/// event its accessors.
	/// </summary>
	public class ResolveFromPreserveAttribute : BaseUnityStep
	{
		protected override void ProcessAssembly(AssemblyDefinition assembly)
		{
			foreach (var type in LinkedTypes(assembly))
			{
				if (HasPreserveAttribute(type))
					Annotations.Mark(type);
				foreach (var method in type.Methods.Where(HasPreserveAttribute))
					MarkMember(type, method);
				foreach (var field in type.Fields.Where(HasPreserveAttribute))
					MarkMember(type, field);
				foreach (var property in type.Properties.Where(HasPreserveAttribute))
					MarkMember(type, property, property.GetMethod, property.SetMethod);
				foreach (var @event in type.Events.Where(HasPreserveAttribute))
					MarkMember(type, @event, @event.AddMethod, @event.RemoveMethod, @event.InvokeMethod);
			}
		}

		void MarkMember(TypeDefinition type, IMetadataTokenProvider member, params MethodDefinition[] accessors)
		{
			Annotations.Mark(type);
			Annotations.Mark(member);
			foreach (var accessor in accessors.Where(a => a != null))
				Annotations.Mark(accessor);
		}

		static bool HasPreserveAttribute(ICustomAttributeProvider provider)
		{
			return provider.HasCustomAttributes && provider.CustomAttributes.Any(a => a.AttributeType.Name == "PreserveAttribute");
		}
	}
}
