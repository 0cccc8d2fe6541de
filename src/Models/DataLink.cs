using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json.Serialization;

namespace RevitElementHub.Models
{
    /// <summary>All stored links of a model: the sources and the links that bind them to targets.</summary>
    public class DataLinkStorage
    {
        public List<DataLinkDefinition> Definitions { get; set; } = new List<DataLinkDefinition>();
        public List<DataLinkInstance> Instances { get; set; } = new List<DataLinkInstance>();
    }

    /// <summary>A source: a workbook or CSV file by path, or a Google Sheet by id, and its sheet (tab).</summary>
    public class DataLinkDefinition
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Code { get; set; }
        public DataSourceType SourceType { get; set; }
        public string FilePath { get; set; }
        public string GoogleSheetId { get; set; }
        public string SheetName { get; set; }
        public DateTime LastModified { get; set; }

        [JsonIgnore]
        public string FileName => SourceType == DataSourceType.GoogleSheet
            ? GoogleSheetId : Path.GetFileName(FilePath ?? "");
    }

    /// <summary>One link of a source to a category or a key schedule: key, mappings, direction and last sync.</summary>
    public class DataLinkInstance
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public Guid DefinitionId { get; set; }
        public string Code { get; set; }
        public string Name { get; set; }
        /// <summary>"Category" or "KeySchedule".</summary>
        public string TargetType { get; set; } = "Category";
        public string TargetName { get; set; }
        public string TargetUniqueId { get; set; }
        public string TargetCategory { get; set; }
        public string ExcelKeyColumn { get; set; }
        public string RevitKeyParameter { get; set; }
        public SyncDirection SyncDirection { get; set; } = SyncDirection.Bidirectional;
        public List<ColumnMapping> Mappings { get; set; } = new List<ColumnMapping>();
        public DateTime? LastSync { get; set; }
        /// <summary>The values both sides held at the last sync: key → source column → value.</summary>
        public Dictionary<string, Dictionary<string, string>> Snapshot { get; set; }
            = new Dictionary<string, Dictionary<string, string>>();
    }

    /// <summary>A source column mapped to a Revit parameter.</summary>
    public class ColumnMapping
    {
        public string ExcelColumn { get; set; }
        public string RevitParameter { get; set; }
        public bool IsEnabled { get; set; } = true;
        public double Confidence { get; set; }

        public bool IsValid() => !string.IsNullOrEmpty(ExcelColumn) && !string.IsNullOrEmpty(RevitParameter);
    }
}
