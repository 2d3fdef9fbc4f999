/*
 * Defines an exception type that carries only a caller-supplied message.
 */
using System;

namespace Torritix.Services.PHome.ETorritixAPIManager
{
    public class CaseServiceException : Exception
    {
        public CaseServiceException(string message) : base(message) { }
    }
}
