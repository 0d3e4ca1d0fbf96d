/*
 * Describes rule sets: a string-keyed table of named rules and a TryParse that yields an output
 * document and error messages, with a token-to-XElement variant that also carries a tokenizer.
 */
using System.Xml.Linq;
using Obledor.PEG.Rules;
using Obledor.PEG.Parser;

namespace Obledor.PEG;

public interface IRuleSetWithTokenizer
{
    Tokenizer Tokenizer { get; }
}

public interface ITokenXRuleSet : IRuleSet<XElement, Token>, IRuleSetWithTokenizer
{
}

public interface IRuleSet<TOutputDocument, TInputNode>
{
    Dictionary<string, NamedRule<TOutputDocument, TInputNode>> Rules { get; }

    bool TryParse(
        ICursor<TInputNode> cursor,
        out TOutputDocument ast,
        out ErrorMessageList<TInputNode> errorMessages);
}
