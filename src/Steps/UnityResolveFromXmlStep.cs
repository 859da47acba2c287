/*
 * Marks the assemblies, types, methods and fields that one link.xml document names. Process
 * resolves each linker/assembly element that has a fullname. With preserve="all" the whole
 * assembly gets Copy; otherwise each type element goes to ProcessType, which marks the type, sets
 * its TypePreserve and passes its method and field elements to MarkMembers.
 */
using System;
using System.Linq;
using System.Xml.XPath;
using Mono.Cecil;
using Mono.Linker;

namespace AlreTro.Steps
{
	/// <summary>
	/// Roots what a link.xml file names: assemblies, types (nested with '/'), and their methods
	/// and fields by signature or name. A named type, method or field that is not there is an error.
	/// </summary>
	public class UnityResolveFromXmlStep : BaseUnityStep
	{
		readonly XPathDocument _document;

		public UnityResolveFromXmlStep(XPathDocument document)
		{
			_document = document;
		}

		protected override void Process()
		{
			foreach (XPathNavigator node in _document.CreateNavigator().Select("/linker/assembly[@fullname]"))
			{
				AssemblyDefinition assembly;
				try
				{
					assembly = Context.Resolve(node.GetAttribute("fullname", ""));
				}
				catch (AssemblyResolutionException)
				{
					// A missing assembly is skipped only when ignoreIfMissing is exactly "1" or
					// "true"; any other value, "True" included, rethrows.
					var ignore = node.GetAttribute("ignoreIfMissing", "");
					if (ignore == "1" || ignore == "true")
						continue;
					throw;
				}

				if (node.GetAttribute("preserve", "") == "all")
				{
					Annotations.SetAction(assembly, AssemblyAction.Copy);
					// Copy decides the fate of the whole assembly, so its type elements are not
					// read.
					continue;
				}
				foreach (XPathNavigator type in node.Select("type[@fullname]"))
					ProcessType(assembly, type);
			}
		}

		void ProcessType(AssemblyDefinition assembly, XPathNavigator node)
		{
			var fullName = node.GetAttribute("fullname", "");
			var type = assembly.MainModule.GetType(fullName);
			if (type == null)
				throw new Exception(string.Format("Type {0} not found in {1}", fullName, assembly.Name.Name));

			Annotations.Mark(type);
			var preserve = node.GetAttribute("preserve", "");
			// Without a preserve attribute, a bare type element keeps "all" and one with child
			// elements keeps "nothing", so only the members it lists are kept. Enum.Parse ignores
			// case and throws on an unknown value.
			if (preserve == "")
				preserve = node.SelectChildren(XPathNodeType.Element).Count == 0 ? "all" : "nothing";
			Annotations.SetPreserve(type, (TypePreserve)Enum.Parse(typeof(TypePreserve), preserve, true));

			foreach (XPathNavigator method in node.Select("method"))
				MarkMembers(type, method, type.Methods, m => string.Format("{0} {1}({2})", m.ReturnType.FullName, m.Name, string.Join(",", m.Parameters.Select(p => p.ParameterType.FullName))));
			foreach (XPathNavigator field in node.Select("field"))
				MarkMembers(type, field, type.Fields, f => string.Format("{0} {1}", f.FieldType.FullName, f.Name));
		}

		void MarkMembers<T>(TypeDefinition type, XPathNavigator node, Mono.Collections.Generic.Collection<T> members, Func<T, string> signatureOf) where T : IMemberDefinition
		{
			var signature = node.GetAttribute("signature", "");
			var name = node.GetAttribute("name", "");
			// A signature, when present, takes precedence over the name: methods compare as
			// "System.Int32 Add(System.Int32,System.Int32)", with parameters joined by a bare
			// comma. A name alone marks every overload with that name.
			var matches = members.Where(m => signature != "" ? signatureOf(m) == signature : m.Name == name).ToList();
			if (matches.Count == 0)
				throw new Exception(string.Format("{0} {1} not found in {2}", node.Name, signature != "" ? signature : name, type.FullName));
			foreach (var member in matches)
				Annotations.Mark(member);
		}
	}
}
