using System;
using System.Text.RegularExpressions;

namespace EvteTo.Vim.Client.Startup
{
   /// <summary>
   /// Breaks down a server description from the command line.
   /// Understands three forms:
   /// 1. &lt;host&gt;
   /// 2. http(s)://&lt;host&gt;:port/sdk/webService
   /// 3. &lt;host&gt;:port
   /// </summary>
   public struct ServerInfo
   {
      /// <summary>
      /// Parses a server description.
      /// </summary>
      /// <param name="serverName">Server description (see class comment for valid formats.)</param>
      public ServerInfo(string serverName)
      {
         // All three fields start null so a failed match leaves Protocol and Port null and Host
         // null rather than empty.
         Host = null;
         Protocol = null;
         Port = null;

         Match m = _hostRegex.Match(serverName);
         if (m.Success)
         {
            Host = m.Groups["host"].Value;

            Group protoGrp = m.Groups["proto"];
            if (protoGrp.Success) 
            {
               Protocol = protoGrp.Value;
            }

            Group portGrp = m.Groups["port"];
            int port;
            // A port too large for Int32 fails TryParse, so Port stays null instead of throwing;
            // "host:99999999999" keeps its host only.
            if (portGrp.Success && Int32.TryParse(portGrp.Value, out port))
            {
               Port = port;
            }
         }

         // Only an empty host becomes "localhost"; a null host from a failed match stays null.
         if (Host == "")
         {
            Host = "localhost";
         }
      }

      /// <summary>
      /// The protocol part of the server description (e.g. "http", "https", null)
      /// </summary>
      public string Protocol;

      /// <summary>
      /// The host part of the server description (e.g. "localhost")
      /// </summary>
      public string Host;

      /// <summary>
      /// The port part of the server description (e.g. 8000, null)
      /// </summary>
      public int? Port;

      private static readonly Regex _hostRegex = new Regex(@"((?<proto>http|https):(//)?)?" +
                                                   @"(?<host>[^:]+)(:(?<port>[0-9]+))?",
                                                   RegexOptions.Compiled |
                                                   RegexOptions.IgnoreCase);
   }
}
