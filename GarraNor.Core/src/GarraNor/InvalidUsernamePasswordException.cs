/*
 * Declares an exception type for a rejected username or password whose constructors forward
 * message and inner exception to Exception.
 */
using System;

namespace GarraNor
{
    public class InvalidUsernamePasswordException : Exception
    {
        public InvalidUsernamePasswordException()
        {
            
        }

        public InvalidUsernamePasswordException(string message)
            : base(message)
        {
        }

        public InvalidUsernamePasswordException(string message, Exception inner)
            : base(message, inner)
        {
        }
        
    }

}
