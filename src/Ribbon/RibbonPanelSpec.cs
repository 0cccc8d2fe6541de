using System;
using System.Collections.Generic;

namespace RevitElementHub.Ribbon
{
    /// <summary>One panel of the Parapet tab as RibbonSpec reads it.</summary>
    internal sealed class RibbonPanelSpec
    {
        public string Id;
        public string Title;
        public bool Hidden;
        public List<RibbonItemSpec> Items = new List<RibbonItemSpec>();
    }

    /// <summary>
    /// One ribbon item: a push button, a pulldown holding its own items, or a separator. Version and
    /// Revit limits are left null or 0 when there are none.
    /// </summary>
    internal sealed class RibbonItemSpec
    {
        public string Type = "push";
        public string Id;
        public string Text;
        public string Command;
        public string Url;
        public string Icon;
        public string Icon16Url;
        public string Icon32Url;
        public string Tooltip;
        public string Description;
        public string Availability;
        public bool Hidden;
        public bool Disabled;
        public int MinRevit;
        public int MaxRevit;
        public Version MinVersion;
        public Version MaxVersion;
        /// <summary>A pulldown's members.</summary>
        public List<RibbonItemSpec> Items = new List<RibbonItemSpec>();

        public bool IsSeparator => string.Equals(Type, "separator", StringComparison.OrdinalIgnoreCase);
        public bool IsPulldown => string.Equals(Type, "pulldown", StringComparison.OrdinalIgnoreCase);
    }
}
