// Stand-in for the outside utility library's command-line reader (see README, "Stand-ins").
using System;
using System.Collections.Generic;

namespace VirtualInfrastructure.Utils
{
    /// <summary>
    /// Reads options written -name or --name. An option's value is the argument after it, unless
    /// that argument is itself an option. The first value given for a name is kept.
    /// </summary>
    public class CommandLine
    {
        private readonly Dictionary<string, string> _options = new Dictionary<string, string>();

        public CommandLine(string[] args)
        {
            for (int i = 0; i < args.Length; i++)
            {
                if (!IsOption(args[i]))
                {
                    continue;
                }
                string name = args[i].TrimStart('-');
                string value = null;
                if (i + 1 < args.Length && !IsOption(args[i + 1]))
                {
                    value = args[++i];
                }
                if (!_options.ContainsKey(name) || _options[name] == null)
                {
                    _options[name] = value;
                }
            }
        }

        public bool IsSpecified(params string[] names)
        {
            return Array.Exists(names, _options.ContainsKey);
        }

        public string GetFirstValue(params string[] names)
        {
            foreach (string name in names)
            {
                string value;
                if (_options.TryGetValue(name, out value) && value != null)
                {
                    return value;
                }
            }
            return null;
        }

        private static bool IsOption(string arg)
        {
            return arg.Length > 1 && arg[0] == '-';
        }
    }
}
