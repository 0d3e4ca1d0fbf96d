/*
 * Yields a starting node followed by each of its later siblings, through cursors or XML elements;
 * earlier siblings and children aren't visited. ChainRule, ChoiceRule, OptionalRule and the range
 * rules fall back to its Instance when no Traversal is set.
 */
using System.Xml.Linq;

namespace Obledor.PEG
{
    public class SiblingsTraversal : ITraversalStrategy
    {
        private static SiblingsTraversal _instance = null;
        public static SiblingsTraversal Instance
        {
            get
            {
                var result = _instance ?? new SiblingsTraversal();
                _instance = result;
                return result;
            }
        }

        #region Cursor
        public IEnumerable<ICursor<T>> Traverse<T>(ICursor<T> cursor, bool traverseCurrentSiblings = false)
        {
            if (cursor != null)
            {
                // The input is cloned once, and that one clone is yielded at each step and then
                // moved on when the next item is requested. A yielded cursor therefore keeps
                // changing as enumeration continues.
                cursor = cursor.Clone();
                while (cursor.Current != null)
                {
                    yield return cursor;
                    cursor.MoveToNextSibling();
                }
            }
        }

        #endregion

        #region XElement
        public IEnumerable<XElement> Traverse(XElement root)
        {
            if(root != null)
            {
                yield return root;
                foreach(var sibling in root.ElementsAfterSelf())
                {
                    yield return sibling;
            }
            }
        }

        public IEnumerable<XElement> Traverse(IEnumerable<XElement> elements)
        {
            throw new NotSupportedException();
        }
        #endregion
    }
}
