/*
 * Runs UnityDriver on the arguments and returns its exit code.
 */
namespace AlreTro
{
	public static class Program
	{
		static int Main(string[] args)
		{
			return new UnityDriver(args).RunDriver();
		}
	}
}
