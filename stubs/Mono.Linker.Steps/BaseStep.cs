// Stand-in for Mono.Linker.Steps' IStep and BaseStep (the IL linker library; no registry serves
// it): a step of the pipeline, and the base that runs Process() then ProcessAssembly for each
// loaded assembly.
using Mono.Cecil;

namespace Mono.Linker.Steps
{
	public interface IStep
	{
		void Process(LinkContext context);
	}

	public abstract class BaseStep : IStep
	{
		public LinkContext Context { get; private set; }

		public AnnotationStore Annotations
		{
			get { return Context.Annotations; }
		}

		public void Process(LinkContext context)
		{
			Context = context;
			Process();
			foreach (var assembly in context.GetAssemblies())
				ProcessAssembly(assembly);
		}

		protected virtual void Process()
		{
		}

		protected virtual void ProcessAssembly(AssemblyDefinition assembly)
		{
		}
	}
}
