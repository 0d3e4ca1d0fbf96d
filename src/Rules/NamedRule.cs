/*
 * Wraps a rule under a Name to add per-position memoization, a replacement error message and an
 * error boundary. Parse checks the memo in the cursor's State, runs the inner rule, then rewrites
 * or clears its errors. Finally it stores the outcome under the same position and Name.
 */
namespace Obledor.PEG.Rules
{
    public class NamedRule<T, TCursor> : IRule<T, TCursor>
    {
        public string Name;
        public string Expectations;
        public IRule<T, TCursor> Rule;
        public bool Memoize;
        public bool IsErrorBoundary;
        public bool BypassAstNode;
        public static readonly Dictionary<int, IResult<T, TCursor>> Memos = new();

        public NamedRule(IRule<T, TCursor> rule = null, string name = null, string expectations = null, bool memoize = false, bool isErrorBoundary = false, bool bypassAstNode = false)
        {
            Rule = rule;
            // Without a name, a random one is used, so the memo entries of unnamed instances can't
            // collide.
            Name = name ?? Guid.NewGuid().ToString();
            Expectations = expectations;
            Memoize = memoize;
            IsErrorBoundary = isErrorBoundary; 
            BypassAstNode = bypassAstNode;
        }

        public IResult<T, TCursor> Parse(ICursor<TCursor> cursor)
        {
            if ( Memoize && Name != null && cursor.State.TryGetMemo<IResult<T, TCursor>>(cursor.Position, Name, out var cachedValue) ) {
                return cachedValue;
            }

            
            DebuggerHelper.Visit();

            // A missing inner rule fails without messages.
            IResult<T, TCursor> value = Rule is null
                ? new ErrorResult<T, TCursor>(cursor, null)
                : Rule.Parse(cursor);
            
            if ( !value.Success && Expectations != null ) {
                // Only token error lists are rewritten. The error with the largest token offset is
                // kept, the first one on ties, and its text becomes Expectations. Errors at
                // offsets 3, 7 and 7 leave one message at the first 7.
                if (value.ErrorMessages is ErrorMessageList<Token> errList && errList.Count > 0) {
                    var maxOffset = errList.Select(n => n.Token.Offset).Max();
                    var last = errList.Where(n => n.Token.Offset == maxOffset).First();
                    ErrorMessageList<Token> list = new ErrorMessageList<Token>();
                    list.Add(new ErrorMessage<Token>(last.Token, Expectations));
                    value = new ErrorResult<T, TCursor>(value.Cursor, list as ErrorMessageList<TCursor>);
                }
            }
            else if ( value.Success && IsErrorBoundary ) {
                // A successful boundary drops the errors its inner alternatives gathered, so they
                // don't reach outer rules.
                value.ErrorMessages = null;
            }

            if ( Memoize && Name != null ) {
                cursor.State.SetMemo<IResult<T, TCursor>>(cursor.Position, Name, value);
            }
            return value;
        }
    }
}
