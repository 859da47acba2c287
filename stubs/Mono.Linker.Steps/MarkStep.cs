// Stand-in for Mono.Linker.Steps' MarkStep (the IL linker library; no registry serves it): marks
// what is reachable from the roots, that is every member of Copy and Save assemblies and what the
// resolution steps marked. Types in Skip assemblies are marked but not walked.
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;

namespace Mono.Linker.Steps
{
	public class MarkStep : IStep
	{
		protected LinkContext _context;

		readonly HashSet<object> _processed = new HashSet<object>();
		readonly Queue<MethodDefinition> _methods = new Queue<MethodDefinition>();
		readonly List<TypeDefinition> _types = new List<TypeDefinition>();

		AnnotationStore Annotations
		{
			get { return _context.Annotations; }
		}

		public virtual void Process(LinkContext context)
		{
			_context = context;
			foreach (var assembly in context.GetAssemblies())
			{
				var action = Annotations.GetAction(assembly);
				var keepAll = action == AssemblyAction.Copy || action == AssemblyAction.Save;
				foreach (var type in assembly.MainModule.GetTypes())
				{
					if (keepAll || Annotations.IsMarked(type))
						MarkType(type);
					foreach (var field in type.Fields.Where(f => keepAll || Annotations.IsMarked(f)))
						MarkField(field);
					foreach (var method in type.Methods.Where(m => keepAll || Annotations.IsMarked(m)))
						MarkMethod(method);
				}
			}

			do
			{
				while (_methods.Count > 0)
					ProcessMethod(_methods.Dequeue());
			}
			while (MarkOverrides());
		}

		/// <summary>
		/// A marked virtual method marks its overrides in marked types. Outside Link assemblies
		/// every virtual method counts as marked, since their callers are not walked.
		/// </summary>
		bool MarkOverrides()
		{
			var marked = false;
			for (var i = 0; i < _types.Count; i++)
			{
				var linked = Annotations.GetAction(_types[i].Module.Assembly) == AssemblyAction.Link;
				foreach (var method in _types[i].Methods.Where(m => !linked || Annotations.IsMarked(m)))
				{
					foreach (var @override in Annotations.GetOverrides(method))
					{
						if (Annotations.IsMarked(@override.DeclaringType) && !_processed.Contains(@override))
						{
							MarkMethod(@override);
							marked = true;
						}
					}
				}
			}
			return marked;
		}

		protected TypeDefinition ResolveTypeDefinition(TypeReference type)
		{
			return Resolver.Resolve(type);
		}

		protected TypeDefinition MarkType(TypeReference reference)
		{
			// Arrays, pointers, references, modifiers and generic instances mark what they are made of.
			while (reference is TypeSpecification)
			{
				var instance = reference as GenericInstanceType;
				if (instance != null)
				{
					foreach (var argument in instance.GenericArguments)
						MarkType(argument);
				}
				var modifier = reference as IModifierType;
				if (modifier != null)
					MarkType(modifier.ModifierType);
				reference = ((TypeSpecification)reference).ElementType;
			}
			if (reference == null || reference is GenericParameter)
				return null;

			var type = ResolveTypeDefinition(reference);
			if (!ContinueWith(type, reference))
				return null;
			if (!_processed.Add(type))
				return type;

			Annotations.Mark(type);
			_types.Add(type);
			var assembly = type.Module.Assembly;
			if (Annotations.GetAction(assembly) == AssemblyAction.Skip)
				return type;

			if (_processed.Add(assembly))
			{
				MarkCustomAttributes(assembly);
				foreach (var module in assembly.Modules)
					MarkCustomAttributes(module);
				// The entry point of a kept executable stays, even where the executable is only referenced.
				if (assembly.EntryPoint != null)
					MarkMethod(assembly.EntryPoint);
			}
			MarkType(type.BaseType);
			MarkType(type.DeclaringType);
			foreach (var implementation in type.Interfaces)
				MarkType(implementation.InterfaceType);
			MarkCustomAttributes(type);
			MarkGenericParameters(type);
			foreach (var constructor in type.Methods.Where(m => m.IsConstructor && m.IsStatic))
				MarkMethod(constructor);
			if (type.IsValueType || !type.IsAutoLayout)
				MarkFields(type);
			if (type.BaseType != null && type.BaseType.FullName == "System.MulticastDelegate")
				MarkMethods(type);

			var preserve = Annotations.GetPreserve(type);
			if (preserve == TypePreserve.All || preserve == TypePreserve.Fields)
				MarkFields(type);
			if (preserve == TypePreserve.All || preserve == TypePreserve.Methods)
				MarkMethods(type);
			foreach (var field in Annotations.GetPreservedFields(type))
				MarkField(field);

			DoAdditionalTypeProcessing(type);
			return type;
		}

		protected virtual void DoAdditionalTypeProcessing(TypeDefinition type)
		{
		}

		/// <summary>
		/// A type or method that does not resolve is dropped here without error, and MarkField
		/// likewise returns quietly for an unresolved field. The Mono linker's MarkStep instead
		/// throws a ResolutionException unless unresolved references are ignored.
		/// </summary>
		protected virtual bool ContinueWith(TypeDefinition type, TypeReference reference)
		{
			return type != null;
		}

