using Xunit;

namespace UnityLinker.Tests
{
	public class OptionsTests
	{
		[Fact]
		public void RefusesAMissingIncludeAnUnknownOptionAndABadValue()
		{
			var linker = new Linker();

			var usage = linker.Start("");
			Assert.Equal(1, usage.ExitCode);
			Assert.Contains("Error: No resolver was created (use --include-link-xml, --include-assembly or --include-x-api)", usage.Output);
			Assert.Contains("  --search-directory=<value,value,..>", usage.Output);
			Assert.Contains("  --link-symbols ", usage.Output);
			Assert.DoesNotContain("--api", usage.Output);

			var unknown = linker.Start("--include-assembly=App.exe --bogus");
			Assert.Equal(1, unknown.ExitCode);
			Assert.Contains("--bogus", unknown.Output);
			Assert.Contains("  --out=<value>", unknown.Output);

			var bad = linker.Start("--include-assembly=App.exe --core-action=nonsense");
			Assert.Equal(1, bad.ExitCode);
			Assert.Contains("'nonsense'", bad.Output);
		}
	}
}
