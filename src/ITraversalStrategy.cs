using System.Xml.Linq;

namespace Obledor.PEG;

/// <summary>
/// Defines the order in which a tree is walked. The cursor overload yields clones, so callers can
/// keep each one without the walk moving it.
/// </summary>
public interface ITraversalStrategy
{
    /// <summary>
    /// Traverses the cursor in a specific traversal strategy.
    /// </summary>
    /// <typeparam name="T">The type of the cursor.</typeparam>
    /// <param name="cursor">The cursor to traverse.</param>
    /// <param name="traverseCurrentSiblings">Indicates whether to traverse the current siblings as well.</param>
    /// <returns>An IEnumerable of cloned cursors.</returns>
    IEnumerable<ICursor<T>> Traverse<T>(ICursor<T> cursor, bool traverseCurrentSiblings = false);

    IEnumerable<XElement> Traverse(XElement root);

    IEnumerable<XElement> Traverse(IEnumerable<XElement> elements);
}
