// Stand-in for the maker's RSG.Base.IO (wildcards), which can't be had.
using System;
using System.Text.RegularExpressions;

namespace RSG.Base.IO
{
    /// <summary>
    /// A file-name pattern: '*' matches any run of characters, '?' one character, case ignored.
    /// </summary>
    public class Wildcard
    {
        private readonly string pattern;
        private readonly Regex regex;

        public Wildcard(string pattern)
        {
            this.pattern = pattern;
            string expr = Regex.Escape(pattern).Replace(@"\*", ".*").Replace(@"\?", ".");
            regex = new Regex("^" + expr + "$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        }

        /// <summary>
        /// True when the whole text matches; an empty pattern matches nothing.
        /// </summary>
        public bool IsMatch(string text)
        {
            return pattern.Length != 0 && regex.IsMatch(text);
        }

        public string GetPattern()
        {
            return pattern;
        }
    }
}
