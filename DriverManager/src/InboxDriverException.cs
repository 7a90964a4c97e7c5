/*
 * Declares an exception type derived from InvalidOperationException that carries only a message.
 */
using System;

namespace DriverManager
{
    public class InboxDriverException : InvalidOperationException
    {
        public InboxDriverException(string message) : base(message) { }
    }
}
