using Mono.Cecil;
using Mono.Linker;

namespace AlreTro.Steps
{
	/// <summary>
	/// The engine creates MonoBehaviours by name and calls their messages by name, so each type in a
	/// Link assembly that derives from UnityEngine.MonoBehaviour is kept with all its members.
	/// </summary>
	public class ResolveFromMonoBehaviours : BaseUnityStep
	{
		/// <param name="api">The obsolete --api value; it changes nothing.</param>
		public ResolveFromMonoBehaviours(string api)
		{
		}

		protected override void ProcessAssembly(AssemblyDefinition assembly)
		{
			foreach (var type in LinkedTypes(assembly))
			{
				if (!DerivesFromMonoBehaviour(type))
					continue;
				Annotations.Mark(type);
				Annotations.SetPreserve(type, TypePreserve.All);
			}
		}

		static bool DerivesFromMonoBehaviour(TypeDefinition type)
		{
			try
			{
				for (var baseType = type.BaseType; baseType != null; baseType = baseType.Resolve()?.BaseType)
				{
					if (baseType.FullName == "UnityEngine.MonoBehaviour")
						return true;
				}
			}
			catch (AssemblyResolutionException)
			{
			}
			return false;
		}
	}
}
