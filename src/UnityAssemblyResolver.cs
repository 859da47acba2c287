/*
 * Adds a name-keyed cache of assembly definitions on top of the directory search and exposes the
 * resolver through the IL2CPP and linker interfaces. Resolve returns the cached definition or
 * searches directories and stores the result. CacheAssembly registers assemblies loaded elsewhere
 * and adds their folder to the search list. Dispose releases every cached definition.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Mono.Cecil;
using Mono.Linker;
using Unity.IL2CPP.Common;
using NiceIO;

namespace AlreTro
{
	public class UnityAssemblyResolver : LocalDirectoryAssemblyResolver, Unity.IL2CPP.Common.IAssemblyResolver, ILinkerAssemblyResolver
	{
		private Dictionary<string, AssemblyDefinition> _assemblies;

		public UnityAssemblyResolver()
		{
			_assemblies = new Dictionary<string, AssemblyDefinition>(StringComparer.InvariantCultureIgnoreCase);
		}

		public IDictionary AssemblyCache
		{
			get { return _assemblies; }
		}

		public override AssemblyDefinition Resolve(AssemblyNameReference name, ReaderParameters parameters)
		{
		    AssemblyDefinition assembly;

			if (!_assemblies.TryGetValue(name.Name, out assembly))
			{
			    assembly = base.Resolve(name, parameters);
				// base.Resolve throws when nothing is found, so failed lookups are never cached
				// and are searched again next time.
				_assemblies.Add(name.Name, assembly);
			}

			return assembly;
		}

		public AssemblyDefinition CacheAssembly(AssemblyDefinition assembly)
		{
		    AssemblyDefinition previousDefinition;
			// The first definition registered under a name wins; callers must use the returned
			// instance, not their own argument.
			if (_assemblies.TryGetValue(assembly.Name.Name, out previousDefinition))
				return previousDefinition;

			_assemblies.Add(assembly.Name.Name, assembly);
			// Sibling assemblies next to a loaded file become resolvable by directory search.
			AddSearchDirectory(Path.GetDirectoryName(assembly.MainModule.FileName));
			return assembly;
		}

		public bool IsAssemblyCached(AssemblyNameReference assemblyName)
		{
			return _assemblies.ContainsKey(assemblyName.Name);
		}

		public override void Dispose()
		{
			foreach (var definition in _assemblies.Values)
				definition.Dispose();

			// Cleared after disposal so later lookups search again instead of returning disposed
			// definitions.
			_assemblies.Clear();
		}

		IEnumerable<NPath> Unity.IL2CPP.Common.IAssemblyResolver.GetSearchDirectories()
		{
			return GetSearchDirectories().Select(d => new NPath(d));
		}

		public AssemblyNameReference ResolveName(AssemblyNameReference name)
		{
			// Windows Runtime names are returned as given, without loading anything.
			if (name.IsWindowsRuntime)
				return name;
			return Resolve(name).Name;
		}
	}
}
