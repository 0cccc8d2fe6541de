using System;
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;

namespace RevitElementHub.Hub;

// The input catalogue: free text, a number, a yes/no, a dropdown of
// choices, or a parameter name. Each input carries a Key under which
// its answer is collected.

public abstract partial class HubInput : ObservableObject
{
    public string Key { get; set; }
    public string Label { get; set; }
    public string Tooltip { get; set; }

    protected HubInput(string key, string label)
    {
        Key = key;
        Label = label;
    }
}

public partial class HubTextInput : HubInput
{
    [ObservableProperty]
    private string _text;

    /// <summary>
    /// Defaults to true, so a text input must be filled unless the caller passes false.
    /// </summary>
    public bool Required { get; set; } = true;

    /// <summary>The form shows a multi-line box (rule tables, one entry per line).</summary>
    public bool Multiline { get; set; }

    public HubTextInput(string key, string label, string initial = null, bool required = true, bool multiline = false)
        : base(key, label)
    {
        // Setting the field directly skips change notification, which has no listeners yet during
        // construction.
        _text = initial;
        Required = required;
        Multiline = multiline;
    }
}

public partial class HubNumberInput : HubInput
{
    [ObservableProperty]
    private double _number;

    /// <summary>
    /// The defaults leave the range unbounded; nothing here clamps Number to Min or Max.
    /// </summary>
    public double Min { get; set; } = double.MinValue;
    public double Max { get; set; } = double.MaxValue;

    public HubNumberInput(string key, string label, double initial = 0,
        double min = double.MinValue, double max = double.MaxValue) : base(key, label)
    {
        _number = initial;
        Min = min;
        Max = max;
    }
}

public partial class HubCheckInput : HubInput
{
    [ObservableProperty]
    private bool _checked;

    public HubCheckInput(string key, string label, bool initial = false) : base(key, label)
    {
        _checked = initial;
    }
}

public partial class HubChoiceInput : HubInput
{
    [ObservableProperty]
    private HubChoice _selected;

    public List<HubChoice> Choices { get; set; }
    public bool Required { get; set; } = true;

    public HubChoiceInput(string key, string label, List<HubChoice> choices, int selectedIndex = 0,
        bool required = true) : base(key, label)
    {
        // A null list becomes empty so bindings and Count checks never meet null.
        Choices = choices ?? new List<HubChoice>();
        Required = required;
        // An out-of-range or negative index, or an empty list, leaves Selected null instead of
        // throwing; a required choice then has no answer until the user picks one.
        if (Choices.Count > 0 && selectedIndex >= 0 && selectedIndex < Choices.Count)
        {
            _selected = Choices[selectedIndex];
        }
    }
}

// A text input whose answer is a parameter name.
public class HubParamInput : HubTextInput
{
    public HubParamInput(string key, string label, string initial = null, bool required = true)
        : base(key, label, initial, required)
    {
    }
}

// An action's failure, carrying a message for the user.
public sealed class HubActionException : Exception
{
    /// <summary>
    /// The message is meant to be shown to the user as it stands.
    /// </summary>
    public HubActionException(string message) : base(message)
    {
    }
}
