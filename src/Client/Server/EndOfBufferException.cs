/*
 * Exception with the fixed message "End of buffer", caught around message reads.
 */
using System;

namespace Norrinix.Client.Server
{
    class EndOfBufferException : Exception
    {
        public EndOfBufferException() : base("End of buffer") { }
    }
}
