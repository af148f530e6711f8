// Stand-in for the outside login library's faults (see README, "Stand-ins").
using System;

namespace Vmomi.Fault
{
    /// <summary>The server refused the credentials or the ticket; the message is the server's.</summary>
    public class InvalidLogin : Exception
    {
        public InvalidLogin(string message) : base(message)
        {
        }
    }
}
