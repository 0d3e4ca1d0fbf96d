/*
 * Wraps one kind of parse result (a token, XML element, attribute, nested unions, an element list
 * or raw objects) behind one type, chosen by the constructor called. Value, Name and Content check
 * the fields in a fixed order and return the first that applies. AsX and the recursive ToX helper
 * flatten a result into strings and XML nodes that can be given as content to an XElement.
 */
using System.Xml.Linq;

namespace Obledor.PEG.Importers;

public class XResultUnion
{
    public readonly Token? Token;
    public readonly XElement? Element;
    public readonly XAttribute? Attribute;
    public readonly List<XResultUnion>? Collection;
    public readonly List<XElement>? ElementCollection;
    /// <summary>
    /// Raw values are kept unconverted here and are turned into strings and XML nodes only when
    /// read through Value, Name, Content or AsX.
    /// </summary>
    public object[]? Objects;

    public XResultUnion()
    {
    }

    public XResultUnion(Token? token)
    {
        Token = token;
    }

    public XResultUnion(XElement element)
    {
        Element = element;
    }

    public XResultUnion(XAttribute attribute)
    {
        Attribute = attribute;
    }

    public XResultUnion(IEnumerable<XResultUnion> collection)
    {
        // Null entries are dropped, so later reads of Collection never meet a null item.
        Collection = collection.Where(n => n != null).ToList();
    }

    /// <summary>
    /// Calls whose arguments are all XResultUnion bind to this overload rather than to the params
    /// object[] one.
    /// </summary>
    public XResultUnion(params XResultUnion[] collection)
    {
        Collection = collection.Where(n => n != null).ToList();
    }

    public XResultUnion(params XElement[] collection)
    {
        ElementCollection = collection.Where(n => n != null).ToList();
    }

    public XResultUnion(string name, params object[] children)
    {
        // Children are flattened through ToX first, so tokens become their literal text and nested
        // unions their AsX value.
        Element = new XElement(name, ToX(children));
    }

    public XResultUnion(params object[] elements)
    {
        Objects = elements;
    }

    /// <summary>
    /// Gets the value of the XResultUnion.
    /// </summary>
    /// <remarks>
    /// The value property returns the valid item in the XResultUnion, or null if there is no valid item.
    /// There should only ever be one valid item per instance of XResultUnion
    /// </remarks>
    public object? Value
    {
        get
        {
            // The token literal takes precedence over every other field. With nothing set, the
            // result is an empty list rather than null, because ToX is an iterator and never
            // returns null.
            return (object?)Token?.Literal ??
                   Element ??
                   Attribute ??
                   (object?)ElementCollection ??
                   Collection?.Select(n => n.Value)
                       .ToList() ??
                   ToX(Objects)?.ToList();
        }
    }


    public string? Name
    {
        get
        {
            // A one-item Collection or Objects defers to that item, and anything larger gives
            // null.
            if (Attribute is not null) return Attribute.Name.ToString();
            if (Element is not null) return Element.Name.ToString();
            if (Token is not null) return Token.Literal;
            if (Collection?.Count() == 1) return Collection.First().Name;
            if (Objects?.Count() == 1)
            {
                // Objects is flattened before matching, so a single Token arrives here as a string
                // and the name is its literal.
                return ToX(Objects).FirstOrDefault() switch
                {
                    string str => str,
                    XElement element => element.Name.ToString(),
                    XAttribute attribute => attribute.Name.ToString(),
                    XResultUnion res => res.Name,
                    _ => null
                };
            }

            return null;
        }
    }

    public string? Content
    {
        get
        {
            if (Token is not null) return Token.Literal;
            if (Attribute is not null) return Attribute.Value;
            // An element's Value is the concatenated text of all its descendants.
            if (Element is not null) return Element.Value;
            if (ElementCollection?.Count == 1) return ElementCollection.First().Value;
            if (Collection?.Count == 1) return Collection.First().Content;
            if (Objects?.Count() == 1)
            {
                return ToX(Objects).FirstOrDefault() switch
                {
                    string str => str,
                    XElement element => element.Value,
                    XAttribute attribute => attribute.Value,
                    XResultUnion res => res.Content,
                    _ => null
                };
            }

            return null;
        }
    }


    /// <summary>
    /// Empty Collection or ElementCollection lists fall through to Objects.
    /// </summary>
    public virtual object? AsX =>
        (object?)Token?.Literal ??
        Element ??
        Attribute ??
        (object?)(Collection?.Any() == true ? ToX(Collection) : null) ?? (ElementCollection?.Any() == true
            ? ToX(ElementCollection)
            : null) ?? ToX(Objects);

    /// <summary>
    /// Each item is tested against every check in turn. A string is also enumerable, but its
    /// characters match no check, so it contributes only itself.
    /// </summary>
    protected static IEnumerable<object>? ToX(System.Collections.IEnumerable items)
    {
        if (items is null) yield break;
        foreach (var item in items)
        {
            if (item is string s) yield return s;
            if (item is Token token) yield return token.Literal;
            if (item is XName xName) yield return xName.ToString();
            if (item is XElement or XAttribute or XText) yield return item;
            if (item is XResultUnion union) yield return union.AsX;
            if (item is System.Collections.IEnumerable enumerable)
            {
                foreach (var child in ToX(enumerable))
                {
                    yield return child;
                }
            }
        }
    }
}
