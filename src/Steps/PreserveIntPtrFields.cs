using System.Linq;
using Mono.Cecil;
using Mono.Linker;

namespace AlreTro.Steps
{
	/// <summary>
	/// In Link assemblies, each System.IntPtr field is kept whenever its type is kept.
	/// </summary>
	public class PreserveIntPtrFields : BaseUnityStep
	{
		protected override void ProcessAssembly(AssemblyDefinition assembly)
		{
			if (Annotations.GetAction(assembly) != AssemblyAction.Link)
				return;

			foreach (var type in assembly.MainModule.GetTypes())
			{
				foreach (var field in type.Fields.Where(f => f.FieldType.FullName == "System.IntPtr"))
					Annotations.AddPreservedField(type, field);
			}
		}
	}
}
