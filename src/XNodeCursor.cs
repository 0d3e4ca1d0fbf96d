/*
 * Walks an XML element tree, with Current as the element at hand and Parent as its parent, so a
 * parser can step into children, across siblings and back up. Current becomes null after the last
 * sibling or inside an element with no children. Parent is kept so the cursor can still go back
 * up.
 */
using Obledor.PEG.Parser;
using Obledor.PEG.Rules;
using System.Xml.Linq;

namespace Obledor.PEG
{
    public class XNodeCursor : ICursor<XElement>
    {
        public XElement Parent { get; private set; }

        public XElement Current { get; private set; }

        public ParseState State { get; init; }

        public int Position
        {
            get
            {
                var current = Current;
                // Has no setter and is built from hash codes. At the end of a child list, 101010
                // is added to the parent's hash code so the value differs from the parent's own
                // Position. A cursor with no element at all gives 0.
                return current == null ? ( Parent == null ? 0 : Parent.GetHashCode() + 101010 ) : current.GetHashCode();
            }
        }

        public XNodeCursor( XElement element, ParseState state = null )
        {
            Current = element;
            Parent = element?.Parent;
            State = state ?? new ParseState();
        }

        public XNodeCursor( XNodeCursor cursor )
        {
            Current = cursor.Current;
            Parent = cursor.Parent;
            State = cursor.State;
        }

        public ICursor<XElement> Clone()
        {
            return new XNodeCursor( this );
        }

        public void MoveToFirstChild()
        {
            if ( Current == null )
                throw new ParserException<XElement>( "Cant go to child of null element", this );
            Parent = Current;
            Current = Current.Elements().FirstOrDefault();
        }

        public void MoveToNextSibling()
        {
            if ( Current == null )
                throw new ParserException<XElement>( "Cant go to sibling of null element", this );
            // Only element nodes count, so text and comments between elements are passed over.
            Current = Current.ElementsAfterSelf().FirstOrDefault();
        }

        public void MoveToParent()
        {
            if ( Parent == null )
                throw new ParserException<XElement>( "Element doesn't have a parent", this );

            Current = Parent;
            // At the root this sets Parent to null, so a second MoveToParent throws.
            Parent = Current.Parent;
        }
    }
}
