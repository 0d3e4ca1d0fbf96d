/*
 * Parse result contract: remaining cursor, success flag, value and collected errors.
 */
namespace Obledor.PEG;

public interface IResult<out T, TCursor>
{
    ICursor<TCursor> Cursor { get; }
    bool Success { get; }
    T Value { get; }
    ErrorMessageList<TCursor> ErrorMessages { get; set; }
}
