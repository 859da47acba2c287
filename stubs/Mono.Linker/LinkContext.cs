// Stand-in for Mono.Linker's LinkContext (the IL linker library; no registry serves it): the state
// of one link, shared by the steps of its pipeline.
using System;
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;

namespace Mono.Linker
{
	public abstract class LinkContext
	{
		static readonly string[] CorePrefixes = { "System", "Mono.", "I18N", "Microsoft." };

		readonly HashSet<AssemblyDefinition> _seen = new HashSet<AssemblyDefinition>();

		protected LinkContext(Pipeline pipeline, ILinkerAssemblyResolver resolver, ReaderParameters readerParameters, AnnotationStore annotations)
		{
			Pipeline = pipeline;
			Resolver = resolver;
			ReaderParameters = readerParameters;
			Annotations = annotations;
		}

		public Pipeline Pipeline { get; private set; }
		public AnnotationStore Annotations { get; private set; }
		public ILinkerAssemblyResolver Resolver { get; private set; }
		public ReaderParameters ReaderParameters { get; private set; }
		public AssemblyAction CoreAction { get; set; }
		public string OutputDirectory { get; set; }
		public bool LinkSymbols { get; set; }
		public bool KeepTypeForwarderOnlyAssemblies { get; set; }

		public AssemblyDefinition[] GetAssemblies()
		{
			return Resolver.AssemblyCache.Values.Cast<AssemblyDefinition>().ToArray();
		}

		public AssemblyDefinition Resolve(string name)
		{
			// In this stub a path to an existing file is still parsed as an assembly name.
			// Mono.Linker reads the file at that path instead.
			return Resolve(AssemblyNameReference.Parse(name));
		}

		public AssemblyDefinition Resolve(IMetadataScope scope)
		{
			var module = scope as ModuleDefinition;
			var assembly = Resolver.Resolve(module != null ? module.Assembly.Name : (AssemblyNameReference)scope, ReaderParameters);
			if (SeenFirstTime(assembly))
			{
				SafeReadSymbols(assembly);
				SetAction(assembly);
			}
			return assembly;
		}

		protected bool SeenFirstTime(AssemblyDefinition assembly)
		{
			return _seen.Add(assembly);
		}

		public void SetAction(AssemblyDefinition assembly)
		{
			var name = assembly.Name.Name;
			var core = name == "mscorlib" || name == "netstandard" || CorePrefixes.Any(p => name.StartsWith(p, StringComparison.Ordinal));
			Annotations.SetAction(assembly, core ? CoreAction : AssemblyAction.Link);
		}

		/// <summary>
		/// Takes "Namespace.Type, Assembly" (nested types with '/'); null when the assembly or the type is not there.
		/// </summary>
		public TypeDefinition GetType(string fullName)
		{
			var parts = fullName.Split(new[] { ',' }, 2);
			try
			{
				return Resolve(parts[1].Trim()).MainModule.GetType(parts[0].Trim());
			}
			catch (AssemblyResolutionException)
			{
				return null;
			}
		}

		public abstract void SafeReadSymbols(AssemblyDefinition assembly);

		public abstract ICollection<AssemblyDefinition> DependenciesFor(AssemblyDefinition assembly);
	}
}
