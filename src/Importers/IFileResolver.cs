/*
 * Loads a file's text asynchronously given its name.
 */
using Obledor.PEG.Parser;

namespace Obledor.PEG.Importers;

public interface IFileResolver
{
    Task<string> LoadAsync(string filename);
}
