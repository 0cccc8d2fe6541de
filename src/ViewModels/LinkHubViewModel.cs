/*
 * Holds the view-model types behind the Data Link tab: LinkSource describes the workbook a link
 * reads from, LinkItem wraps one DataLinkInstance as a grid row with display text derived from it,
 * and LinkAction describes one command with optional text and choice inputs. A LinkItem refers to
 * its LinkSource, and its SourceLabel reads that source's Kind, Name and Sheet. The derived row
 * text does not raise its own change events, so callers must call LinkItem.Notify after they edit
 * the instance or the mappings.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using ClosedXML.Excel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RevitElementHub.Models;
using RevitElementHub.Services;
using RevitElementHub.Views.Shell;

namespace RevitElementHub.ViewModels
{
    /// <summary>A workbook that a data link reads from.</summary>
    public sealed class LinkSource
    {
        public DataLinkDefinition? Definition { get; set; }
        /// <summary>
        /// Name and Sheet dereference Definition with the null-forgiving operator, so Definition
        /// must be set before either is read; Kind and Path pass it to LinkEngine as it stands.
        /// </summary>
        public string Name => Definition!.FileName;
        public string Kind => LinkEngine.SourceKind(Definition);
        public string Path => LinkEngine.SourcePath(Definition);
        public string Sheet => Definition!.SheetName;
        /// <summary>
        /// Starts true, so a new source counts as reachable until something sets it false.
        /// </summary>
        public bool Accessible { get; set; } = true;
        public DateTime? Modified { get; set; }
    }

    /// <summary>One editable row of the Data Link grid.</summary>
    public partial class LinkItem : ObservableObject
    {
        /// <summary>
        /// default! leaves this null until it is assigned, and every Instance-based property (Name,
        /// Category, KeyColumn, and so on) dereferences it.
        /// </summary>
        public DataLinkInstance Instance { get; set; } = default!;
        public LinkSource? Source { get; set; }
        public List<string> Columns { get; set; } = new();
        public List<string> ParameterNames { get; set; } = new();

        public ObservableCollection<ColumnMapping> Mappings { get; } = new();

        [ObservableProperty] private bool _isChecked;
        [ObservableProperty] private bool _isSelected;
        /// <summary>
        /// These properties are computed from Instance and Mappings, which send no change events of
        /// their own, so bound views update only when this is called.
        /// </summary>
        public void Notify()
        {
            OnPropertyChanged(nameof(MappedCount));
            OnPropertyChanged(nameof(Subtitle));
            OnPropertyChanged(nameof(StateText));
            OnPropertyChanged(nameof(DirectionText));
            OnPropertyChanged(nameof(KeyColumn));
            OnPropertyChanged(nameof(KeyParameter));
        }
        [ObservableProperty] private string _syncState = "never";
        [ObservableProperty] private string _lastSyncText = "Never synced";
        [ObservableProperty] private LinkTable _validation;
        [ObservableProperty] private int _rowCount;

        public List<Dictionary<string, string>>? Rows { get; set; }

        public string Name => Instance.Name;
        public string Category => Instance.TargetCategory;
        /// <summary>
        /// Uses an exact, case-sensitive match against "KeySchedule"; any other value is treated as
        /// a category target.
        /// </summary>
        public bool IsKeySchedule => Instance.TargetType == "KeySchedule";
        public string TargetKind => IsKeySchedule ? "Key schedule" : "Category";
        public string KeyColumn => Instance.ExcelKeyColumn;
        public string KeyParameter => Instance.RevitKeyParameter;
        /// <summary>
        /// Any direction other than ToRevit or ToExcel is shown as "Both ways".
        /// </summary>
        public string DirectionText => Instance.SyncDirection switch
        {
            SyncDirection.ToRevit => "Source → Revit",
            SyncDirection.ToExcel => "Revit → source",
            _ => "Both ways",
        };
        /// <summary>
        /// Counts only mappings that are enabled and also pass IsValid; for example, three mappings
        /// with one disabled and one invalid give 1.
        /// </summary>
        public int MappedCount => Mappings.Count(m => m.IsEnabled && m.IsValid());
        /// <summary>
        /// Google Sheet sources show only the sheet, while other sources show the file name and the
        /// sheet.
        /// </summary>
        public string SourceLabel => Source is null ? "—"
            : Source.Kind == "Google Sheet" ? $"Google Sheet · {Source.Sheet}"
            : $"{Source.Name} · {Source.Sheet}";
        /// <summary>
        /// Any other SyncState, including the default "never", maps to "Never synced".
        /// </summary>
        public string StateText => SyncState switch
        {
            "synced" => "In sync",
            "stale" => "Source changed",
            "broken" => "Source missing",
            _ => "Never synced",
        };
        /// <summary>
        /// For example, Category "Doors", one mapped column and "Never synced" give "→ Doors · 1
        /// column · Never synced"; any other count adds an s.
        /// </summary>
        public string Subtitle => $"→ {Category} · {MappedCount} column{(MappedCount == 1 ? "" : "s")} · {LastSyncText}";
    }

    /// <summary>A command on the Data Link tab.</summary>
    public partial class LinkAction : ObservableObject
    {
        public string Key { get; set; }
        public string Title { get; set; }
        public string Icon { get; set; } = "▸";
        public string Description { get; set; }
        public string Group { get; set; }
        public bool NeedsLink { get; set; } = true;   // requires a selected link
        public bool Destructive { get; set; }
        public bool HasText { get; set; }
        public string TextLabel { get; set; }
        public bool HasChoice { get; set; }
        public string ChoiceLabel { get; set; }
        public List<KeyValuePair<string, string>> Choices { get; set; } = new();
        /// <summary>
        /// True when the action takes a text input, a choice input, or both.
        /// </summary>
        public bool HasInputs => HasText || HasChoice;
        /// <summary>
        /// Glyph and Label are recomputed from Key, Group and Title on each read.
        /// </summary>
        public string Glyph => Glyphs.For(Key, Group);
        public string Label => Glyphs.Label(Key, Title);
        [ObservableProperty] private string _text;
        [ObservableProperty] private KeyValuePair<string, string> _choice;
        [ObservableProperty] private bool _isEnabled = true;
        [ObservableProperty] private string _hint;
        [ObservableProperty] private string _result;
        [ObservableProperty] private bool _isRunning;
        /// <summary>
        /// The delegate takes the LinkAction itself as its argument, so it can read Text and Choice
        /// and write Result.
        /// </summary>
        public Action<LinkAction>? Invoke { get; set; }
        public ICommand? RunCommand { get; set; }
    }
}
