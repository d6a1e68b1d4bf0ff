using System;
using System.Collections.Generic;

namespace CtxUtility
{
    /// <summary>
    /// Command line switches by name, compared without case: "/name:value" (split at the first
    /// colon), "/name value" (when the next argument is not a switch) or a bare "/name" (null).
    /// </summary>
    public class CommandLineDictionary : Dictionary<string, string>
    {
        public CommandLineDictionary(string[] args) : base(StringComparer.OrdinalIgnoreCase)
        {
            for (int i = 0; i < args.Length; i++)
            {
                string arg = args[i];
                if (!arg.StartsWith("/"))
                    continue;

                int colon = arg.IndexOf(':');
                if (colon > 0)
                    this[arg.Substring(1, colon - 1)] = arg.Substring(colon + 1);
                else if (i + 1 < args.Length && !args[i + 1].StartsWith("/"))
                    this[arg.Substring(1)] = args[++i];
                else
                    this[arg.Substring(1)] = null;
            }
        }

        public string GetValue(string name)
        {
            return TryGetValue(name, out string value) ? value : null;
        }
    }
}
