/*
 * Command-line entry point for the linker. The constructor parses options into the static
 * LinkerOptions and exits the process if they are invalid. Run builds a fixed step pipeline and a
 * UnityLinkContext, then lets ParseArguments apply the options to both: search directories, output
 * paths, resolution steps and custom steps. It then inserts the I18n loading step and processes
 * the pipeline. RunDriver turns any exception into exit code 1.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Xml.XPath;
using NiceIO;
using Mono.Cecil;
using Mono.Linker;
using Mono.Linker.Steps;
using Unity.IL2CPP.Common;
using Unity.Options;
using AlreTro.Steps;

namespace AlreTro
{
	public class UnityDriver : Driver
	{
		const string LinkerName = "Unity CIL Linker";

	    private readonly IEqualityComparer<TypeReference> _typeComparer;
        private readonly IEqualityComparer<MethodReference> _methodComparer;

        public UnityDriver(string[] args)
            : this (args, new TypeReferenceEqualityComparer(), new MethodReferenceComparer())
	    {
	    }

        public UnityDriver(string[] args, IEqualityComparer<TypeReference> typeComparer, IEqualityComparer<MethodReference> methodComparer) : base(args)
		{
			// Environment.Exit ends the process here, so no driver is built from options that fail
			// to parse.
			if (!LinkerOptions.InitAndSetup(args))
				Environment.Exit(1);

		    _typeComparer = typeComparer;
            _methodComparer = methodComparer;
        }

        public int RunDriver()
		{
			try
			{
				RunDriverWithoutErrorHandling();
				return 0;
			}
			catch (Exception e)
			{
				// Output goes to standard output, and the exception is not rethrown.
				Console.WriteLine(string.Format("Fatal error in {0}", LinkerName));
				Console.WriteLine(e);
				return 1;
			}
		}

		public void RunDriverWithoutErrorHandling()
		{
			Run();
		}

		void Run()
		{
			// The pipeline is built first because the context takes it in its constructor.
			var pipeline = GetStandardPipeline();

			// Disposing the context disposes the resolver and, with it, every cached assembly once
			// processing ends.
			using (var context = GetDefaultContext(pipeline))
			{
#pragma warning disable 618
				// This value is always replaced through the out parameter of ParseArguments.
				var assemblies = I18nAssemblies.All;
#pragma warning restore 618
				var custom_steps = new ArrayList();

				ParseArguments(pipeline, context, custom_steps, out assemblies);

				// Custom steps are collected during parsing and added only now, once the standard
				// and resolution steps are all in place.
				foreach (string custom in custom_steps)
					AddCustomStep(pipeline, custom);

                // The lookup is by step type, so this goes right after the standard pipeline's
                // LoadReferencesStep.
                pipeline.AddStepAfter(typeof(LoadReferencesStep), new LoadI18nAssemblies(assemblies));

				pipeline.Process(context);
			}
		}

		void ParseArguments(Pipeline p, UnityLinkContext context, ArrayList custom_steps, out I18nAssemblies assemblies)
		{
			assemblies = I18nAssemblies.All;
			bool resolverCreated = false;

			// Version() prints and exits, so no other option is handled after a version request.
			if (LinkerOptions.Version)
				Version();

			if (LinkerOptions.SearchDirectory != null)
			{
				foreach (var directory in LinkerOptions.SearchDirectory)
					context.Resolver.AddSearchDirectory(directory.ToNPath().MakeAbsolute().ToString());
			}

			if (!string.IsNullOrEmpty(LinkerOptions.DescriptorDirectory))
			    context.DescriptorDirectory = LinkerOptions.DescriptorDirectory.ToNPath().MakeAbsolute().ToString();

		    if (!string.IsNullOrEmpty(LinkerOptions.Out))
				context.OutputDirectory = LinkerOptions.Out.ToNPath().MakeAbsolute().ToString();

			context.CoreAction = LinkerOptions.CoreAction;

            // Options that are recognised but not supported throw; RunDriver reports this as a
            // fatal error and returns 1.
            if (LinkerOptions.AdditionalAction != null)
			    throw new NotImplementedException(string.Format("Support for {0} is not implemented yet", LinkerOptions.NameFor("AdditionalAction")));

		    if (LinkerOptions.CustomStep != null)
			{
				foreach (var step in LinkerOptions.CustomStep)
					custom_steps.Add(step);
			}

			if (LinkerOptions.IncludeLinkXml != null)
			{
				foreach (var file in LinkerOptions.IncludeLinkXml)
					AddResolutionStep(p, new UnityResolveFromXmlStep(new XPathDocument(file)));
				resolverCreated = true;
			}

			if (LinkerOptions.IncludeAssembly != null)
			{
				foreach (var file in LinkerOptions.IncludeAssembly)
					AddResolutionStep(p, new ResolveFromAssemblyStep(file));
				resolverCreated = true;
			}

			if (LinkerOptions.IncludeXApi != null)
			{
				foreach (var file in LinkerOptions.IncludeXApi)
					AddResolutionStep(p, new ResolveFromXApiStep(new XPathDocument(file)));
				resolverCreated = true;
			}

			if (!string.IsNullOrEmpty(LinkerOptions.I18n))
				assemblies = ParseI18n(LinkerOptions.I18n);

		    if (LinkerOptions.Parameter != null)
		        throw new NotImplementedException(string.Format("Support for {0} is not implemented yet", LinkerOptions.NameFor("Parameter")));

		    context.LinkSymbols = LinkerOptions.LinkSymbols;

		    // Facade assemblies that only forward types are kept unless the option turns this off.
		    context.KeepTypeForwarderOnlyAssemblies = !LinkerOptions.DisableKeepFacades;

		    if (LinkerOptions.DisableRegenGuid)
		        p.RemoveStep(typeof(RegenerateGuidStep));

		    // At least one root source is required; Usage prints help and exits with 1 when none
		    // was given.
		    if (!resolverCreated)
				Usage(String.Format("No resolver was created (use {0}, {1} or {2})", LinkerOptions.NameFor("IncludeLinkXml"), LinkerOptions.NameFor("IncludeAssembly"), LinkerOptions.NameFor("IncludeXApi")));
		}

        /// <summary>
        /// Fixed order: annotations are cleared, references loaded and roots gathered before
        /// marking; marking comes before sweeping and cleaning, and output is written last.
        /// </summary>
        static Pipeline GetStandardPipeline()
		{
			var p = new Pipeline();
#pragma warning disable 618
            p.AppendStep(new ClearAnnotationStoreStep());
			p.AppendStep(new LoadReferencesStep());
			p.AppendStep(new BlacklistImplicitlyFromFilesStep());
			p.AppendStep(new ResolveFromMonoBehaviours(LinkerOptions.Api));
#pragma warning restore 618
            p.AppendStep(new ResolveFromPreserveAttribute());
			p.AppendStep(new PreserveIntPtrFields());
			p.AppendStep(new TypeMapStep());
			p.AppendStep(new UnityMarkStep());
			p.AppendStep(new UnitySweepStep());
			p.AppendStep(new CleanStep());
			p.AppendStep(new AddUnresolvedStubsStep());
			p.AppendStep(new RegenerateGuidStep());
			p.AppendStep(new UnityOutputStep());
			return p;
		}

        protected override void AddResolutionStep(Pipeline p, IStep resolveStep)
        {
            // Each resolution step goes just before LoadReferencesStep, so steps added one after
            // another keep their order: adding A then B gives A, B, LoadReferencesStep.
            foreach (var entry in p.GetSteps().OfType<LoadReferencesStep>())
                p.AddStepBefore(entry, resolveStep);
        }

		UnityLinkContext GetDefaultContext(Pipeline pipeline)
		{
		    // CoreAction is always overwritten by ParseArguments; the relative "output" directory
		    // stays only when no output option is given.
		    return new UnityLinkContext(pipeline, _typeComparer, _methodComparer)
		    {
			    CoreAction = AssemblyAction.Skip,
			    OutputDirectory = "output"
            };
		}

		static void Usage(string msg)
		{
			Console.WriteLine(LinkerName);

			if (msg != null)
				Console.WriteLine("Error: " + msg);

			// Help text is built from the option definitions in LinkerOptions' assembly.
			OptionsParser.DisplayHelp(typeof(LinkerOptions).Assembly, false);

			Environment.Exit(1);
		}

		static void Version()
		{
			// Even a successful version request exits with code 1.
			Console.WriteLine("{0} Version {1}", LinkerName, Assembly.GetExecutingAssembly().GetName().Version);
			Environment.Exit(1);
		}
	}
}
