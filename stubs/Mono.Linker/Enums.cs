// Stand-in for Mono.Linker's enums (the IL linker library that this program extends; no registry
// serves it): what the linker does with an assembly, which I18N assemblies it loads, and which
// members of a type it keeps.
using System;

namespace Mono.Linker
{
	public enum AssemblyAction
	{
		Skip,
		Copy,
		Link,
		Save,
		Delete
	}

	[Flags]
	public enum I18nAssemblies
	{
		None = 0,
		Base = 1,
		CJK = 2,
		MidEast = 4,
		Other = 8,
		Rare = 16,
		West = 32,
		All = Base | CJK | MidEast | Other | Rare | West
	}

	public enum TypePreserve
	{
		Nothing,
		All,
		Fields,
		Methods
	}
}
