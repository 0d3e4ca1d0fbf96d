/*
 * Moves over a tree of T nodes by parent, first-child and next-sibling steps, and can clone
 * itself.
 */
using Obledor.PEG.Parser;

namespace Obledor.PEG;

public interface ICursor<T>
{
    int Position { get; }
    ICursor<T> Clone();
    void MoveToParent();
    void MoveToFirstChild();
    void MoveToNextSibling();
    T Parent { get; }
    T Current { get; }
    ParseState State { get; }
}
