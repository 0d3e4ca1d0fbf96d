/*
 * Reads a file's text: rooted names are read directly when allowed, relative names are tried
 * against each search directory in order, and the first existing file wins.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Obledor.PEG.Importers
{
	public class DefaultFileResolver : IFileResolver
	{
		public string[] Paths;

		public bool AllowRootedFilenames = true;

		public DefaultFileResolver()
		{
			Paths = new[] { Directory.GetCurrentDirectory() };
		}

		public DefaultFileResolver(params string[] paths)
		{
			// Relative entries are resolved against the current directory and missing directories
			// are dropped, so Paths can end up empty.
			Paths = paths
				.Select(path => Path.IsPathRooted(path) ? path : Path.Combine(Directory.GetCurrentDirectory(), path))
				.Where(Directory.Exists)
				.ToArray();
		}

		public async Task<string> LoadAsync(string filename)
		{
			if (Path.IsPathRooted(filename))
			{
				if (AllowRootedFilenames)
				{
					if (File.Exists(filename))
					{
						return await File.ReadAllTextAsync(filename);
					}
				}
				else
                {
					throw new Exception("filename must be relative");
				}
			}
			else
			{
				foreach(string path in Paths)
				{
					string filePath = Path.Combine(path, filename);

					if (File.Exists(filePath))
					{
						return await File.ReadAllTextAsync(filePath);
					}
				}
			}

			// A missing file in either branch yields null.
			return null;
		}
	}
}
