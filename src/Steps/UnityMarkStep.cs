/*
 * Extends the linker's mark step so that marking a type or method also marks code reached only
 * indirectly. This includes Windows Runtime and CLR projection counterparts, factory methods named
 * by Activatable and Composable attributes, static interface methods, a System.Net.WebRequest
 * dependency list chosen from its static constructor's body, and crypto classes that
 * CryptoConfig.CreateFromName can build by name. Unresolved type and method references are
 * recorded on the shared UnityLinkContext, which is reached by casting _context, and their
 * processing stops. The base MarkStep decides when the overridden hooks run.
 */
using System;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Mono.Linker;
using Mono.Linker.Steps;
using Unity.IL2CPP.Common;
using Unity.IL2CPP.Metadata;

namespace AlreTro.Steps
{
	public class UnityMarkStep : MarkStep
	{
		/// <summary>
		/// Used both as the lookup namespace and as the guard in MarkCryptoType(Type).
		/// </summary>
		private const string s_CryptoNamespace = "System.Security.Cryptography";

		public WindowsRuntimeProjections WindowsRuntimeProjections { get { return ((UnityLinkContext) _context).WindowsRuntimeProjections; } }

		/// <summary>
		/// For an interface, this also recurses into every base interface that resolves, so all
		/// methods up the interface hierarchy are marked; references that don't resolve are
		/// skipped.
		/// </summary>
		protected override void MarkMethods(TypeDefinition type)
		{
			base.MarkMethods(type);

			if (type.IsInterface)
			{
				foreach (var i in type.Interfaces)
				{
					var t = ResolveTypeDefinition(i.InterfaceType);
					if (t != null)
						MarkMethods(t);
				}
			}
		}

		/// <summary>
		/// For a constructor of a Windows Runtime class, this marks the matching factory method and
		/// its attribute. The factory's interface is named by an Activatable or Composable
		/// attribute, and the method must return the class's CLR projection with matching leading
		/// parameter types.
		/// </summary>
		private void MarkWindowsRuntimeFactory(MethodDefinition method)
		{
			var attributes = method.DeclaringType.CustomAttributes.Where(a =>
				a.AttributeType.FullName == "Windows.Foundation.Metadata.ActivatableAttribute" ||
				a.AttributeType.FullName == "Windows.Foundation.Metadata.ComposableAttribute");

			var declaringTypeProjectedToClr = WindowsRuntimeProjections.ProjectToClr(method.DeclaringType);
			foreach (var attr in attributes)
			{
				// Attributes whose first argument is not a System.Type are skipped, so the cast on
				// the next lines is only done on a type reference.
				var arg = attr.ConstructorArguments[0];
				if (arg.Type.FullName != "System.Type")
					continue;

				var type = ((TypeReference)arg.Value).Resolve();
				// Despite the name, each candidate is an instance method of the factory interface,
				// not a constructor.
				foreach (var ctor in type.Methods.Where(m => !m.IsStatic && TypeReferenceEqualityComparer.AreEqual(m.ReturnType, declaringTypeProjectedToClr, TypeComparisonMode.Exact)))
				{
					// Composable factories take two extra trailing parameters. For example, a
					// one-parameter constructor matches only a three-parameter factory (T, object,
					// object&), while an activatable factory must have exactly one.
					var argumentCountOffset = attr.AttributeType.Name == "ComposableAttribute" ? 2 : 0;
					if (ctor.Parameters.Count != method.Parameters.Count + argumentCountOffset)
						continue;

					var parametersMatches = true;
					// Only the first method.Parameters.Count positions are compared here; the
					// extra composable parameters are checked below.
					for (var i = 0; i < method.Parameters.Count; i++)
						if (!TypeReferenceEqualityComparer.AreEqual(ctor.Parameters[i].ParameterType, method.Parameters[i].ParameterType, TypeComparisonMode.Exact))
						{
							parametersMatches = false;
							break;
						}
					if (!parametersMatches)
						continue;

					if (argumentCountOffset != 0)
					{
						// The second-to-last parameter must be System.Object and the last its
						// by-ref form System.Object&; otherwise the candidate is rejected.
						if (ctor.Parameters[ctor.Parameters.Count - 2].ParameterType.FullName != "System.Object")
							continue;
						if (ctor.Parameters[ctor.Parameters.Count - 1].ParameterType.FullName != "System.Object&")
							continue;
					}

					MarkCustomAttribute(attr);
					MarkMethod(ctor);
				}
			}
		}

