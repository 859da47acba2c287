// Stand-in for Mono.Linker.Steps' loading steps (the IL linker library; no registry serves it):
// the assemblies a link starts from, those they reference, and the I18N assemblies.
using System.Collections.Generic;
using Mono.Cecil;
using Unity.IL2CPP.IoCServices;

namespace Mono.Linker.Steps
{
	/// <summary>
	/// A library is kept whole (Copy); an executable is rooted at its entry point.
	/// </summary>
	public class ResolveFromAssemblyStep : BaseStep
	{
		readonly string _file;

		public ResolveFromAssemblyStep(string file)
		{
			_file = file;
		}

		protected override void Process()
		{
			var assembly = ((IAssemblyLoader)Context).Load(_file);
			if (assembly.MainModule.Kind == ModuleKind.Dll)
				Annotations.SetAction(assembly, AssemblyAction.Copy);
			else
				Annotations.Mark(assembly.EntryPoint);
		}
	}

	public class LoadReferencesStep : BaseStep
	{
		readonly HashSet<AssemblyDefinition> _loaded = new HashSet<AssemblyDefinition>();

		protected override void ProcessAssembly(AssemblyDefinition assembly)
		{
			if (!_loaded.Add(assembly))
				return;
			foreach (var reference in Context.DependenciesFor(assembly))
				ProcessAssembly(reference);
		}
	}

	/// <summary>
	/// I18N and each chosen I18N.Xxx that the search directories hold are kept whole.
	/// </summary>
	public class LoadI18nAssemblies : BaseStep
	{
		readonly I18nAssemblies _assemblies;

		public LoadI18nAssemblies(I18nAssemblies assemblies)
		{
			_assemblies = assemblies;
		}

		protected override void Process()
		{
			if ((_assemblies & I18nAssemblies.Base) != 0)
				Load("I18N");
			foreach (var chosen in new[] { I18nAssemblies.CJK, I18nAssemblies.MidEast, I18nAssemblies.Other, I18nAssemblies.Rare, I18nAssemblies.West })
			{
				if ((_assemblies & chosen) != 0)
					Load("I18N." + chosen);
			}
		}

		void Load(string name)
		{
			try
			{
				Annotations.SetAction(Context.Resolve(name), AssemblyAction.Copy);
			}
			catch (AssemblyResolutionException)
			{
			}
		}
	}
}
