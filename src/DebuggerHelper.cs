/*
 * Keeps process-wide trace state. Enable switches output on and resets the indent and the visit
 * count. Indent and Unindent set the nesting level that WriteLine and LogCall print at, and Visit
 * counts calls.
 */
using System.Diagnostics;


namespace Obledor.PEG
{
    public static class DebuggerHelper
    {
        private static bool _enable;
        private static int _indent;
        private static int _visits;

        public static int Visits => _visits;

        [Conditional( "DEBUG" )]
        public static void Enable( bool enable = true )
        {
            _enable = enable;
            _indent = 0;
            _visits = 0;
        }

        /// <summary>
        /// This method has no Conditional attribute, so Visits keeps counting in builds without
        /// DEBUG, where calls to Enable are removed and never reset it.
        /// </summary>
        public static void Visit()
        {
            ++_visits;
        }

        [Conditional( "DEBUG" )]
        public static void Indent()
        {
            ++_indent;
        }

        [Conditional( "DEBUG" )]
        public static void Unindent()
        {
            // An extra Unindent leaves the level at zero instead of making it negative.
            _indent = Math.Max( _indent - 1, 0 );
        }

        [Conditional( "DEBUG" )]
        public static void WriteLine( string message )
        {
            if ( _enable )
            {
                // Two spaces per level, so at level 3 the message gets six leading spaces.
                if ( _indent > 0 )
                    Console.Write( new string( ' ', _indent * 2 ) );
                Console.WriteLine( message );
            }
        }

        [Conditional( "DEBUG" )]
        public static void LogCall( string message )
        {
            // The caller's frame is one level up.
            var frame = new StackFrame( 1 );
            var method = frame.GetMethod();
            WriteLine( $"{method?.Name}: {message}" );
        }
    }
}
