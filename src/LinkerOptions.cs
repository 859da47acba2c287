/*
 * Declares the linker's command-line options as public static fields, each bound to an option
 * whose name comes from the field name and whose help text comes from its HelpDetails. The fields
 * keep their initial values (CoreAction is Skip, the rest null or false) until InitAndSetup has
 * passed the arguments to OptionsParser, so it has to run before they are read. NameFor gives the
 * option text of a field for use in messages.
 */
using System;
using System.Linq;
using Mono.Linker;
using Mono.Options;
using Unity.Options;

namespace AlreTro
{
	/// <summary>
	/// One option per field, named from the field: SearchDirectory is --search-directory.
	/// </summary>
	[ProgramOptions]
	public static class LinkerOptions
	{
		[HelpDetails("Folders to look for assemblies in")]
		public static string[] SearchDirectory;

		[HelpDetails("Steps to add: \"Type, Assembly\" at the end, \"Type, Assembly:Step\" before Step or \"Step:Type, Assembly\" after it")]
		public static string[] CustomStep;

		[HelpDetails("link.xml files whose assemblies, types and members are kept")]
		public static string[] IncludeLinkXml;

		[HelpDetails("Assemblies to link: an executable is rooted at its entry point, a library is kept whole")]
		public static string[] IncludeAssembly;

		[HelpDetails("mono-api-info XML files whose classes and members are kept")]
		public static string[] IncludeXApi;

		[HelpDetails("Additional assembly actions (not implemented)")]
		public static string[] AdditionalAction;

		[HelpDetails("Custom parameters (not implemented)")]
		public static string[] Parameter;

		[HelpDetails("Folder of <assembly name>.xml files applied as link.xml to the assemblies of that name")]
		public static string DescriptorDirectory;

		[HelpDetails("Folder the linked assemblies and SweepReport.log are written to")]
		public static string Out;

		[HelpDetails("I18N assemblies to keep: all, none, or a list of cjk, mideast, other, rare, west")]
		public static string I18n;

		[Obsolete("The API no longer changes the link")]
		[HelpDetails("Target API (obsolete, ignored)")]
		public static string Api;

		/// <summary>
		/// Unless the option is given, core assemblies get the Skip action.
		/// </summary>
		[HelpDetails("What to do with core assemblies: skip, copy or link")]
		public static AssemblyAction CoreAction = AssemblyAction.Skip;

		[HelpDetails("Read the symbols of the inputs and write them beside the output")]
		public static bool LinkSymbols;

		[HelpDetails("Keep the Mvid of the linked assemblies")]
		public static bool DisableRegenGuid;

		[HelpDetails("Remove assemblies that only forward types")]
		public static bool DisableKeepFacades;

		[HelpDetails("Print the linker's version")]
		public static bool Version;

		/// <summary>
		/// Prints what is wrong and the help, and returns false, on an unknown argument or a bad value.
		/// </summary>
		public static bool InitAndSetup(string[] args)
		{
			// Stays null only when parsing succeeded and left no argument over, and only then does
			// the method return true.
			string error;
			try
			{
				var unknown = OptionsParser.Prepare(args, typeof(LinkerOptions).Assembly);
				// Prepare hands back the arguments it could not match; a leftover "--frob", for
				// example, becomes "Unknown argument: --frob".
				error = unknown.Any() ? string.Format("Unknown argument: {0}", string.Join(" ", unknown)) : null;
			}
			catch (OptionException e)
			{
				// A value the parser rejects is caught here instead of propagating, and its
				// message is printed below along with the help.
				error = e.Message;
			}
			if (error == null)
				return true;

			Console.WriteLine("Error: " + error);
			OptionsParser.DisplayHelp(typeof(LinkerOptions).Assembly, false);
			return false;
		}

		public static string NameFor(string field)
		{
			// With the naming the class summary describes, NameFor("SearchDirectory") returns
			// "--search-directory".
			return "--" + OptionsParser.OptionNameFor(field);
		}
	}
}
