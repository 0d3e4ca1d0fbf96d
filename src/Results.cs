/*
 * Carries the outcome of a parse step. A success holds a value and the cursor after what it
 * consumed. A failure holds only a cursor and throws if its value is read. Both kinds may carry a
 * list of error messages keyed to the cursor's element type, and that list may be null.
 */
using System;
using System.Collections.Generic;

namespace Obledor.PEG
{
    public class ErrorMessage<T>
    {
        public T Token { get; }
        public string Error { get; }
        public ErrorMessage(T token)
        {
            Token = token;
        }

        public ErrorMessage(T token, string error)
        {
            Token = token;
            Error = error;
        }


        public ErrorMessage(string error)
        {
            Error = error;
        }
    }

    public class ErrorMessageList<T> : List<ErrorMessage<T>>
    {
        /// <summary>
        /// Appends another whole list; a null argument adds nothing, so a result's possibly-null
        /// ErrorMessages can be passed without a check.
        /// </summary>
        public void Add(ErrorMessageList<T> errors)
        {
            if (errors != null)
                AddRange(errors);
        }
    }

    public class ErrorResult<T, TCursor> : IResult<T, TCursor>
    {
        /// <summary>
        /// A null errors list means no messages; WithInheritedErrors and ErrorMessageList.Add both
        /// treat null as empty.
        /// </summary>
        public ErrorResult(ICursor<TCursor> unparsedCursor, ErrorMessageList<TCursor> errors = null)
        {
            Cursor = unparsedCursor;
            ErrorMessages = errors;
        }

        public T Value
        {
            // A failure has no value, so reading it throws, and the message includes the cursor
            // position to locate where parsing stopped; check Success first.
            get { throw new MemberAccessException($"Trying to access the value of an errorresult at {Cursor.Position}"); }
        }

        public ICursor<TCursor> Cursor { get; }
        public bool Success
        {
            get
            {
                return false;
            }
        }

        public ErrorMessageList<TCursor> ErrorMessages { get; set; }
    }

    public class ParsedResult<T, TCursor> : IResult<T, TCursor>
    {
        public ParsedResult(T value, ICursor<TCursor> unparsedCursor, ErrorMessageList<TCursor> potentialErrors = null)
        {
            Value = value;
            Cursor = unparsedCursor;
            ErrorMessages = potentialErrors;
        }
        public T Value { get; }
        public ICursor<TCursor> Cursor { get; }
        public bool Success => true;
        public ErrorMessageList<TCursor> ErrorMessages { get; set; }
    }


}
