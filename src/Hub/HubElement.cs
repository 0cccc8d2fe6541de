using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using CommunityToolkit.Mvvm.ComponentModel;

namespace RevitElementHub.Hub;

/// <summary>one element row of the grid. values are strings.</summary>
public partial class HubElement : ObservableObject
{
    public ElementId Id { get; set; }
    public long IdValue => RevitCompat.IdValue(Id);
    public string IdText => IdValue.ToString();

    public string Category { get; set; }
    public ElementId CategoryId { get; set; }
    public string Family { get; set; }
    public string Type { get; set; }
    public string Name { get; set; }

    /// <summary>raised when a cell is edited, with the parameter name and the new value; the value itself is not stored here</summary>
    public event Action<HubElement, string, string> Edited;

    public string this[string parameterName]
    {
        // null both for a value never loaded and for one stored as null; use Has to tell them
        // apart.
        get => _values.TryGetValue(parameterName, out var v) ? v : null;
        // an unchanged value raises nothing; null is passed on as "". The stored value changes
        // only through SetValue.
        set { _values.TryGetValue(parameterName, out var before); if (before == value) return; Edited?.Invoke(this, parameterName, value ?? ""); }
    }

    /// <summary>distinguishes "empty on purpose" from "not loaded yet"</summary>
    public bool Has(string parameterName) => _values.ContainsKey(parameterName);

    /// <summary>
    /// pass notify false when setting many values, then call NotifyValues once.
    /// </summary>
    public void SetValue(string parameterName, string value, bool notify = true)
    {
        _values[parameterName] = value;
        // "Item[]" is the name WPF listens for on indexer bindings, so every cell of this row
        // refreshes.
        if (notify) OnPropertyChanged("Item[]");
    }

    /// <summary>drops a value rather than storing a stale one</summary>
    public void RemoveValue(string parameterName) => _values.Remove(parameterName);

    /// <summary>refreshes the bound cells after values were set without notifying</summary>
    public void NotifyValues() => OnPropertyChanged("Item[]");

    public IReadOnlyDictionary<string, string> Values => _values;

    [ObservableProperty]
    private bool _isChecked;

    private readonly Dictionary<string, string> _values = new();
}
