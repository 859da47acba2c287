using Mono.Cecil;
using Mono.Cecil.Cil;
using Mono.Linker;

namespace AlreTro.Steps
{
	/// <summary>
	/// Adds what the link referenced and did not find: a public class for each unresolved type, in
	/// the assembly that should hold it, and a method that throws MissingMethodException for each
	/// unresolved method whose type is there.
	/// </summary>
	public class AddUnresolvedStubsStep : BaseUnityStep
	{
		/// <summary>
		/// Marks the loaded assembly that the reference's scope names, so the sweep keeps it.
		/// </summary>
		public static void MarkAssemblyOfType(UnityLinkContext context, TypeReference type)
		{
			var assembly = AssemblyOfType(context, type);
			if (assembly != null)
				context.Annotations.Mark(assembly);
		}

		static AssemblyDefinition AssemblyOfType(UnityLinkContext context, TypeReference type)
		{
			var module = type.Scope as ModuleDefinition;
			var name = module != null ? module.Assembly.Name.Name : type.Scope.Name;
			return (AssemblyDefinition)context.Resolver.AssemblyCache[name];
		}

		protected override void Process()
		{
			foreach (var type in Context.UnresolvedTypes)
			{
				var assembly = AssemblyOfType(Context, type);
				if (assembly == null)
					continue;
				var module = assembly.MainModule;
				module.Types.Add(new TypeDefinition(type.Namespace, type.Name, TypeAttributes.Public | TypeAttributes.Class, module.TypeSystem.Object));
				Stubbed(assembly);
			}

			foreach (var method in Context.UnresolvedMethods)
			{
				TypeDefinition type;
				try
				{
					type = method.DeclaringType.Resolve();
				}
				catch (AssemblyResolutionException)
				{
					continue;
				}
				if (type == null)
					continue;

				var module = type.Module;
				var stub = new MethodDefinition(method.Name, MethodAttributes.Public | (method.HasThis ? 0 : MethodAttributes.Static), module.ImportReference(method.ReturnType));
				foreach (var parameter in method.Parameters)
					stub.Parameters.Add(new ParameterDefinition(parameter.Name, parameter.Attributes, module.ImportReference(parameter.ParameterType)));
				var exception = new TypeReference("System", "MissingMethodException", module, module.TypeSystem.CoreLibrary);
				var il = stub.Body.GetILProcessor();
				il.Emit(OpCodes.Newobj, new MethodReference(".ctor", module.TypeSystem.Void, exception) { HasThis = true });
				il.Emit(OpCodes.Throw);
				type.Methods.Add(stub);
				Stubbed(module.Assembly);
			}
		}

		/// <summary>
		/// An assembly that was to be copied or skipped is written with its stubs.
		/// </summary>
		void Stubbed(AssemblyDefinition assembly)
		{
			var action = Annotations.GetAction(assembly);
			if (action == AssemblyAction.Copy || action == AssemblyAction.Skip)
				Annotations.SetAction(assembly, AssemblyAction.Save);
		}
	}
}
