/*
 * Exception type that only passes its message on to the base Exception.
 */
using System;

namespace RecoVibTiny
{
    public class ExceptionConfigure : Exception
    {
        public ExceptionConfigure(string message) : base (message) { }
    }
}
