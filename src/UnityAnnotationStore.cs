/*
 * Extends the linker's annotation store so that it also records which symbol format was read for
 * each assembly, keyed by assembly definition.
 */
using Mono.Cecil;
using Mono.Cecil.Cil;
using Mono.Linker;
using System.Collections.Generic;

namespace AlreTro
{
    public class UnityAnnotationStore : AnnotationStore
    {
        readonly Dictionary<AssemblyDefinition, SymbolType> symbol_types = new Dictionary<AssemblyDefinition, SymbolType>();

        public void AddSymbolReader(AssemblyDefinition assembly, ISymbolReader symbolReader, SymbolType symbolType)
        {
            base.AddSymbolReader(assembly, symbolReader);
            // The indexer overwrites any earlier format recorded for the same assembly.
            symbol_types[assembly] = symbolType;
        }

        public bool GetSymbolType(AssemblyDefinition assembly, out SymbolType symbolType)
        {
            // Returns false, with a default SymbolType, for assemblies that were never registered.
            return symbol_types.TryGetValue(assembly, out symbolType);
        }
    }
}
