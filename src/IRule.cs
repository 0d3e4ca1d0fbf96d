/*
 * Defines a rule that parses from a cursor into a result.
 */
namespace Obledor.PEG;

public interface IRule<out T, TCursor>
{
    IResult<T, TCursor> Parse(ICursor<TCursor> cursor);
}
