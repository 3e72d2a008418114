/*
 * A language as a code, a name, a flag and a key-to-text dictionary, which the constructor starts
 * empty.
 */
using System.Collections.Generic;
using ZenmeMex.Models;

namespace ZenmeMex.Services
{
    /// <summary>
    /// Standalone localized string container.
    /// </summary>
    public class LanguageInfo
    {
        public string Code { get; set; }
        public string Name { get; set; }
        public string Flag { get; set; }
        public Dictionary<string, string> Strings { get; set; }
        public LanguageInfo()
        {
            Strings = new Dictionary<string, string>();
        }
    }
}
