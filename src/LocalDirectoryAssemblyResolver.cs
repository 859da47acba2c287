/*
 * Resolves assemblies by searching a list of directories for a file named after the assembly,
 * reading the first file that loads with Mono.Cecil. The overloads that take a string parse it and
 * pass it on to Resolve(AssemblyNameReference, ReaderParameters), which does all the work. That
 * method searches the directories first, then asks ResolveFailure handlers, and throws if neither
 * finds the assembly. The search list starts as "." and "bin", relative to the process's current
 * directory. Subclasses override the virtual members, and the ReaderParameters property supplies
 * defaults.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

using Mono.Cecil;
using Mono.Collections.Generic;

namespace AlreTro
{
	public abstract class LocalDirectoryAssemblyResolver : IAssemblyResolver
	{
		readonly Collection<string> directories;

		protected LocalDirectoryAssemblyResolver()
		{
			// Relative entries are resolved against the current working directory when a file is
			// checked, not when it is added.
			directories = new Collection<string>(2) { ".", "bin" };
		}

		/// <summary>
		/// Fallback reader settings used by the overloads that take no parameters or get null; a
		/// subclass or owner can set them.
		/// </summary>
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		ReaderParameters parameters;

		internal ReaderParameters ReaderParameters
		{
			get { return parameters; }
			set { parameters = value; }
		}

		public void AddSearchDirectory(string directory)
		{
			// Matching is by exact string, so "bin" and "./bin" become two separate entries;
			// adding the same string again does nothing.
			if (directories.Contains(directory))
				return;

			directories.Add(directory);
		}

		public void RemoveSearchDirectory(string directory)
		{
			// Removing a directory that is not in the list does nothing.
			directories.Remove(directory);
		}

		public string[] GetSearchDirectories()
		{
			// Returns a new array, so callers who change it do not change the resolver's search
			// list.
			var directories = new string[this.directories.Count];
			Array.Copy(this.directories.ToArray(), directories, directories.Length);
			return directories;
		}

		public virtual AssemblyDefinition Resolve(string fullName)
		{
			// Passes a fresh default ReaderParameters, so the ReaderParameters property is not
			// used on this path.
			return Resolve(fullName, new ReaderParameters());
		}

		public virtual AssemblyDefinition Resolve(string fullName, ReaderParameters parameters)
		{
			if (fullName == null)
				throw new ArgumentNullException("fullName");

			var name = AssemblyNameReference.Parse(fullName);

			return Resolve(name, parameters);
		}

		public event AssemblyResolveEventHandler ResolveFailure;

		AssemblyDefinition GetAssembly(string file, ReaderParameters parameters)
		{
			// Setting this resolver on the parameters makes references inside the loaded module
			// resolve back through this object's virtual Resolve, including any subclass override.
			if (parameters.AssemblyResolver == null)
				parameters.AssemblyResolver = this;

			return ModuleDefinition.ReadModule(file, parameters).Assembly;
		}

		public virtual AssemblyDefinition Resolve(AssemblyNameReference name)
		{
			return Resolve(name, ReaderParameters ?? new ReaderParameters ());
		}

		public virtual AssemblyDefinition Resolve(AssemblyNameReference name, ReaderParameters parameters)
		{
			if (name == null)
				throw new ArgumentNullException("name");

		    if (parameters == null)
				parameters = ReaderParameters ?? new ReaderParameters();

		    // Directories are searched before any handler runs, so a handler is only asked about
		    // names that no file on disk satisfies.
		    var assembly = SearchDirectory(name, directories, parameters);
			if (assembly != null)
				return assembly;

		    if (ResolveFailure != null)
			{
				// With several handlers attached, delegate invocation returns only the last
				// handler's result.
				assembly = ResolveFailure (this, name);

				if (assembly != null)
					return assembly;
			}

			throw new AssemblyResolutionException(name);
		}

		AssemblyDefinition SearchDirectory(AssemblyNameReference name, IEnumerable<string> directories, ReaderParameters parameters)
		{
            // Search order is directory by directory, then by extension: for "Foo" with the
            // default list, it checks ./Foo.exe, ./Foo.dll, bin/Foo.exe, then bin/Foo.dll.
            var extensions = name.IsWindowsRuntime ? new[] { ".winmd", ".dll" } : new[] { ".exe", ".dll" };
            foreach (var directory in directories)
			{
				foreach (var extension in extensions)
				{
					var file = Path.Combine(directory, name.Name + extension);
					if (!File.Exists (file))
						continue;
					try
					{
						return GetAssembly (file, parameters);
					}
					catch (System.BadImageFormatException)
					{
						// A file that exists but is not a valid image is skipped and the next
						// candidate is tried; any other exception ends the search.
						continue;
					}
				}
			}
			return null;
		}

		static bool IsZero(Version version)
		{
			// A Version built with only major and minor numbers has Build and Revision -1, so new
			// Version(0, 0) gives false here.
			return version.Major == 0 && version.Minor == 0 && version.Build == 0 && version.Revision == 0;
		}

		public virtual void Dispose()
		{
		}
	}
}
