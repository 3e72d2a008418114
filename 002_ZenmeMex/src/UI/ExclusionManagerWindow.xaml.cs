/*
 * Wraps one exclusion value for display in a list box and prefixes it with a localized badge.
 * ToString returns that text, so the list shows it without a template.
 */
using System;
using System.Windows;
using ZenmeMex.Services;

namespace ZenmeMex.UI
{
    /// <summary>
    /// UI wrapper to clearly separate folder, file and pattern types in ListBox
    /// </summary>
    public class ExclusionEntry
    {
        public bool IsFolder { get; set; }
        public string RawValue { get; set; }

        public string DisplayText
        {
            get
            {
                // A non-folder value containing * or ? gets the pattern badge, and any other value
                // gets the file badge. RawValue must not be null here.
                string typeStr = IsFolder ? Loc.Get("FolderBadge") : (RawValue.Contains("*") || RawValue.Contains("?") ? Loc.Get("PatternBadge") : Loc.Get("FileBadge"));
                return $"[{typeStr}] {RawValue}";
            }
        }

        public override string ToString()
        {
            return DisplayText;
        }
    }
}
