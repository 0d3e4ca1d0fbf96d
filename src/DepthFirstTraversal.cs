/*
 * Yields tree nodes depth-first in pre-order, through generic cursors or XML elements, by
 * recursive iterators. For cursors, BottomUp just reverses the pre-order sequence: for A with
 * children B (holding D) and C, the order is A, B, D, C, or C, D, B, A bottom-up. For XElement,
 * BottomUp instead emits each element after its descendants, giving D, B, C, A. Instance holds one
 * shared object, so its BottomUp setting applies to every caller of Instance.
 */
using System.Xml.Linq;

namespace Obledor.PEG
{
    public class DepthFirstTraversal : ITraversalStrategy
    {
        private static DepthFirstTraversal _instance = null;
        public static DepthFirstTraversal Instance
        {
            get
            {
                var result = _instance ?? new DepthFirstTraversal();
                _instance = result;
                return result;
            }
        }

        public bool BottomUp { get; set; }

        #region Cursor
        public IEnumerable<ICursor<T>> Traverse<T>(ICursor<T> cursor, bool traverseCurrentSiblings = false)
        {
            return BottomUp ? _Traverse(cursor, traverseCurrentSiblings).Reverse() : _Traverse(cursor, traverseCurrentSiblings);
        }

        /// <summary>
        /// Yields a clone of the current node, then recurses into the first child with siblings
        /// enabled, which covers all children in order. Back at this node, and only if asked, it
        /// steps through the following siblings and walks each one's subtree without siblings, so
        /// each sibling is visited once. A cursor whose Current is null ends the recursion.
        /// </summary>
        public IEnumerable<ICursor<T>> _Traverse<T>(ICursor<T> cursor, bool traverseCurrentSiblings = false)
        {
            if (cursor.Current != null)
            {
                yield return cursor.Clone();

                cursor = cursor.Clone();
                cursor.MoveToFirstChild();
                foreach (var child in _Traverse(cursor.Clone(), true))
                    yield return child;
                
                cursor.MoveToParent();
                if(traverseCurrentSiblings)
                {
                    // The last step may move past the final sibling; the recursive call then
                    // yields nothing because Current is null.
                    do
                    {
                        cursor.MoveToNextSibling();
                        foreach (var child in _Traverse(cursor.Clone()))
                            yield return child;
                    }
                    while (cursor.Current != null);
                }
            }
        }
        #endregion

        #region XElement
        public IEnumerable<XElement> Traverse(XElement root)
        {
            if (root != null)
            {
                if (!BottomUp)
                    yield return root;

                foreach (var element in root.Elements())
                {
                    foreach (var child in Traverse(element))
                        yield return child; 
                }

                if(BottomUp)
                    yield return root;
            }
        }

        /// <summary>
        /// Walks each given element and its subtree in sequence order, in pre- or post-order by
        /// BottomUp, as the single-root overload does.
        /// </summary>
        public IEnumerable<XElement> Traverse(IEnumerable<XElement> elements)
        {
            if (elements != null)
            {
                foreach (var element in elements)
                {
                    if(!BottomUp)
                        yield return element;
                    foreach (var child in element.Elements()) 
                    {
                        foreach (var grandChild in Traverse(child))
                            yield return grandChild; 
                    }
                    if(BottomUp)
                        yield return element;
                }
            }

        } 
        #endregion
    }
}
