// Stand-in for NiceIO's NPath (a path library that no registry serves): the members the linker
// calls, over System.IO.
using System.IO;

namespace NiceIO
{
	public class NPath
	{
		readonly string _path;

		public NPath(string path)
		{
			_path = path;
		}

		public NPath MakeAbsolute()
		{
			return new NPath(Path.GetFullPath(_path));
		}

		public NPath EnsureDirectoryExists()
		{
			Directory.CreateDirectory(_path);
			return this;
		}

		public NPath Combine(string append)
		{
			return new NPath(Path.Combine(_path, append));
		}

		public override string ToString()
		{
			return _path;
		}
	}

	public static class Extensions
	{
		public static NPath ToNPath(this string path)
		{
			return new NPath(path);
		}
	}
}
