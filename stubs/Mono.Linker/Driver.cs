// Stand-in for Mono.Linker's Driver (the IL linker library; no registry serves it): the base of a
// linker's command line, with the parsing of custom steps and I18N lists.
using System;
using System.Linq;
using Mono.Linker.Steps;

namespace Mono.Linker
{
	public abstract class Driver
	{
		protected Driver(string[] args)
		{
		}

		protected abstract void AddResolutionStep(Pipeline pipeline, IStep step);

		/// <summary>
		/// "Type,Assembly" appends the step, "Type,Assembly:Step" puts it before the step of that class
		/// name and "Step:Type,Assembly" after it.
		/// </summary>
		protected static void AddCustomStep(Pipeline pipeline, string arg)
		{
			var parts = arg.Split(':');
			if (parts.Length == 1)
			{
				pipeline.AppendStep(CreateStep(arg));
				return;
			}

			var before = parts[0].Contains(",");
			var target = FindStep(pipeline, before ? parts[1] : parts[0]);
			if (before)
				pipeline.AddStepBefore(target, CreateStep(parts[0]));
			else
				pipeline.AddStepAfter(target.GetType(), CreateStep(parts[1]));
		}

		static IStep FindStep(Pipeline pipeline, string name)
		{
			var step = pipeline.GetSteps().FirstOrDefault(s => s.GetType().Name == name);
			if (step == null)
				throw new ArgumentException(string.Format("No step named {0} in the pipeline", name));
			return step;
		}

		static IStep CreateStep(string typeName)
		{
			return (IStep)Activator.CreateInstance(Type.GetType(typeName, true));
		}

		protected static I18nAssemblies ParseI18n(string str)
		{
			var assemblies = I18nAssemblies.None;
			foreach (var word in str.Split(','))
			{
				// Each word names one of the assemblies (with the I18N base), or all or none of them.
				I18nAssemblies chosen;
				if (!Enum.TryParse(word.Trim(), true, out chosen) || !Enum.IsDefined(typeof(I18nAssemblies), chosen) || chosen == I18nAssemblies.Base)
					throw new ArgumentException(string.Format("Unknown I18N assemblies: {0}", word));
				if (chosen != I18nAssemblies.None)
					assemblies |= chosen | I18nAssemblies.Base;
			}
			return assemblies;
		}
	}
}
