// Stand-in for the outside utility library's assertions (see README, "Stand-ins").
using System;
using System.Windows.Forms;

namespace VirtualInfrastructure.Utils
{
    /// <summary>
    /// A failed assertion is traced to the log and, unless SuppressAssert is set, shown in a
    /// message box.
    /// </summary>
    public class Diagnostics
    {
        public static bool SuppressAssert;

        private readonly Logger _logger;
        private readonly Type _type;

        public Diagnostics(Logger logger, Type type)
        {
            _logger = logger;
            _type = type;
        }

        public void Assert(bool condition)
        {
            Assert(condition, null, null);
        }

        public void Assert(bool condition, string message)
        {
            Assert(condition, message, null);
        }

        public void Assert(bool condition, string message, string detailMessage)
        {
            if (condition)
            {
                return;
            }
            string text = "Assertion failed in " + _type.Name + ": " + message;
            if (detailMessage != null)
            {
                text += Environment.NewLine + detailMessage;
            }
            _logger.Trace(Log.CriticalEnabled, text);
            if (!SuppressAssert)
            {
                MessageBox.Show(text, "Assertion failed", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
