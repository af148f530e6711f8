/*
 * Gives static assertion helpers that forward each call to one shared Diagnostics instance.
 */
using VirtualInfrastructure.Utils;

namespace EvteTo.Vim.Client.Common.Util
{
    public static class VpxDebug
    {
        /// <summary>
        /// Made once for the type with Logger.Unknown; all three Assert overloads use it.
        /// </summary>
        static Diagnostics _debug = new Diagnostics(Logger.Unknown, typeof(VpxDebug));

		public static void Assert(bool condition)
		{
			_debug.Assert(condition);
		}

		public static void Assert(bool condition, string message)
		{
			_debug.Assert(condition, message);
		}

		public static void Assert(bool condition, string message, string detailMessage)
		{
			_debug.Assert(condition, message, detailMessage);
		}
    }
}
