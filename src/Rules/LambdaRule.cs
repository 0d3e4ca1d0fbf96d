/*
 * Adapts a delegate into a rule: Parse hands it the cursor unchanged and returns whatever result
 * it builds, so the delegate alone decides success and where the cursor ends up.
 */
namespace Obledor.PEG.Rules
{
    public class LambdaRule<T, TCursor> : IRule<T, TCursor>
    {
        private readonly Func<ICursor<TCursor>, IResult<T, TCursor>> lambda;

        public LambdaRule(Func<ICursor<TCursor>, IResult<T, TCursor>> lambda)
        {
            this.lambda = lambda;
        }

        public IResult<T, TCursor> Parse(ICursor<TCursor> cursor)
        {
            DebuggerHelper.Visit();
            return lambda.Invoke(cursor);
        }
    }
}
