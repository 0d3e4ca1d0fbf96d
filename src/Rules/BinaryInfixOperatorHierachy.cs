/*
 * Parses a chain of operands separated by registered infix operators and builds a tree from it by
 * precedence climbing. Parse first reads a flat list of operands and operators, using TerminalRule
 * and _TryMatchAndAdvance. _FoldExpression then groups them by each operator's Precedence and
 * calls Factory with the operator's AstName for each pair. Results are memoized per cursor
 * position under Name in the cursor's State.
 */
namespace Obledor.PEG.Rules;

public class BinaryInfixOperatorHierachy<T> : IRule<T, Token> where T : class
{
    public IRule<T, Token> TerminalRule { get; set; }

    public Func<string, T, T, T> Factory { get; set; }

    /// <summary>
    /// Keyed by literal; registering a literal again replaces its entry.
    /// </summary>
    internal readonly Dictionary<string, OperatorDescription> OperatorsLookup = new();

    public class OperatorDescription
    {
        public string Literal;
        public string AstName;
        public int Precedence;
    }

    public bool Memoize = true;
    public string Name = Guid.NewGuid().ToString();

    public BinaryInfixOperatorHierachy()
    {
    }

    /// <summary>
    /// Ranks the operators in the given order starting at 1, so each later operator binds tighter
    /// than the ones before it.
    /// </summary>
    public BinaryInfixOperatorHierachy(Func<string, T, T, T> factory, params (string Literal, string AstName)[] operators)
    {
        Factory = factory;
        RegisterOperators(1, 1, operators);
    }

    public BinaryInfixOperatorHierachy(IRule<T, Token> terminalRule, Func<string, T, T, T> factory, params (string Literal, string AstName)[] operators)
        : this(factory, operators)
    {
        TerminalRule = terminalRule;
    }

    public void RegisterOperator(int precedence, string literal, string astName)
    {
        OperatorsLookup[literal] = new OperatorDescription()
        {
            Literal = literal,
            AstName = astName,
            Precedence = precedence

        };
    }

    /// <summary>
    /// Example: startRank 1, deltaRank 1 and ("+", "Add"), ("*", "Mul") give + precedence 1 and *
    /// precedence 2.
    /// </summary>
    public void RegisterOperators(int startRank = 1, int deltaRank = 1, params (string Literal, string AstName)[] operators)
    {
        var rank = startRank;

        foreach (var possibleOperator in operators)
        {
            var (literal, astName) = possibleOperator;
            RegisterOperator(rank, literal, astName);
            rank += deltaRank;
        }
    }

    public IResult<T, Token> Parse(ICursor<Token> cursor)
    {
        // The memo key is the position plus Name. The default Name is random, so instances don't
        // read each other's cached results.
        if ( Memoize && Name != null && cursor.State.TryGetMemo<IResult<T, Token>>(cursor.Position, Name, out var cachedValue) ) {
            return cachedValue;
        }
        
        if (TerminalRule == null || Factory == null)
        {
            throw new ParserException($"BinaryOperatorHierachy missing a terminal rule or factory method.");
        }

        DebuggerHelper.Visit();
        T result = default;
        ErrorMessageList<Token> errorMessages = null;
        var operatorLiterals = OperatorsLookup.Keys.ToArray();
        
        // A failed first operand fails the whole rule, passing on the operand's error messages.
        var operandResult = TerminalRule.Parse(cursor);
        var start = cursor;
        if ( operandResult.Success )
        {
            var operands = new List<T>();
            var operators = new List<Token>();
        
            cursor = operandResult.Cursor;
            operands.Add(operandResult.Value);

            while ( true ) {
                // Each operator-operand pair is tried on a clone, so an operator with no operand
                // after it is left unconsumed and the cursor stays after the last full operand.
                var trialCursor = cursor.Clone();

                // match and get the next operator
                if ( !_TryMatchAndAdvance(trialCursor, operatorLiterals, skipSkippableTokens: true, out var currentOperatorToken) ) {
                    break;
                }

                // match the next operand 
                var operand = TerminalRule.Parse(trialCursor);
                if ( !operand.Success ) {
                    break;
                }

                // we have a valid operator and a next operatand
                operators.Add(currentOperatorToken);
                operands.Add(operand.Value);
                cursor = operand.Cursor;
                operandResult = operand;
            }
        
            // A minimum of -1 lets any operator with precedence 0 or more start a fold.
            result = _FoldExpression(operands, operators, 0, -1).Item1;
        }

        var resultValue = operandResult.Success
            ? (IResult<T, Token>)new ParsedResult<T, Token>(result, cursor, errorMessages)
            : new ErrorResult<T, Token>(cursor, operandResult.ErrorMessages);
        
        if ( Memoize && Name != null ) {
            // Stored at the start position, so a later parse at the same spot with the same Name
            // returns this result, failures included.
            start.State.SetMemo<IResult<T, Token>>(start.Position, Name, resultValue);
        }
        
        return resultValue;
    }

    /// <summary>
    /// Returns the folded tree from index onward and the index of the last operand it used. It only
    /// absorbs operators with precedence above minPrecedence. The right side of each operator is
    /// folded with that operator's precedence as the new minimum, so operators of equal precedence
    /// group to the left. For a + b * c (+ is 1, * is 2), the recursion at index 1 takes * and
    /// returns (b*c, 2), giving Add(a, Mul(b, c)). For a - b - c at one precedence, the inner call
    /// stops at the second -, giving (a - b) - c.
    /// </summary>
    private (T, int) _FoldExpression(List<T> operands, List<Token> operators, int index, int minPrecedence)
    {
        var lhs = operands[index];

        while (index + 1 < operands.Count) // not at the rightmost operand
        {
            var nextOperator = OperatorsLookup[operators[index].Literal];
            // ro require a higher precedence operator
            if (nextOperator.Precedence <= minPrecedence)
                break;

            var (rhs, newIndex) = _FoldExpression(operands, operators, index + 1, nextOperator.Precedence);
            if(rhs == lhs)
                break;
            lhs = Factory(nextOperator.AstName, lhs, rhs); // merge the operands via named factory
            index = newIndex;
        }

        return (lhs, index);
    }

    /// <summary>
    /// When asked, skips skippable tokens until it finds one whose Literal is in the list (exact,
    /// case-sensitive match), then moves past it. It stops at the first token that is neither and
    /// returns false with a null token. Example: a space followed by + matches the +, leaving the
    /// cursor on what follows.
    /// </summary>
    private static bool _TryMatchAndAdvance(
        ICursor<Token> cursor, 
        string[] literals,
        bool skipSkippableTokens,
        out Token token)
    {
        if (cursor.Current != null)
        {
            do
            {
                token = cursor.Current;

                if (literals.Contains(token.Literal))
                {
                    cursor.MoveToNextSibling();
                    return true;
                }
                if (skipSkippableTokens && token.TokenType.Skippable)
                    cursor.MoveToNextSibling();
            }
            while (skipSkippableTokens && token.TokenType.Skippable && cursor.Current != null);
        }
            
        token = null;
        return false;
    }
}
