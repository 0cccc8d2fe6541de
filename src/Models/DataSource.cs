/*
 * Enumerations for linking an external table to Revit. They cover where the data comes from, which
 * validation problems can be reported, how rows pair up, which way values are written, and the
 * state of a link.
 */
using System.Text.Json.Serialization;
using System.Runtime.CompilerServices;

namespace RevitElementHub.Models
{
    public enum DataSourceType
    {
        File,
        GoogleSheet
    }

    public enum ValidationIssueType
    {
        CsvDuplicate,
        RevitDuplicate,
        Unmatched
    }

    public enum SyncStrategy
    {
        OneToOne,
        OneToMany,
        ManyToOne
    }

    public enum SyncDirection
    {
        ToRevit,    // Pull from CSV/Excel/Sheets → write to Revit
        ToExcel,    // Push from Revit → write to CSV/Excel/Sheets
        Bidirectional
    }

    public enum SyncStatus
    {
        NeverSynced,
        InSync,
        NeedsUpdate,
        BrokenLink
    }
}
