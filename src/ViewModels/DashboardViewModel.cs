/*
 * Holds view-model state for setting up one data link. LinkInsight carries a finding and an
 * optional fix command. LinkSetup stores the source, sheet, category, key column, key parameter
 * and direction as toolkit-generated observable properties, and exposes IsValid as a computed
 * readiness flag. Changing Sheet or Category forwards the new value to subscribers through plain
 * events.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Input;
using Autodesk.Revit.DB;
using RevitElementHub.Models;
using RevitElementHub.Services;

namespace RevitElementHub.ViewModels
{
    /// <summary>
    /// A finding on the selected link, with an optional one-click fix.
    /// </summary>
    public sealed class LinkInsight
    {
        public string Severity { get; set; }
        public string Title { get; set; }
        public string Detail { get; set; }
        public string FixLabel { get; set; }
        public ICommand? FixCommand { get; set; }
    }

    /// <summary>
    /// One Link being configured. Changes to the sheet or category are
    /// reported through the SheetChanged and CategoryChanged events.
    /// </summary>
    public partial class LinkSetup : ObservableObject
    {
        public string? Path { get; set; }
        public DataSourceType Type { get; set; }

        /// <summary>
        /// A Google Sheet source shows a fixed label; any other type shows the file name of Path,
        /// so "C:\data\rooms.xlsx" gives "rooms.xlsx" and a null Path gives an empty string.
        /// </summary>
        public string SourceName => Type == DataSourceType.GoogleSheet
            ? "Google Sheet" : System.IO.Path.GetFileName(Path ?? "");

        /// <summary>
        /// Because IsValid is computed, these attributes raise its change notification whenever a
        /// field it is tied to changes.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsValid))]
        private string? _sheet;
        public List<string> Sheets { get; set; } = new();
        public event Action<string?>? SheetChanged;

        /// <summary>
        /// The default pair has a null Key, so IsValid stays false until a category is chosen.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsValid))]
        private KeyValuePair<string, int> _category;
        public List<KeyValuePair<string, int>> Categories { get; set; } = new();
        public event Action<string>? CategoryChanged;

        [ObservableProperty]
        private List<string> _columns = new();

        [ObservableProperty]
        private List<string> _parameters = new();

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsValid))]
        private string? _keyColumn;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsValid))]
        private string? _keyParameter;

        [ObservableProperty]
        private KeyValuePair<string, string> _direction;
        public List<KeyValuePair<string, string>> Directions { get; } = new()
        {
            new("ToRevit", "Source → Revit"),
            new("ToExcel", "Revit → source"),
            new("Bidirectional", "Both ways")
        };

        /// <summary>
        /// Only the key column, key parameter and category key are checked; Sheet and Direction do
        /// not affect the result.
        /// </summary>
        public bool IsValid =>
            !string.IsNullOrEmpty(KeyColumn) &&
            !string.IsNullOrEmpty(KeyParameter) &&
            !string.IsNullOrEmpty(Category.Key);

        /// <summary>
        /// The toolkit calls these hooks after the property is set; the category event passes only
        /// the Key.
        /// </summary>
        partial void OnSheetChanged(string? value) => SheetChanged?.Invoke(value);
        partial void OnCategoryChanged(KeyValuePair<string, int> value) => CategoryChanged?.Invoke(value.Key);
    }
}
