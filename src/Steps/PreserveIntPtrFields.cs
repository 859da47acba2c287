using System.Linq;
using Mono.Cecil;

namespace AlreTro.Steps
{
	/// <summary>
	/// In Link assemblies, each System.IntPtr field is kept whenever its type is kept.
	/// </summary>
	public class PreserveIntPtrFields : BaseUnityStep
	{
		protected override void ProcessAssembly(AssemblyDefinition assembly)
		{
			foreach (var type in LinkedTypes(assembly))
			{
				foreach (var field in type.Fields.Where(f => f.FieldType.FullName == "System.IntPtr"))
					Annotations.AddPreservedField(type, field);
			}
		}
	}
}
