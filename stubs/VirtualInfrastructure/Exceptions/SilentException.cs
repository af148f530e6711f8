// Stand-in for the outside utility library's exceptions (see README, "Stand-ins").
using System;

namespace VirtualInfrastructure.Exceptions
{
    /// <summary>An error that is logged and not shown to the user.</summary>
    public class SilentException : Exception
    {
        public SilentException(string message) : base(message)
        {
        }
    }
}
