/*
 * Plain exception type that carries a message and, optionally, the inner exception it wraps.
 */
using System;

namespace Norrinix.Client
{
    internal class NorrinixClientException: Exception
    {
        public NorrinixClientException(string message): base(message)
        {
        }

        public NorrinixClientException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
