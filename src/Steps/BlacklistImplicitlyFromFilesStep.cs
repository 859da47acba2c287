using System.IO;
using System.Xml.XPath;

namespace AlreTro.Steps
{
	/// <summary>
	/// A file "&lt;assembly name&gt;.xml" in the descriptor directory is applied as link.xml, right after
	/// this step, for each loaded assembly of that name.
	/// </summary>
	public class BlacklistImplicitlyFromFilesStep : BaseUnityStep
	{
		protected override void Process()
		{
			if (Context.DescriptorDirectory == null)
				return;

			foreach (var assembly in Context.GetAssemblies())
			{
				var file = Path.Combine(Context.DescriptorDirectory, assembly.Name.Name + ".xml");
				if (File.Exists(file))
					Context.Pipeline.AddStepAfter(typeof(BlacklistImplicitlyFromFilesStep), new UnityResolveFromXmlStep(new XPathDocument(file)));
			}
		}
	}
}
