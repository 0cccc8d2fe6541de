using System;
using CommunityToolkit.Mvvm.ComponentModel;

namespace RevitElementHub.Hub;

public sealed class HubColumn
{
    public string Name { get; set; }
    public string DataType { get; set; }
    public string Group { get; set; } = "Other";
    public bool IsReadOnly { get; set; }
    public bool IsType { get; set; }
    public Autodesk.Revit.DB.StorageType Storage { get; set; }

    // A type column reads as its own thing in the grid header, so a real
    // "Comments" instance column and the "Comments (type)" column that
    // edits the shared type can be told apart at a glance.
    public string Header => IsType ? Name + " (type)" : Name;

    /// <summary>
    /// The column name alone, without the type suffix, so lookups by text match the plain parameter
    /// name.
    /// </summary>
    public override string ToString()
    {
        return Name;
    }
}

public sealed class HubChange
{
    public DateTime Time { get; set; } = DateTime.Now;
    /// <summary>
    /// The clock format is 24-hour with seconds only, so entries from different days show the same
    /// text; sort or compare by Time.
    /// </summary>
    public string TimeText => Time.ToString("HH:mm:ss");
    public string What { get; set; }
    public string Element { get; set; }
    public string Detail { get; set; }
}