		/// <summary>
		/// Marks the opposite side of a projection. A Windows Runtime type with a different CLR
		/// projection marks that projection, and for a runtime class (neither interface nor value
		/// type) it also marks the factories of each constructor. A managed type with a Windows
		/// Runtime projection marks that projection instead.
		/// </summary>
		protected override void DoAdditionalTypeProcessing(TypeDefinition type)
		{
			ApplySpecialTypeRules(type);

			// Process remapped interfaces
			if (type.IsWindowsRuntime)
			{
				var typeProjectedToClr = WindowsRuntimeProjections.ProjectToClr(type);
				if (typeProjectedToClr != type)
				{
					MarkType(typeProjectedToClr);
					if (!type.IsInterface && !type.IsValueType)
					{
						foreach (var method in type.Methods)
						{
							if (method.IsConstructor)
								MarkWindowsRuntimeFactory(method);
						}
					}
				}
			}
			else
			{
				var typeProjectedToWindowsRuntime = WindowsRuntimeProjections.ProjectToWindowsRuntime(type);
				if (typeProjectedToWindowsRuntime != type)
					MarkType(typeProjectedToWindowsRuntime);
			}

			if (type.HasInterfaces)
			{
				// Mark methods on managed interfaces implemented by managed types
				foreach (var iface in type.Interfaces)
				{
					// This condition depends only on the type, so it is the same for every
					// interface. Imported, Windows Runtime and abstract types mark nothing here.
					if (!type.IsImport && !type.IsWindowsRuntime && !type.IsAbstract)
					{
						var ifaceType = ResolveTypeDefinition(iface.InterfaceType);
						if (ifaceType != null)
						{
							// Imported or Windows Runtime interfaces get all their methods marked,
							// since any of them may be called across the boundary.
							if (ifaceType.IsImport || ifaceType.IsWindowsRuntime)
							{
								MarkMethods(ifaceType);
							}
							else
							{
								// A managed interface with a Windows Runtime projection has
								// methods on both sides marked; one without a projection is left
								// to the base step.
								var resolvedIface = WindowsRuntimeProjections.ProjectToWindowsRuntime(ifaceType);
								if (resolvedIface != ifaceType)
								{
									MarkMethods(ifaceType);
									MarkMethods(resolvedIface);
								}
							}
						}
					}
				}
			}
		}

		protected override void DoAdditionalMethodProcessing(MethodDefinition method)
		{
			AddSpecialDependenciesFor(method);

			// This method is WinRT/UWP
			if (method.DeclaringType.IsWindowsRuntime)
			{
				if (method.IsStatic)
				{
					// Statics are inspectable if they belong to a projected runtime class, or stand-alone but not 
					// for composition-related attributes, such as "static ComponentManifest GetManifest (Uri uri)".
					// The attribute's first argument is taken to be the statics interface type.
					var interfacesWithStatics = method.DeclaringType.CustomAttributes
						.Where(ca => ca.AttributeType.FullName == "Windows.Foundation.Metadata.StaticAttribute")
						.Select(ca => (TypeReference)ca.ConstructorArguments[0].Value);

					// Resolves each statics interface and keeps methods with the same name and a
					// signature that matches when staticness is ignored. It then adds the method's
					// explicit overrides, and marks them all.
					var methodsWithStatics = interfacesWithStatics
						.Select(i => i.Resolve())
						.SelectMany(i => i.Methods)
						.Where(m => m.Name == method.Name && VirtualMethodResolution.MethodSignaturesMatchIgnoreStaticness(m, method))
						.Concat(method.Overrides);
					
					foreach (var m in methodsWithStatics)
						MarkMethod(m);
				}
				else if (method.IsConstructor)
				{
					MarkWindowsRuntimeFactory(method);
				}
			}
			else
			{
				// For a managed method whose declaring type has a Windows Runtime projection,
				// every method of that projected type is marked.
				var methodDeclaringTypeInWindowsRuntime = WindowsRuntimeProjections.ProjectToWindowsRuntime(method.DeclaringType);
				if (methodDeclaringTypeInWindowsRuntime != method.DeclaringType)
					MarkMethods(methodDeclaringTypeInWindowsRuntime);
			}
		}

