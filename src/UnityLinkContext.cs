/*
 * Holds the state shared across the linker pipeline. It owns a UnityAssemblyResolver and gives it
 * the same ReaderParameters the context uses, so every assembly is read with the Windows
 * Runtime-aware metadata resolver and projections. Unresolved types and methods are gathered in
 * sets made unique by the injected comparers. Load reads an assembly from a file, registers it in
 * the resolver cache and, the first time it is seen, reads symbols and sets its action. Symbol
 * reading tries PDB on Windows and then MDB, and records the format in the UnityAnnotationStore.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Mono.Cecil.Mdb;
using Mono.Linker;
using NiceIO;
using Unity.IL2CPP;
using Unity.IL2CPP.Common;
using Unity.IL2CPP.IoCServices;

namespace AlreTro
{
    public class UnityLinkContext : LinkContext, IAssemblyLoader, IDisposable
    {
        private readonly UnityAssemblyResolver _unityResolver;
        private WindowsRuntimeProjections _windowsRuntimeProjections;
        private HashSet<TypeReference> _unresolvedTypes;
        private HashSet<MethodReference> _unresolvedMethods;
        private readonly IAssemblyDependencies _assemblyDependencies;
        private string _descriptorDirectory;

        public UnityLinkContext(Pipeline pipeline, IEqualityComparer<TypeReference> typeComparer, IEqualityComparer<MethodReference> methodComparer)
            : this(pipeline, new UnityAssemblyResolver(), typeComparer, methodComparer)
        {}

        /// <summary>
        /// The resolver passed to the base class is also the one inside the reader parameters, so
        /// reads and reference lookups share one cache.
        /// </summary>
        public UnityLinkContext(Pipeline pipeline, UnityAssemblyResolver resolver, IEqualityComparer<TypeReference> typeComparer, IEqualityComparer<MethodReference> methodComparer)
            : base(pipeline, resolver, new ReaderParameters
            {
                AssemblyResolver = resolver,
                MetadataResolver = new WindowsRuntimeAwareMetadataResolver(resolver),
                ApplyWindowsRuntimeProjections = true
            }, new UnityAnnotationStore())
        {
            _unityResolver = resolver;
            _assemblyDependencies = new AssemblyDependenciesComponent();
            _unresolvedTypes = new HashSet<TypeReference>(typeComparer);
            _unresolvedMethods = new HashSet<MethodReference>(methodComparer);
            // Resolve calls made without parameters then use the context's metadata resolver and
            // projection settings.
            resolver.ReaderParameters = ReaderParameters;
        }

        public WindowsRuntimeProjections WindowsRuntimeProjections
        {
            // Created on first access and reused afterwards.
            get { return _windowsRuntimeProjections ?? (_windowsRuntimeProjections = new WindowsRuntimeProjections(_unityResolver)); }
        }

        public new UnityAnnotationStore Annotations
        {
            // The cast holds for the UnityAnnotationStore passed to the base constructor.
            get { return (UnityAnnotationStore)base.Annotations; }
        }

        public string DescriptorDirectory
        {
            get { return _descriptorDirectory; }
            set { _descriptorDirectory = value; }
        }

        public IEnumerable<TypeReference> UnresolvedTypes { get { return _unresolvedTypes; } }
        public IEnumerable<MethodReference> UnresolvedMethods { get { return _unresolvedMethods; } }

        public IAssemblyDependencies AssemblyDependencies
        {
            get { return _assemblyDependencies; }
        }

        public void AddUnresolvedType(TypeReference type)
        {
            // A reference equal under the injected comparer to one already stored is ignored.
            _unresolvedTypes.Add(type);
        }

        public void AddUnresolvedMethod(MethodReference method)
        {
            _unresolvedMethods.Add(method);
        }

        public override ICollection<AssemblyDefinition> DependenciesFor(AssemblyDefinition assembly)
        {
            // Each referenced name is resolved through the context, so assemblies found by the
            // cache or by directory search are returned alike.
            return AssemblyDependencies.GetReferencedAssembliesFor(assembly).Select(reference => Resolve(reference.Name)).ToList();
        }

        public override void SafeReadSymbols(AssemblyDefinition assembly)
        {
            // Assemblies that already have symbols, and all assemblies when LinkSymbols is off,
            // are left unchanged.
            if (!LinkSymbols)
                return;

            if (assembly.MainModule.HasSymbols)
                return;

            if (Utilities.IsWindows())
            {
                try
                {
                    var symbolReader = new Mono.Cecil.Pdb.PdbReaderProvider().GetSymbolReader(assembly.MainModule, assembly.MainModule.FileName);
                    // The reader is registered before ReadSymbols runs; if reading throws, control
                    // falls through to the MDB attempt, and a successful registration there
                    // overwrites the recorded format with Mdb.
                    Annotations.AddSymbolReader(assembly, symbolReader, SymbolType.Pdb);
                    assembly.MainModule.ReadSymbols(symbolReader);
                    return;
                }
                catch
                {}
            }

            // The MDB attempt runs on every platform when no PDB symbols were read.
            try
            {
                // Any failure here is swallowed, and the assembly simply stays without symbols.
                var symbolReader = new MdbReaderProvider ().GetSymbolReader(assembly.MainModule, assembly.MainModule.FileName);
                Annotations.AddSymbolReader(assembly, symbolReader, SymbolType.Mdb);
                assembly.MainModule.ReadSymbols(symbolReader);
            }
            catch
            {}
        }

        public void Dispose()
        {
            // Disposing the resolver disposes every assembly it has cached.
            _unityResolver.Dispose();
        }

        public AssemblyDefinition Load(string name)
        {
            // The name is treated as a file path and read with the shared reader parameters.
            var assembly = AssemblyDefinition.ReadAssembly(name, ReaderParameters);

            // The return value is not used: if a same-named assembly is already cached, the cache
            // keeps the earlier one while this method returns the newly read definition.
            _unityResolver.CacheAssembly(assembly);
            // Symbols and action are set only when SeenFirstTime reports true; symbols are read
            // before the action is set.
            if (SeenFirstTime(assembly))
            {
                SafeReadSymbols(assembly);
                SetAction(assembly);
            }
            return assembly;
        }
    }
}
