/*
 * Parses the argument array once, in the constructor, into a name-to-value table read through the
 * indexer, and separately collects language entries in command-line order for getLanguages.
 */
using System;
using System.Collections.Generic;

namespace CommandLine.Utility
{
    // the program's own command line parser: "-name value", or "-name" alone for "true";
    // an option given more than once keeps all its values, joined with ','
    public class Arguments
    {
        private Dictionary<string, string> parameters = new Dictionary<string, string>();
        private List<string> languages = new List<string>();

        public Arguments(string[] args)
        {
            for (int i = 0; i < args.Length; i++)
            {
                // Tokens without a leading dash are skipped unless just consumed as an option's
                // value.
                if (!args[i].StartsWith("-"))
                {
                    continue;
                }
                // All leading dashes go, so "--x" and "-x" share one key.
                string name = args[i].TrimStart('-');
                string value = "true";
                // A next token starting with a dash counts as another option, so "-n -5" leaves n
                // as "true".
                if ((i + 1 < args.Length) && !args[i + 1].StartsWith("-"))
                {
                    value = args[++i];
                }

                if (name == "L")
                {
                    languages.Add(value);
                }
                else if ((name.Length > 1) && (name[0] == 'W') && UInt32.TryParse(name.Substring(1), out _))
                {
                    // For "-W12" the option name "W12" itself is recorded; "-W" and "-Wx" are not.
                    languages.Add(name);
                }

                string previous;
                // For example, "-L en -L fr" stores "en,fr" here while languages holds en then fr.
                parameters[name] = parameters.TryGetValue(name, out previous) ? previous + "," + value : value;
            }
        }

        public string this[string name]
        {
            get
            {
                string value;
                // Options never given read as null rather than throwing.
                return parameters.TryGetValue(name, out value) ? value : null;
            }
        }

        public string[] getLanguages()
        {
            return languages.ToArray();
        }
    }
}