		protected virtual bool ContinueWith(MethodDefinition method, MethodReference reference)
		{
			return method != null;
		}

		protected virtual void MarkMethods(TypeDefinition type)
		{
			foreach (var method in type.Methods)
				MarkMethod(method);
		}

		void MarkFields(TypeDefinition type)
		{
			foreach (var field in type.Fields)
				MarkField(field);
		}

		protected void MarkDefaultConstructor(TypeDefinition type)
		{
			foreach (var constructor in type.Methods.Where(m => m.IsConstructor && !m.IsStatic && !m.HasParameters))
				MarkMethod(constructor);
		}

		void MarkField(FieldReference reference)
		{
			MarkType(reference.DeclaringType);
			var field = Resolver.Resolve(reference);
			if (field == null || !_processed.Add(field))
				return;

			Annotations.Mark(field);
			MarkType(field.FieldType);
			MarkCustomAttributes(field);
		}

		protected MethodDefinition MarkMethod(MethodReference reference)
		{
			var instance = reference as GenericInstanceMethod;
			if (instance != null)
			{
				foreach (var argument in instance.GenericArguments)
					MarkType(argument);
				reference = instance.ElementMethod;
			}
			MarkType(reference.DeclaringType);
			// The runtime provides the methods of arrays; there is nothing to resolve.
			if (reference.DeclaringType is ArrayType)
				return null;

			var method = Resolver.Resolve(reference);
			if (!ContinueWith(method, reference))
				return null;

			Annotations.Mark(method);
			if (_processed.Add(method))
				_methods.Enqueue(method);
			return method;
		}

		void ProcessMethod(MethodDefinition method)
		{
			MarkType(method.DeclaringType);
			if (Annotations.GetAction(method.Module.Assembly) == AssemblyAction.Skip)
				return;

			MarkCustomAttributes(method);
			MarkCustomAttributes(method.MethodReturnType);
			MarkType(method.ReturnType);
			foreach (var parameter in method.Parameters)
			{
				MarkType(parameter.ParameterType);
				MarkCustomAttributes(parameter);
			}
			MarkGenericParameters(method);
			foreach (var overridden in method.Overrides)
				MarkMethod(overridden);
			if (method.SemanticsAttributes != MethodSemanticsAttributes.None)
			{
				foreach (var property in method.DeclaringType.Properties.Where(p => p.GetMethod == method || p.SetMethod == method))
					MarkCustomAttributes(property);
				foreach (var @event in method.DeclaringType.Events.Where(e => e.AddMethod == method || e.RemoveMethod == method || e.InvokeMethod == method))
					MarkCustomAttributes(@event);
			}
			if (method.HasBody)
				MarkBody(method.Body);

			DoAdditionalMethodProcessing(method);
		}

		protected virtual void DoAdditionalMethodProcessing(MethodDefinition method)
		{
		}

		void MarkBody(MethodBody body)
		{
			foreach (var variable in body.Variables)
				MarkType(variable.VariableType);
			foreach (var handler in body.ExceptionHandlers)
				MarkType(handler.CatchType);
			foreach (var instruction in body.Instructions)
			{
				switch (instruction.Operand)
				{
					case TypeReference type:
						MarkType(type);
						break;
					case MethodReference method:
						MarkMethod(method);
						break;
					case FieldReference field:
						MarkField(field);
						break;
					case CallSite site:
						MarkType(site.ReturnType);
						foreach (var parameter in site.Parameters)
							MarkType(parameter.ParameterType);
						break;
				}
			}
		}

		void MarkGenericParameters(IGenericParameterProvider provider)
		{
			foreach (var parameter in provider.GenericParameters)
			{
				MarkCustomAttributes(parameter);
				foreach (var constraint in parameter.Constraints)
					MarkType(constraint.ConstraintType);
			}
		}

		void MarkCustomAttributes(ICustomAttributeProvider provider)
		{
			if (!provider.HasCustomAttributes)
				return;
			foreach (var attribute in provider.CustomAttributes)
				MarkCustomAttribute(attribute);
		}

		protected void MarkCustomAttribute(CustomAttribute attribute)
		{
			MarkMethod(attribute.Constructor);
			foreach (var argument in attribute.ConstructorArguments)
				MarkArgument(argument);

			var type = ResolveTypeDefinition(attribute.AttributeType);
			foreach (var named in attribute.Properties.Concat(attribute.Fields))
			{
				MarkArgument(named.Argument);
				for (var declaring = type; declaring != null; declaring = ResolveTypeDefinition(declaring.BaseType))
				{
					foreach (var property in declaring.Properties.Where(p => p.Name == named.Name && p.SetMethod != null))
						MarkMethod(property.SetMethod);
					foreach (var field in declaring.Fields.Where(f => f.Name == named.Name))
						MarkField(field);
				}
			}
		}

		void MarkArgument(CustomAttributeArgument argument)
		{
			MarkType(argument.Type);
			if (argument.Value is TypeReference)
				MarkType((TypeReference)argument.Value);
			else if (argument.Value is CustomAttributeArgument)
				MarkArgument((CustomAttributeArgument)argument.Value);
			else if (argument.Value is CustomAttributeArgument[])
			{
				foreach (var element in (CustomAttributeArgument[])argument.Value)
					MarkArgument(element);
			}
		}
	}
}
