/*
 * Exception type for the Scanning namespace; its constructors only pass a message, an inner
 * exception or serialization data to Exception.
 */
using System;
using System.Runtime.Serialization;

namespace Scanning
{
    [Serializable]
    internal class ScanExeption : Exception
    {
        public ScanExeption()
        {
        }

        public ScanExeption(string message) : base(message)
        {
        }

        public ScanExeption(string message, Exception inner) : base(message, inner)
        {
        }

        public ScanExeption(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
