/*
 * Declares an exception type for name clashes whose constructors pass message and inner exception
 * to Exception.
 */
using System;
using System.Data.SqlServerCe;

namespace GarraNor
{
    public class ClashNameException : Exception
    {
        public ClashNameException()
        {
        }

        public ClashNameException(string message)
            : base(message)
        {
        }

        public ClashNameException(string message, Exception inner)
            : base(message, inner)
        {
        }        
    }

}
