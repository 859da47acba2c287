/*
 * Records the types, methods, fields and assembly references removed during the base linker sweep,
 * grouped by assembly name, and writes them to a text report once the sweep ends. Process clears
 * both tables, runs the base sweep, then writes the report, so figures from an earlier run never
 * leak into a later one. Removals arrive through the ReferenceRemoved and ElementRemoved
 * overrides. ElementRemoved files types, methods and fields into one AssemblySweepStats per
 * assembly and groups anything else by its runtime type. For COM-import interfaces, SweepType
 * swaps unmarked methods for abstract placeholders instead of dropping them.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using Mono.Cecil;
using Mono.Linker;
using Mono.Linker.Steps;
using NiceIO;
using Unity.IL2CPP;
using Unity.IL2CPP.Common;

namespace AlreTro.Steps
{
    public class UnitySweepStep : SweepStep
    {
        /// <summary>
        /// Report file name, created inside the context's output directory.
        /// </summary>
        public const string SweepReportFileName = "SweepReport.log";

        /// <summary>
        /// Keyed by assembly simple name, with no version or culture, and filled lazily by
        /// GetStats.
        /// </summary>
        private readonly Dictionary<string, AssemblySweepStats> _assemblySweepStats = new Dictionary<string, AssemblySweepStats>();
        /// <summary>
        /// Removed elements that are not types, methods or fields, keyed by their CLR type and
        /// stored as their ToString text.
        /// </summary>
        private readonly Dictionary<Type, List<string>>         _uncategorizedTable = new Dictionary<Type, List<string>>();

        /// <summary>
        /// Per-assembly tallies: the int counters count calls, while the sets and lists hold names
        /// for the detailed listing.
        /// </summary>
        private class AssemblySweepStats
        {
            public int TypeRemovalCounterNested;
            public int TypeRemovalCounterInterfaces;
            public int TypeRemovalCounterAbstractClass;
            public int TypeRemovalCounterWithGenerics;
            public int TypeRemovalCounterInterfacesWithGenerics;
            public int TypeRemovalCounterAbstractClassWithGenerics;
            public int TypeRemovalCounterAttributes;

            /// <summary>
            /// Maps a declaring type's full name to the names of its removed methods; repeated
            /// names are kept.
            /// </summary>
            public readonly Dictionary<string, List<string>> TypeToMethods = new Dictionary<string, List<string>>();
            public readonly Dictionary<string, List<string>> TypeToFields = new Dictionary<string, List<string>>();
            /// <summary>
            /// Types that lost at least one member, whether or not the type itself was later
            /// removed.
            /// </summary>
            public readonly HashSet<string> ModifiedTypes = new HashSet<string>();
            public readonly HashSet<string> TypeRemovals = new HashSet<string>();
            public readonly HashSet<string> ReferencesRemoved = new HashSet<string>();

            /// <summary>
            /// Union of removed types and types with removed members, each name once; the report
            /// lists one block per entry.
            /// </summary>
            public IEnumerable<string> AllTypes
            {
                get { return ModifiedTypes.Concat(TypeRemovals).Distinct(); }
            }

            public void AddRemovedType(TypeDefinition type)
            {
                // This is a set, so removing the same full name twice leaves the total unchanged
                // while the counters below still increment.
                TypeRemovals.Add(type.FullName);

                // Interfaces also carry the abstract flag in metadata, so the else keeps an
                // interface out of the abstract-class count.
                if (type.IsInterface)
                    TypeRemovalCounterInterfaces++;
                else if (type.IsAbstract)
                    TypeRemovalCounterAbstractClass++;

                // Categories overlap: a removed nested generic interface IFoo<T> bumps Interfaces,
                // WithGenerics, InterfacesWithGenerics and Nested, so sub-counts need not add up
                // to the total.
                if (type.HasGenericParameters)
                    TypeRemovalCounterWithGenerics++;

                if (type.IsInterface && type.HasGenericParameters)
                    TypeRemovalCounterInterfacesWithGenerics++;
                else if (type.IsAbstract && type.HasGenericParameters)
                    TypeRemovalCounterAbstractClassWithGenerics++;

                if (type.IsAttribute())
                    TypeRemovalCounterAttributes++;

                if (type.IsNested)
                    TypeRemovalCounterNested++;
            }

            public void AddRemovedMethod(MethodDefinition method)
            {
                AddMemberElementToTable(TypeToMethods, method, m => m.GetFullName());
            }

            public void AddRemovedField(FieldDefinition field)
            {
                AddMemberElementToTable(TypeToFields, field);
            }

            /// <summary>
            /// Files a member's name under its declaring type's full name; getName, when given,
            /// replaces the default FullName text.
            /// </summary>
            void AddMemberElementToTable<T>(Dictionary<string, List<string>> table, T member, Func<T, string> getName = null)
                where T : MemberReference
            {
                List<string> memberList;
                if (!table.TryGetValue(member.DeclaringType.FullName, out memberList))
                {
                    // The first member seen for a type creates its list and marks the type as
                    // modified, which puts it into AllTypes.
                    table[member.DeclaringType.FullName] = memberList = new List<string>();
                    ModifiedTypes.Add(member.DeclaringType.FullName);
                }

                memberList.Add(getName == null ? member.FullName : getName(member));
            }
        }

        public UnitySweepStep()
            : base(true)
        {
        }

        protected override void Process()
        {
            // Clearing before the base sweep and writing after it means the report holds exactly
            // the removals of this run.
            ClearReportData();
            base.Process();
            WriteReport();
        }

        protected override void ReferenceRemoved(AssemblyDefinition assembly, AssemblyNameReference reference)
        {
            // Only the reference name is kept, in a set, so one name removed from an assembly
            // twice is listed once.
            GetStats(assembly).ReferencesRemoved.Add(reference.Name);
        }

        protected override void SweepType(TypeDefinition type)
        {
            // Members are swept before nested types; fields and ordinary methods go through
            // SweepCollection.
            if (type.HasFields)
                SweepCollection(type.Fields);

            if (type.HasMethods)
            {
                // Methods of a COM-import interface are called by slot order, so they are replaced
                // in place rather than removed, keeping the count and positions.
                if (type.IsInterface && type.IsImport)
                    SweepImportInterfaceMethods(type);
                else
                    SweepCollection(type.Methods);
            }

            if (type.HasNestedTypes)
                SweepNestedTypes(type);
        }

        /// <summary>
        /// Do not change the scope of the Windows Runtime projections.
        /// </summary>
        protected override bool CanChangeScope(TypeReference type)
        {
            return !type.IsWindowsRuntimeProjection && base.CanChangeScope(type);
        }

        protected override void ElementRemoved(object element)
        {
            // Dispatches on the element's runtime type; stats are looked up through the element's
            // own module assembly.
            var type = element as TypeDefinition;
            if (type != null)
                GetStats(type).AddRemovedType(type);
            else
            {
                var method = element as MethodDefinition;
                if (method != null)
                    GetStats(method).AddRemovedMethod(method);
                else
                {
                    var field = element as FieldDefinition;
                    if (field != null)
                        GetStats(field).AddRemovedField(field);
                    else
                    {
                        // Anything that is not a type, method or field is grouped by its CLR type
                        // and stored as its ToString text.
                        List<string> uncategorizedList;
                        if (!_uncategorizedTable.TryGetValue(element.GetType(), out uncategorizedList))
                        {
                            uncategorizedList                 = new List<string>();
                            _uncategorizedTable[element.GetType()] = uncategorizedList;
                        }

                        uncategorizedList.Add(element.ToString());
                    }
                }
            }
        }
        
        /// <summary>
        /// Replaces each unmarked method of a COM-import interface with an abstract placeholder at
        /// the same index.
        /// </summary>
        void SweepImportInterfaceMethods(TypeDefinition type)
        {
            // Counts replaced methods only, so the number in a name is a running count, not the
            // position: for A marked and B, C unmarked, B becomes $__Stripped0_B and C becomes
            // $__Stripped1_C.
            var methodCount = 0;
            for (var i = 0; i < type.Methods.Count; i++)
            {
                if (!Annotations.IsMarked(type.Methods[i]))
                {
                    // Reported before the slot is overwritten, so the report names the original
                    // method rather than the placeholder.
                    ElementRemoved(type.Methods[i]);

                    // The placeholder is public, abstract, virtual and new-slot, with no
                    // parameters and a void return, so it needs no body.
                    var stripped = new MethodDefinition(string.Format(CultureInfo.InvariantCulture, "$__Stripped{0}_{1}",
                        methodCount++, type.Methods[i].Name), MethodAttributes.Public | MethodAttributes.HideBySig |
                        MethodAttributes.NewSlot | MethodAttributes.Abstract | MethodAttributes.Virtual, type.Module.TypeSystem.Void);
                    // Assigning at index i keeps the list length, so the loop bound and later
                    // indices stay valid.
                    type.Methods[i] = stripped;
                }
            }
        }

        private void ClearReportData()
        {
            _assemblySweepStats.Clear();
            _uncategorizedTable.Clear();
        }

        AssemblySweepStats GetStats(AssemblyDefinition assemblyDefinition)
        {
            // Keyed by simple name, so assemblies that differ only in version or culture share one
            // entry.
            return GetStats(assemblyDefinition.Name.Name);
        }

        AssemblySweepStats GetStats(MemberReference member)
        {
            return GetStats(member.Module.Assembly.Name.Name);
        }

        AssemblySweepStats GetStats(string assemblyName)
        {
            AssemblySweepStats stats = null;
            // Creates and stores an empty entry on first request, so callers always get an
            // instance back.
            if (!_assemblySweepStats.TryGetValue(assemblyName, out stats))
            {
                _assemblySweepStats[assemblyName] = stats = new AssemblySweepStats();
            }    
            
            return stats;
        }

        private void WriteReport()
        {
            // Creates the output directory if needed; this StreamWriter constructor overwrites any
            // existing report file.
            NPath sweepReportPath = Context.OutputDirectory.ToNPath().EnsureDirectoryExists().Combine(SweepReportFileName);
            using (var writer = new StreamWriter(sweepReportPath.ToString()))
            {
                writer.WriteLine("---------------------------------------------------");
                writer.WriteLine("All Assemblies");
                writer.WriteLine("---------------------------------------------------");
                writer.WriteLine("Summary:");
                // Summary lines sum each per-assembly counter across all assemblies; field and
                // method totals count list entries, repeats included.
                writer.WriteLine(string.Format("  Total Type Removals = {0}", _assemblySweepStats.Values.Select(s => s.TypeRemovals.Count).Sum()));
                writer.WriteLine(string.Format("    Nested = {0}", _assemblySweepStats.Values.Select(s => s.TypeRemovalCounterNested).Sum()));
                writer.WriteLine(string.Format("    Interfaces = {0}", _assemblySweepStats.Values.Select(s => s.TypeRemovalCounterInterfaces).Sum()));
                writer.WriteLine(string.Format("    Abstract Classes = {0}", _assemblySweepStats.Values.Select(s => s.TypeRemovalCounterAbstractClass).Sum()));
                writer.WriteLine(string.Format("    Generic Types = {0}", _assemblySweepStats.Values.Select(s => s.TypeRemovalCounterWithGenerics).Sum()));
                writer.WriteLine(string.Format("    Generic Interfaces = {0}", _assemblySweepStats.Values.Select(s => s.TypeRemovalCounterInterfacesWithGenerics).Sum()));
                writer.WriteLine(string.Format("    Generic Abstract Classes = {0}", _assemblySweepStats.Values.Select(s => s.TypeRemovalCounterAbstractClassWithGenerics).Sum()));
                writer.WriteLine(string.Format("    Attributes = {0}", _assemblySweepStats.Values.Select(s => s.TypeRemovalCounterAttributes).Sum()));
                writer.WriteLine(string.Format("  Total Field Removals = {0}", _assemblySweepStats.Values.Select(s => s.TypeToFields.Values.Select(f => f.Count).Sum()).Sum()));
                writer.WriteLine(string.Format("  Total Method Removals = {0}", _assemblySweepStats.Values.Select(s => s.TypeToMethods.Values.Select(m => m.Count).Sum()).Sum()));
                writer.WriteLine("---------------------------------------------------");

                // Per-assembly sections follow, in sorted assembly-name order.
                foreach (var assemblyName in ToSortedList(_assemblySweepStats.Keys))
                {
                    WriteSectionForAssembly(writer, assemblyName);
                }

                // Uncategorized groups follow in dictionary order, while the items within each
                // group are sorted.
                foreach (Type cat in _uncategorizedTable.Keys)
                {
                    writer.WriteLine("---------------------------------------------------");
                    writer.WriteLine(string.Format("{0} Removals:", cat));
                    writer.WriteLine(string.Format("  Total: {0}", _uncategorizedTable[cat].Count));
                    writer.WriteLine("---------------------------------------------------");
                    foreach (var item in ToSortedList(_uncategorizedTable[cat]))
                    {
                        writer.WriteLine(item);
                    }
                }
            }
        }

        /// <summary>
        /// Writes one assembly's summary and removed references, then each affected type in sorted
        /// order with its removed fields and methods beneath it.
        /// </summary>
        private void WriteSectionForAssembly(StreamWriter writer, string assemblyName)
        {
            var stats = _assemblySweepStats[assemblyName];
            var allTypes = stats.AllTypes.ToList();
            allTypes.Sort();

            writer.WriteLine("---------------------------------------------------");
            writer.WriteLine(string.Format("Assembly: {0}", assemblyName));
            writer.WriteLine("---------------------------------------------------");
            writer.WriteLine("Summary:");
            writer.WriteLine(string.Format("  Total Type Removals = {0}", stats.TypeRemovals.Count));
            writer.WriteLine(string.Format("    Nested = {0}", stats.TypeRemovalCounterNested));
            writer.WriteLine(string.Format("    Interfaces = {0}", stats.TypeRemovalCounterInterfaces));
            writer.WriteLine(string.Format("    Abstract Classes = {0}", stats.TypeRemovalCounterAbstractClass));
            writer.WriteLine(string.Format("    Generic Types = {0}", stats.TypeRemovalCounterWithGenerics));
            writer.WriteLine(string.Format("    Generic Interfaces = {0}", stats.TypeRemovalCounterInterfacesWithGenerics));
            writer.WriteLine(string.Format("    Generic Abstract Classes = {0}", stats.TypeRemovalCounterAbstractClassWithGenerics));
            writer.WriteLine(string.Format("    Attributes = {0}", stats.TypeRemovalCounterAttributes));
            writer.WriteLine(string.Format("  Total Field Removals = {0}", stats.TypeToFields.Values.Select(f => f.Count).Sum()));
            writer.WriteLine(string.Format("  Total Method Removals = {0}", stats.TypeToMethods.Values.Select(m => m.Count).Sum()));
            writer.WriteLine(string.Format("  References Removed = {0}", stats.ReferencesRemoved.Count));
            foreach(var reference in ToSortedList(stats.ReferencesRemoved))
                writer.WriteLine(string.Format("    {0}", reference));
                
            writer.WriteLine("---------------------------------------------------");

            // A type removed whole with no member removals recorded gets only its name line.
            foreach (var type in allTypes)
            {
                writer.WriteLine(string.Format("    {0}", type));
                List<string> memberList;
                if (stats.TypeToFields.TryGetValue(type, out memberList))
                {
                    // Fields are shown by short name: "System.Int32 Ns.Foo::count" becomes
                    // "count".
                    foreach (var fieldName in ToSortedList(memberList.Select(ShortName)))
                    {
                        writer.WriteLine(string.Format("        {0}", fieldName));
                    }
                }
                
                //methods in the list are all fully qualified method names, hence we grab the short name
                //i.e System.Void Tests.NestedClasses.ChildClasses/BaseNestedClass::NestedPubMethod() becomes Tests.NestedClasses.ChildClasses/BaseNestedClass::NestedPubMethod()
                if (stats.TypeToMethods.TryGetValue(type, out memberList))
                {
                    foreach (var methodName in ToSortedList(memberList.Select(ShortName)))
                    {
                        writer.WriteLine(string.Format("        {0}", methodName));
                    }
                }
            }
        }

        static string ShortName(string fullName)
        {
            // Keeps only the text after the first "::", so the declaring type and return type are
            // dropped.
            return fullName.Substring(fullName.IndexOf("::") + 2);
        }

        static ICollection<T> ToSortedList<T>(IEnumerable<T> collection)
        {
            // Copies before sorting, so the source set, list or key collection is left unchanged;
            // Sort uses T's default comparer.
            var result = collection.ToList();
            result.Sort();
            return result;
        }
    }
}
