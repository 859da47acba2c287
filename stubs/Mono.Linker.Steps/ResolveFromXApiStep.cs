// Stand-in for Mono.Linker.Steps' ResolveFromXApiStep (the IL linker library; no registry serves
// it): roots the classes, fields, methods and constructors that a mono-api-info XML file lists.
using System;
using System.Linq;
using System.Xml.XPath;
using Mono.Cecil;

namespace Mono.Linker.Steps
{
	public class ResolveFromXApiStep : BaseStep
	{
		readonly XPathDocument _document;

		public ResolveFromXApiStep(XPathDocument document)
		{
			_document = document;
		}

		protected override void Process()
		{
			foreach (XPathNavigator assembly in _document.CreateNavigator().Select("/assemblies/assembly"))
			{
				var module = Context.Resolve(assembly.GetAttribute("name", "")).MainModule;
				foreach (XPathNavigator ns in assembly.Select("namespaces/namespace"))
				{
					foreach (XPathNavigator type in ns.Select("classes/class"))
						MarkClass(module.GetType(ns.GetAttribute("name", ""), type.GetAttribute("name", "")), type);
				}
			}
		}

		void MarkClass(TypeDefinition type, XPathNavigator node)
		{
			if (type == null)
				return;

			Annotations.Mark(type);
			foreach (XPathNavigator field in node.Select("fields/field"))
			{
				foreach (var definition in type.Fields.Where(f => f.Name == field.GetAttribute("name", "")))
					Annotations.Mark(definition);
			}
			foreach (XPathNavigator method in node.Select("methods/method|constructors/constructor"))
			{
				foreach (var definition in type.Methods.Where(m => Matches(m, method.GetAttribute("name", ""))))
					Annotations.Mark(definition);
			}
			foreach (XPathNavigator nested in node.Select("classes/class"))
				MarkClass(type.NestedTypes.FirstOrDefault(t => t.Name == nested.GetAttribute("name", "")), nested);
		}

		/// <summary>
		/// The signature reads "ReturnType Name(ParamType, ParamType)".
		/// </summary>
		static bool Matches(MethodDefinition method, string signature)
		{
			var open = signature.IndexOf('(');
			var name = signature.Substring(0, open);
			var parameters = signature.Substring(open + 1, signature.Length - open - 2).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
			return method.Name == name.Substring(name.LastIndexOf(' ') + 1)
				&& parameters.Select(p => p.Trim()).SequenceEqual(method.Parameters.Select(p => p.ParameterType.FullName));
		}
	}
}
