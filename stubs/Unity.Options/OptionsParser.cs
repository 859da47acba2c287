// Stand-in for Unity.Options (an option parser that no registry serves): sets the public static
// fields of [ProgramOptions] classes from the command line, through Mono.Options. A field
// SearchDirectory is the option --search-directory; a string[] takes comma-separated values and
// may be repeated (a comma followed by a space stays in the value, as in "Type, Assembly"), a bool
// is a flag, an enum takes one of its names in any case.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Mono.Options;

namespace Unity.Options
{
	[AttributeUsage(AttributeTargets.Class)]
	public class ProgramOptionsAttribute : Attribute
	{
	}

	[AttributeUsage(AttributeTargets.Field)]
	public class HelpDetailsAttribute : Attribute
	{
		public HelpDetailsAttribute(string summary)
		{
			Summary = summary;
		}

		public string Summary { get; private set; }
	}

	public static class OptionsParser
	{
		/// <summary>
		/// Returns the arguments that no option took. A bad value throws an OptionException.
		/// </summary>
		public static string[] Prepare(string[] args, Assembly assembly)
		{
			var options = new OptionSet();
			foreach (var field in OptionFields(assembly, true))
			{
				var name = OptionNameFor(field.Name);
				var type = field.FieldType;
				if (type == typeof(bool))
					options.Add(name, HelpFor(field), v => field.SetValue(null, v != null));
				else if (type == typeof(string[]))
					options.Add(name + "=", HelpFor(field), v => field.SetValue(null, ((string[])field.GetValue(null) ?? new string[0]).Concat(Regex.Split(v, ",(?! )")).ToArray()));
				else if (type.IsEnum)
					options.Add(name + "=", HelpFor(field), v => field.SetValue(null, ParseEnum(type, name, v)));
				else
					options.Add(name + "=", HelpFor(field), v => field.SetValue(null, v));
			}
			return options.Parse(args).ToArray();
		}

		public static void DisplayHelp(Assembly assembly, bool includeObsolete)
		{
			foreach (var field in OptionFields(assembly, includeObsolete))
			{
				var usage = "--" + OptionNameFor(field.Name);
				if (field.FieldType == typeof(string[]))
					usage += "=<value,value,..>";
				else if (field.FieldType != typeof(bool))
					usage += "=<value>";
				Console.WriteLine("  {0,-40} {1}", usage, HelpFor(field));
			}
		}

		/// <summary>
		/// The option's name without its dashes: "SearchDirectory" is "search-directory".
		/// </summary>
		public static string OptionNameFor(string fieldName)
		{
			return Regex.Replace(fieldName, "(?<=.)([A-Z])", "-$1").ToLowerInvariant();
		}

		static IEnumerable<FieldInfo> OptionFields(Assembly assembly, bool includeObsolete)
		{
			return assembly.GetTypes()
				.Where(t => t.IsDefined(typeof(ProgramOptionsAttribute), false))
				.SelectMany(t => t.GetFields(BindingFlags.Public | BindingFlags.Static))
				.Where(f => includeObsolete || !f.IsDefined(typeof(ObsoleteAttribute), false));
		}

		static string HelpFor(FieldInfo field)
		{
			var help = field.GetCustomAttribute<HelpDetailsAttribute>();
			return help == null ? "" : help.Summary;
		}

		static object ParseEnum(Type type, string name, string value)
		{
			if (!Enum.GetNames(type).Any(n => string.Equals(n, value, StringComparison.OrdinalIgnoreCase)))
				throw new OptionException(string.Format("Invalid value '{0}' for --{1}; expected one of: {2}", value, name, string.Join(", ", Enum.GetNames(type)).ToLowerInvariant()), name);
			return Enum.Parse(type, value, true);
		}
	}
}
