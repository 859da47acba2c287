using System.IO;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Mono.Cecil.Mdb;
using Mono.Cecil.Pdb;
using Mono.Linker;
using NiceIO;

namespace AlreTro.Steps
{
	/// <summary>
	/// Writes Link and Save assemblies to the output folder under their own file name, with their
	/// symbols when linking symbols; copies Copy assemblies with their symbol files; Skip and Delete
	/// write nothing.
	/// </summary>
	public class UnityOutputStep : BaseUnityStep
	{
		protected override void ProcessAssembly(AssemblyDefinition assembly)
		{
			var source = assembly.MainModule.FileName;
			var target = Context.OutputDirectory.ToNPath().EnsureDirectoryExists().Combine(Path.GetFileName(source)).ToString();
			switch (Annotations.GetAction(assembly))
			{
				case AssemblyAction.Link:
				case AssemblyAction.Save:
					var parameters = new WriterParameters();
					SymbolType symbolType;
					if (Context.LinkSymbols && Annotations.GetSymbolType(assembly, out symbolType))
					{
						parameters.WriteSymbols = true;
						parameters.SymbolWriterProvider = symbolType == SymbolType.Mdb ? (ISymbolWriterProvider)new MdbWriterProvider() : new PdbWriterProvider();
					}
					assembly.Write(target, parameters);
					break;
				case AssemblyAction.Copy:
					File.Copy(source, target, true);
					if (Context.LinkSymbols)
					{
						CopyIfExists(source + ".mdb", target + ".mdb");
						CopyIfExists(Path.ChangeExtension(source, ".pdb"), Path.ChangeExtension(target, ".pdb"));
					}
					break;
			}
		}

		static void CopyIfExists(string source, string target)
		{
			if (File.Exists(source))
				File.Copy(source, target, true);
		}
	}
}
