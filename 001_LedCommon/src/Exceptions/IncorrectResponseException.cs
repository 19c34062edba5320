/*
 * Exception that carries only a message describing an incorrect response.
 */
using System;

namespace Led.Common.Exceptions
{
    public class IncorrectResponseException : Exception
    {
        public IncorrectResponseException(string message)
            : base(message)
        {
        }
    }
}
