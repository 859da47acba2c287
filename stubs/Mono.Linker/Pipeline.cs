// Stand-in for Mono.Linker's Pipeline (the IL linker library; no registry serves it): the ordered
// steps of a link. A step inserted after the running one while the pipeline runs runs too.
using System;
using System.Collections.Generic;
using Mono.Linker.Steps;

namespace Mono.Linker
{
	public class Pipeline
	{
		readonly List<IStep> _steps = new List<IStep>();

		public void AppendStep(IStep step)
		{
			_steps.Add(step);
		}

		public void AddStepBefore(IStep target, IStep step)
		{
			_steps.Insert(Found(_steps.IndexOf(target), target), step);
		}

		public void AddStepAfter(Type target, IStep step)
		{
			_steps.Insert(Found(_steps.FindIndex(s => s.GetType() == target), target) + 1, step);
		}

		public void RemoveStep(Type target)
		{
			_steps.RemoveAll(s => s.GetType() == target);
		}

		public IStep[] GetSteps()
		{
			return _steps.ToArray();
		}

		public void Process(LinkContext context)
		{
			for (var i = 0; i < _steps.Count; i++)
				_steps[i].Process(context);
		}

		static int Found(int index, object target)
		{
			if (index < 0)
				throw new ArgumentException(string.Format("Step {0} is not in the pipeline", target));
			return index;
		}
	}
}
