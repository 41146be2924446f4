// Stand-in for the maker's RSG.Base.OS (command-line options), which can't be had; the parsing
// is handed on to Mono.Options.
using System;
using System.Collections.Generic;

using Mono.Options;

namespace RSG.Base.OS
{
    public class LongOption
    {
        public enum ArgType
        {
            None,
            Required,
        }

        public string Longopt;
        public ArgType Argtype;
        public string Description;

        public LongOption(string longopt, ArgType argtype, string description)
        {
            Longopt = longopt;
            Argtype = argtype;
            Description = description;
        }
    }

    public class Getopt
    {
        /// <summary>
        /// The options given, by name: null for one that takes no argument, else its argument.
        /// </summary>
        public Dictionary<string, object> Options = new Dictionary<string, object>();

        /// <summary>
        /// The arguments that are not options, in the order given.
        /// </summary>
        public List<string> TrailingOptions;

        /// <summary>
        /// Options are given as -name or --name; a Required one takes its argument from the next
        /// argument or after '='. The last argument is accepted for the callers' sake and means
        /// nothing here.
        /// </summary>
        public Getopt(string[] args, LongOption[] long_options, bool unused)
        {
            OptionSet set = new OptionSet();
            foreach (LongOption opt in long_options)
            {
                string name = opt.Longopt;
                if (opt.Argtype == LongOption.ArgType.Required)
                {
                    set.Add(name + "=", opt.Description, v => Options[name] = v);
                }
                else
                {
                    set.Add(name, opt.Description, v => Options[name] = null);
                }
            }
            TrailingOptions = set.Parse(args);
        }

        public bool HasOption(string name)
        {
            return Options.ContainsKey(name);
        }

        public object this[string name]
        {
            get { return Options[name]; }
        }
    }
}
