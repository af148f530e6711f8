// Stand-in for the outside login library's specifications (see README, "Stand-ins").
using System;
using System.Security;
using VirtualInfrastructure.Soap;
using VirtualInfrastructure.Utils;

namespace VmomiSupport
{
    public class ConnectionSpec
    {
        public Uri Url { get; set; }
    }

    /// <summary>Who the client is: its product and version go with each request.</summary>
    public class ClientSpec
    {
        public string InformalServerName { get; set; }
        public string ProductName { get; set; }
        public string VersionNumber { get; set; }
        public CommandLine CommandLineOptions { get; set; }
        public Logger Log { get; set; }
        public ISoapServiceInfo SoapServiceInfo { get; set; }
    }

    public class LoginSpec
    {
        public string UserName { get; set; }
        public string Locale { get; set; }
        public Uri Url { get; set; }
        public bool UsePassthroughAuth { get; set; }

        internal SecureString Password { get; set; }
    }

    public class LoginSpecInternal : LoginSpec
    {
        /// <summary>When set, its ticket is sent in place of the password.</summary>
        public Services.CloneAuthenticationTicketSource AuthenticationTicketSource { get; set; }
    }

    public static class ServiceManager
    {
        public static ConnectionSpec NewConnectionSpec()
        {
            return new ConnectionSpec();
        }

        public static LoginSpec NewLoginSpec()
        {
            return new LoginSpecInternal();
        }

        public static ClientSpec NewClientSpec()
        {
            return new ClientSpec();
        }

        /// <summary>Keeps a copy, since the caller may dispose its own before the login runs.</summary>
        public static void SetLoginSpecPassword(LoginSpec spec, SecureString password)
        {
            spec.Password = password == null ? null : password.Copy();
        }
    }

    public class StringArray
    {
        private readonly string[] _items;

        internal StringArray(string[] items)
        {
            _items = items;
        }

        public int Count
        {
            get { return _items.Length; }
        }

        public string this[int index]
        {
            get { return _items[index]; }
        }
    }
}

namespace VmomiSupport.Services
{
    /// <summary>Logs in with the ticket of an open session instead of a password.</summary>
    public class CloneAuthenticationTicketSource
    {
        public CloneAuthenticationTicketSource(string ticket)
        {
            Ticket = ticket;
        }

        internal string Ticket { get; private set; }
    }
}