		/// <summary>
		/// Applies only to System.Net.WebRequest from the assembly named System that has a static
		/// constructor. The dependency list is chosen by scanning that constructor's body, and each
		/// listed type the context can find is marked along with all its methods; names it cannot
		/// find are skipped.
		/// </summary>
		private void ApplySpecialTypeRules(TypeDefinition type)
		{
			if (type.FullName != "System.Net.WebRequest")
				return;

			if (type.Module.Assembly.Name.Name != "System")
				return;

			var ctor = type.Methods.SingleOrDefault(m => m.IsConstructor && m.IsStatic);
			if (ctor == null)
				return;

			// .NET 2.0 web configuration modifies the settings collection in the static .ctor
			var dependencies = ctor.Body.Instructions.Any(IsGetSectionInvocation) ? WebRequestDependencies.Net20Profile : WebRequestDependencies.UnityProfile;

			var typeDefs = dependencies.Select(t => _context.GetType(t)).Where(typeDefinition => typeDefinition != null);
			foreach (var typeDefinition in typeDefs)
			{
				MarkType(typeDefinition);
				MarkMethods(typeDefinition);
			}
		}
		
		/// <summary>
		/// True for any instruction whose operand references ConfigurationManager.GetSection,
		/// whatever its opcode.
		/// </summary>
		private static bool IsGetSectionInvocation(Instruction i)
		{
			var mref = i.Operand as MethodReference;
			return mref != null
			       && mref.Name == "GetSection"
			       && mref.DeclaringType.FullName == "System.Configuration.ConfigurationManager";
		}

