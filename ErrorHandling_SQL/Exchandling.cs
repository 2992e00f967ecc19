/*
 * Defines SQLException, an Exception subtype whose constructors pass a message and an optional
 * inner exception straight to the base class. Some constructors build the message with
 * string.Format, and one rebuilds the exception from serialized data. Exchandling.GetErrorMessage
 * returns the code it is given, unchanged.
 */
using System;

namespace ErrorHandling_SQL
{
    /// <summary>
    /// This class is used to display proper messages incase of connection issue/exception
    /// </summary>
    [Serializable]
    public class SQLException : Exception
    {
        public SQLException()
        {
        }

        public SQLException(string Message) : base(Message)
        {
        }

        /// <summary>
        /// For example, ("Code {0}", "GE004") gives the message "Code GE004". If the format refers
        /// to more arguments than are supplied, string.Format throws a FormatException.
        /// </summary>
        public SQLException(string format, params object[] args)
            : base(string.Format(format, args))
        {
        }

        public SQLException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        public SQLException(string format, Exception innerException, params object[] args)
            : base(string.Format(format, args), innerException)
        {
        }

        protected SQLException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
            : base(info, context)
        {
        }
    }

    public static class Exchandling
    {
        public static string GetErrorMessage(string e_code)
        {
            return e_code;
        }
    }
}
