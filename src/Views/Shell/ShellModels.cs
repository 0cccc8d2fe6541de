using System;
using System.Collections.ObjectModel;

namespace RevitElementHub.Views.Shell;

/// <summary>One ribbon tab: a group name and its tools (the app's actions).</summary>
public sealed class RibbonGroup
{
    public string Name { get; set; }
    public ObservableCollection<object> Tools { get; } = new();
}

/// <summary>One row of the command palette.</summary>
public sealed class PaletteItem
{
    public string Group { get; set; }
    public string Title { get; set; }
    public string Detail { get; set; }
    public string Icon { get; set; }
    public Action Run { get; set; }

    /// <summary>Lower-case text the palette matches its words against.</summary>
    public string SearchText => (Group + " " + Title + " " + Detail).ToLowerInvariant();

    public override string ToString() =>
        (string.IsNullOrEmpty(Icon) ? "" : Icon + "  ") + Title + "  ·  " + Group
        + (string.IsNullOrEmpty(Detail) ? "" : "  —  " + Detail);
}

/// <summary>A short notification in the shell's corner.</summary>
public sealed class Toast
{
    public string Text { get; set; }
    public ToastKind Kind { get; set; }
}