		/// <summary>
		/// CryptoConfig.CreateFromName builds instances from names at run time, so nothing
		/// references those classes directly. Each class listed here is marked along with its
		/// default constructor.
		/// </summary>
		private void AddSpecialDependenciesFor(MethodDefinition method)
		{
			if (method.DeclaringType.Namespace == s_CryptoNamespace && method.DeclaringType.Name == "CryptoConfig" && method.Name == "CreateFromName")
			{
				MarkCryptoType(typeof(System.Security.Cryptography.DSACryptoServiceProvider));
				MarkCryptoType(typeof(System.Security.Cryptography.DSASignatureDeformatter));
				MarkCryptoType(typeof(System.Security.Cryptography.DSASignatureFormatter));
				// Passed as a name, so it skips the namespace check in MarkCryptoType(Type) and is
				// looked up directly.
				MarkCryptoType("DSASignatureDescription");

				MarkCryptoType(typeof(System.Security.Cryptography.DESCryptoServiceProvider));

				MarkCryptoType(typeof(System.Security.Cryptography.HMACMD5));
				MarkCryptoType(typeof(System.Security.Cryptography.HMACRIPEMD160));
				MarkCryptoType(typeof(System.Security.Cryptography.HMACSHA1));
				MarkCryptoType(typeof(System.Security.Cryptography.HMACSHA256));
				MarkCryptoType(typeof(System.Security.Cryptography.HMACSHA384));
				MarkCryptoType(typeof(System.Security.Cryptography.HMACSHA512));
				MarkCryptoType(typeof(System.Security.Cryptography.MACTripleDES));

				MarkCryptoType(typeof(System.Security.Cryptography.MD5CryptoServiceProvider));

				MarkCryptoType(typeof(System.Security.Cryptography.RC2CryptoServiceProvider));

				MarkCryptoType(typeof(System.Security.Cryptography.RijndaelManaged));
				MarkCryptoType(typeof(System.Security.Cryptography.RIPEMD160Managed));

				MarkCryptoType(typeof(System.Security.Cryptography.RNGCryptoServiceProvider));

				MarkCryptoType(typeof(System.Security.Cryptography.RSACryptoServiceProvider));
				MarkCryptoType(typeof(System.Security.Cryptography.RSAPKCS1SignatureDeformatter));
				MarkCryptoType(typeof(System.Security.Cryptography.RSAPKCS1SignatureFormatter));
				MarkCryptoType("RSAPKCS1SHA1SignatureDescription");

				MarkCryptoType(typeof(System.Security.Cryptography.SHA1CryptoServiceProvider));
				MarkCryptoType(typeof(System.Security.Cryptography.SHA1Managed));
				MarkCryptoType(typeof(System.Security.Cryptography.SHA256Managed));
				MarkCryptoType(typeof(System.Security.Cryptography.SHA1Managed));
				MarkCryptoType(typeof(System.Security.Cryptography.SHA256Managed));
				MarkCryptoType(typeof(System.Security.Cryptography.SHA384Managed));
				MarkCryptoType(typeof(System.Security.Cryptography.SHA512Managed));

				MarkCryptoType(typeof(System.Security.Cryptography.TripleDESCryptoServiceProvider));

				MarkCryptoType(typeof(System.Security.Cryptography.AesManaged));
				MarkCryptoType(typeof(System.Security.Cryptography.AesCryptoServiceProvider));
			}
		}

		private void MarkCryptoType(string typeName)
		{
			// mscorlib is searched first, then System.Core. A name found in neither is silently
			// skipped.
			var typeDefinition = FindCryptoTypeInAssembly(typeName, "mscorlib");
			// 4.0: Some types are in System.Core
			if (typeDefinition == null)
				typeDefinition = FindCryptoTypeInAssembly(typeName, "System.Core");

			if (typeDefinition == null)
				return;

			MarkType(typeDefinition);
			MarkDefaultConstructor(typeDefinition);
		}

		/// <summary>
		/// Returns null when no loaded assembly has that name; SingleOrDefault throws if more than
		/// one does.
		/// </summary>
		private TypeDefinition FindCryptoTypeInAssembly(string typeName, string assemblyName)
		{
			return _context.GetAssemblies()
				.SingleOrDefault(a => a.Name.Name == assemblyName)
				?.MainModule.GetType(s_CryptoNamespace, typeName);
		}

		/// <summary>
		/// The host runtime's type is used only for its name. A type outside the crypto namespace
		/// throws rather than being looked up.
		/// </summary>
		private void MarkCryptoType(Type type)
		{
			if (type.Namespace != s_CryptoNamespace)
				throw new Exception("Unexpected security type: " + type);
			
			MarkCryptoType(type.Name);
		}

		protected override bool ContinueWith(TypeDefinition type, TypeReference reference)
		{
			// An unresolved type marks the assembly of its reference and is recorded as
			// unresolved. Returning false tells the base step not to process it further.
			if (type == null)
			{
				AddUnresolvedStubsStep.MarkAssemblyOfType((UnityLinkContext) _context, reference);
				((UnityLinkContext) _context).AddUnresolvedType(reference);
				return false;
			}

			return true;
		}

		protected override bool ContinueWith(MethodDefinition method, MethodReference reference)
		{
			// An unresolved method is recorded and not processed further, but unlike a type, its
			// assembly is not marked.
			if (method == null)
			{
				((UnityLinkContext)_context).AddUnresolvedMethod(reference);
				return false;
			}
			
			return true;
		}
	}
}
