// Stand-in for Mono.Linker's AnnotationStore (the IL linker library; no registry serves it): what
// the steps record of assemblies and members while linking.
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;

namespace Mono.Linker
{
	public class AnnotationStore
	{
		readonly Dictionary<AssemblyDefinition, AssemblyAction> actions = new Dictionary<AssemblyDefinition, AssemblyAction>();
		readonly HashSet<IMetadataTokenProvider> marked = new HashSet<IMetadataTokenProvider>();
		readonly Dictionary<TypeDefinition, TypePreserve> preserved_types = new Dictionary<TypeDefinition, TypePreserve>();
		readonly Dictionary<TypeDefinition, List<FieldDefinition>> preserved_fields = new Dictionary<TypeDefinition, List<FieldDefinition>>();
		readonly Dictionary<MethodDefinition, List<MethodDefinition>> overrides = new Dictionary<MethodDefinition, List<MethodDefinition>>();
		readonly Dictionary<AssemblyDefinition, ISymbolReader> symbol_readers = new Dictionary<AssemblyDefinition, ISymbolReader>();

		public AssemblyAction GetAction(AssemblyDefinition assembly)
		{
			AssemblyAction action;
			return actions.TryGetValue(assembly, out action) ? action : AssemblyAction.Skip;
		}

		public void SetAction(AssemblyDefinition assembly, AssemblyAction action)
		{
			actions[assembly] = action;
		}

		public void Mark(IMetadataTokenProvider provider)
		{
			marked.Add(provider);
		}

		public bool IsMarked(IMetadataTokenProvider provider)
		{
			return marked.Contains(provider);
		}

		public void SetPreserve(TypeDefinition type, TypePreserve preserve)
		{
			preserved_types[type] = preserve;
		}

		public TypePreserve GetPreserve(TypeDefinition type)
		{
			TypePreserve preserve;
			return preserved_types.TryGetValue(type, out preserve) ? preserve : TypePreserve.Nothing;
		}

		public void AddPreservedField(TypeDefinition type, FieldDefinition field)
		{
			AddTo(preserved_fields, type, field);
		}

		public IEnumerable<FieldDefinition> GetPreservedFields(TypeDefinition type)
		{
			return GetFrom(preserved_fields, type);
		}

		public void AddOverride(MethodDefinition @base, MethodDefinition @override)
		{
			AddTo(overrides, @base, @override);
		}

		public IEnumerable<MethodDefinition> GetOverrides(MethodDefinition method)
		{
			return GetFrom(overrides, method);
		}

		public void AddSymbolReader(AssemblyDefinition assembly, ISymbolReader symbolReader)
		{
			symbol_readers[assembly] = symbolReader;
		}

		public void Clear()
		{
			actions.Clear();
			marked.Clear();
			preserved_types.Clear();
			preserved_fields.Clear();
			overrides.Clear();
			symbol_readers.Clear();
		}

		static void AddTo<TKey, TValue>(Dictionary<TKey, List<TValue>> table, TKey key, TValue value)
		{
			List<TValue> list;
			if (!table.TryGetValue(key, out list))
				table[key] = list = new List<TValue>();
			if (!list.Contains(value))
				list.Add(value);
		}

		static IEnumerable<TValue> GetFrom<TKey, TValue>(Dictionary<TKey, List<TValue>> table, TKey key)
		{
			List<TValue> list;
			return table.TryGetValue(key, out list) ? list : Enumerable.Empty<TValue>();
		}
	}
}
