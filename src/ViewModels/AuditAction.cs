/*
 * Describes one audit task as metadata, optional inputs, a filter predicate over CadFile items,
 * and run-state fields for binding. Plain auto-properties raise no change notifications; only the
 * generated observable properties do.
 */
using System.Collections.Generic;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using RevitElementHub.Views.Shell;

namespace RevitElementHub.ViewModels;

/// <summary>One runnable audit task; <see cref="Applies"/> gates which selected files it acts on.</summary>
public partial class AuditAction : ObservableObject
{
    public string Key { get; set; }
    public string Title { get; set; }
    public string Description { get; set; }
    public string Icon { get; set; }
    public string Group { get; set; }
    public bool Destructive { get; set; }
    public System.Func<CadFile, bool> Applies { get; set; }
    public string AppliesHint { get; set; }
    public bool SingleTarget { get; set; }
    public bool Dock { get; set; }
    /// <summary>
    /// Computed on every read from the three input flags, so a task with only a choice list still
    /// counts as having inputs; it raises no notification of its own.
    /// </summary>
    public bool HasInputs => HasNumber || HasChoice || HasText;
    /// <summary>A single free-text field.</summary>
    public bool HasText { get; set; }
    public string TextLabel { get; set; }

    /// <summary>
    /// Both Glyph and Label are derived from Key on each read rather than stored.
    /// </summary>
    public string Glyph => Glyphs.For(Key, Group);
    public string Label => RevitElementHub.Views.Shell.Glyphs.Label(Key, Title);
    public System.Action<AuditAction> Invoke { get; set; }

    /// <summary>
    /// The toolkit generates a public Text property from this field, and that property raises
    /// PropertyChanged when set.
    /// </summary>
    [ObservableProperty] private string _text;
    public bool HasNumber { get; set; }
    public string NumberLabel { get; set; }
    [ObservableProperty] private double _number;
    public bool HasChoice { get; set; }
    public string ChoiceLabel { get; set; }
    /// <summary>
    /// Holds a struct, so it stays the default pair with null key and value until a choice is
    /// assigned.
    /// </summary>
    [ObservableProperty] private KeyValuePair<string, string> _choice;
    public List<KeyValuePair<string, string>> Choices { get; set; } = new();
    [ObservableProperty] private bool _isEnabled = true;
    [ObservableProperty] private string _hint;
    [ObservableProperty] private string _result;
    [ObservableProperty] private bool _isRunning;
    public ICommand RunCommand { get; set; }
    public bool NeedsSelection { get; set; } = true;
}
