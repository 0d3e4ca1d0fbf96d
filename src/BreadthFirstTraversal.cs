/*
 * Yields the nodes of a tree level by level, through generic cursors or XML elements, using a
 * first-in first-out queue. The queue is seeded with the start node or nodes, and each dequeued
 * node adds its children to it. The public entry points only seed the queue; private iterators
 * drain it lazily. When BottomUp is set, the whole sequence is reversed, which forces full
 * enumeration before the first item comes out. Example: root A with children B and C, and D under
 * B, gives A, B, C, D, or D, C, B, A bottom-up.
 */
using System.Xml.Linq;

namespace Obledor.PEG
{
    public class BreadthFirstTraversal : ITraversalStrategy
    {
        private static BreadthFirstTraversal _instance = null; 
        /// <summary>
        /// Lazily creates one shared instance. BottomUp lives on that instance, so setting it
        /// through Instance changes the order for every caller that uses Instance.
        /// </summary>
        public static BreadthFirstTraversal Instance
        {
            get
            {
                var result = _instance ?? new BreadthFirstTraversal();
                _instance = result;
                return result;
            }
        }
        public bool BottomUp { get; set; }

        #region Cursor
        /// <summary>
        /// A start cursor whose Current is null yields nothing. With traverseCurrentSiblings, the
        /// start's later siblings are seeded as well, so their subtrees are visited breadth-first
        /// alongside the start's.
        /// </summary>
        public IEnumerable<ICursor<T>> Traverse<T>(ICursor<T> cursor, bool traverseCurrentSiblings = false)
        {
            var queue = new Queue<ICursor<T>>();
            if (cursor.Current != null) 
            {
                queue.Enqueue(cursor);
                if (traverseCurrentSiblings)
                {
                    // The start cursor is already queued, so it gets cloned before moving. Every
                    // following sibling is added here.
                    cursor = cursor.Clone();
                    cursor.MoveToNextSibling();
                    while(cursor.Current != null)
                    {
                        queue.Enqueue(cursor.Clone());
                        cursor.MoveToNextSibling();
                    }
                }
            }

            return BottomUp ? Traverse(queue).Reverse() : Traverse(queue);
        }

        private IEnumerable<ICursor<T>> Traverse<T>(Queue<ICursor<T>> queue)
        {
            while (queue.Any())
            {
                var cursor = queue.Dequeue();
                yield return cursor;
                // Children are reached by moving the dequeued cursor itself down, queueing a clone
                // at each child, then moving it back up. This happens only when the caller asks
                // for the next item.
                cursor.MoveToFirstChild();
                while (cursor.Current!= null)
                {
                    queue.Enqueue(cursor.Clone());
                    cursor.MoveToNextSibling();
                }
                cursor.MoveToParent();
            }

        }
        #endregion

        #region XElement
        public IEnumerable<XElement> Traverse(XElement root)
        {
            var queue = new Queue<XElement>();
            if (root != null)
            {
                queue.Enqueue(root);
            }

            return BottomUp ? Traverse(queue).Reverse() : Traverse(queue);
        }

        public IEnumerable<XElement> Traverse(IEnumerable<XElement> elements)
        {
            var queue = new Queue<XElement>();

            if (elements != null)
            {
                foreach (var element in elements.Where(n => n != null))
                {
                    queue.Enqueue(element);
                }
            }

            return BottomUp ? Traverse(queue).Reverse() : Traverse(queue);
        }

        private IEnumerable<XElement> Traverse(Queue<XElement> queue)
        {
            while (queue.Any())
            {
                var current = queue.Dequeue();
                yield return current;

                // Children go to the back of the queue, so all elements of one depth come out
                // before any of the next depth.
                foreach (var child in current.Elements())
                {
                    queue.Enqueue(child);
                }
            }
        } 
        #endregion

    }
}
