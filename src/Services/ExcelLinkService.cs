/*
 * Keeps spreadsheet and Google Sheet link definitions, and the element links bound to them, as one
 * JSON string in a Revit extensible-storage entity on a DataStorage element of the model. Each
 * public change loads the whole container, edits it in memory and writes all of it back in its own
 * transaction, so separate calls never share unsaved state. Definitions get "SRC-" codes and link
 * instances get "LNK-" codes, numbered after the highest number already in use. If the stored text
 * can't be read, the load returns an empty container and sets a flag that makes any following save
 * throw, so the stored text stays as it was.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using RevitElementHub.Models;

namespace RevitElementHub.Services
{
    public class ExcelLinkService
    {
        private readonly Document _doc;
        // Set by a load that found stored links it could not read, so no save writes over them.
        private bool _unreadable;
        /// <summary>
        /// The schema is found by this fixed identity in every session and model, so changing it
        /// would hide all links already stored under it from Lookup and GetEntity.
        /// </summary>
        private static readonly Guid SchemaGuid = new Guid("A1B2C3D4-E5F6-4A5B-8C9D-0E1F2A3B4C5D");
        private const string SchemaName = "ExcelLinkStorage";
        /// <summary>
        /// Names the single string field that holds the serialized container, and must match the
        /// field added when the schema is built.
        /// </summary>
        private const string LinksFieldName = "ExcelLinks";

        public ExcelLinkService(Document doc)
        {
            _doc = doc;
        }

        public DataLinkStorage GetLinkData()
        {
            return LoadContainerFromDocument();
        }

        /// <summary>
        /// When sheet is null, any entry with a matching source and path is reused whatever its
        /// sheet name, and a new entry keeps SheetName null.
        /// </summary>
        public DataLinkDefinition CreateDefinition(string path, DataSourceType sourceType = DataSourceType.File, string sheet = null)
        {
            LogDebug("CreateDefinition called");
            var container = LoadContainerFromDocument();
            LogDebug($"Loaded container. Defs: {container.Definitions.Count}");
            
            // Check if exists
            DataLinkDefinition? existing = null;
            if (sourceType == DataSourceType.File)
            {
                // Paths match ignoring case, so the same file and tab in different casing returns
                // the existing entry.
                existing = container.Definitions.FirstOrDefault(d => d.SourceType == sourceType && d.FilePath.Equals(path, StringComparison.OrdinalIgnoreCase) && (sheet == null || d.SheetName == sheet));
            }
            else // GoogleSheet
            {
                 // Google sources are matched on the ID exactly, so here casing counts.
                 existing = container.Definitions.FirstOrDefault(d => d.SourceType == sourceType && d.GoogleSheetId == path && (sheet == null || d.SheetName == sheet));
            }

            if (existing != null) return existing;

            // Generate Code
            int nextId = NextCodeNumber(container.Definitions.Select(d => d.Code), "SRC-");
            var def = new DataLinkDefinition
            {
                Code = $"SRC-{nextId:D3}",
                LastModified = DateTime.Now,
                SourceType = sourceType,
                SheetName = sheet
            };

            if (sourceType == DataSourceType.File)
            {
                def.FilePath = path;
            }
            else
            {
                def.GoogleSheetId = path; 
                // The Google ID is also copied into FilePath, so code that reads only FilePath
                // still sees a value.
                def.FilePath = path;
            }

            LogDebug($"Adding definition. New count: {container.Definitions.Count + 1}");
            container.Definitions.Add(def);
            SaveContainerToDocument(container);
            
            return def;
        }

        public void AddDefinition(DataLinkDefinition def)
        {
            var container = LoadContainerFromDocument();
            // Duplicates are detected by Id alone, so the same path added twice under two Ids
            // gives two entries.
            if (container.Definitions.Any(d => d.Id == def.Id)) return; // Already exists

            // A caller-supplied code is kept as given and is not checked against existing codes.
            if (string.IsNullOrEmpty(def.Code))
            {
                int nextId = NextCodeNumber(container.Definitions.Select(d => d.Code), "SRC-");
                def.Code = $"SRC-{nextId:D3}";
            }

            container.Definitions.Add(def);
            SaveContainerToDocument(container);
        }

        /// <summary>
        /// Name starts out equal to targetName, and the stored code comes from the highest existing
        /// "LNK-" number, not from the count of instances.
        /// </summary>
        public DataLinkInstance CreateInstance(Guid defId, string targetName, string targetUniqueId, string targetCategory)
        {
            var container = LoadContainerFromDocument();
            int nextId = NextCodeNumber(container.Instances.Select(i => i.Code), "LNK-");
            var inst = new DataLinkInstance
            {
                DefinitionId = defId,
                Code = $"LNK-{nextId:D3}",
                TargetName = targetName,
                TargetUniqueId = targetUniqueId,
                TargetCategory = targetCategory,
                Name = targetName
            };

            container.Instances.Add(inst);
            SaveContainerToDocument(container);
            return inst;
        }

        public bool DeleteInstance(Guid instanceId)
        {
             var container = LoadContainerFromDocument();
             var inst = container.Instances.FirstOrDefault(i => i.Id == instanceId);
             if (inst == null) return false;
             
             container.Instances.Remove(inst);
             SaveContainerToDocument(container);
             return true;
        }
        
        public bool DeleteDefinition(Guid defId)
        {
            var container = LoadContainerFromDocument();
            var def = container.Definitions.FirstOrDefault(d => d.Id == defId);
            if (def == null) return false;
            
            // Delete all instances bound to this definition
            container.Instances.RemoveAll(i => i.DefinitionId == defId);
            
            container.Definitions.Remove(def);
            SaveContainerToDocument(container);
            return true;
        }

        /// <summary>
        /// The stored instance with the same Id is replaced as a whole object. When no Id matches,
        /// nothing is saved and the call returns silently.
        /// </summary>
        public void UpdateInstance(DataLinkInstance instance)
        {
            var container = LoadContainerFromDocument();
            var index = container.Instances.FindIndex(i => i.Id == instance.Id);
            if (index >= 0)
            {
                container.Instances[index] = instance;
                SaveContainerToDocument(container);
            }
        }

        /// <summary>
        /// Works like UpdateInstance: a whole-object replace by Id, and nothing is saved when no Id
        /// matches.
        /// </summary>
        public void UpdateDefinition(DataLinkDefinition definition)
        {
            var container = LoadContainerFromDocument();
            var index = container.Definitions.FindIndex(d => d.Id == definition.Id);
            if (index >= 0)
            {
                container.Definitions[index] = definition;
                SaveContainerToDocument(container);
            }
        }

        private DataLinkStorage LoadContainerFromDocument()
        {
            // The flag is cleared at the start of every load, so only the most recent load decides
            // whether saves are blocked.
            _unreadable = false;
            try
            {
                var schema = GetOrCreateSchema();
                var dataStorage = GetDataStorage();
                if (dataStorage == null) 
                {
                    LogDebug("LoadContainer: DataStorage is null");
                    // A model that has never saved links has no matching DataStorage, and an empty
                    // container is returned as normal, not as a failure.
                    return new DataLinkStorage();
                }

                var entity = dataStorage.GetEntity(schema);
                if (!entity.IsValid())
                {
                    LogDebug("LoadContainer: Entity is invalid");
                    return new DataLinkStorage();
                }

                var json = entity.Get<string>(LinksFieldName);
                LogDebug($"LoadContainer: JSON length: {json?.Length ?? 0}");
                if (string.IsNullOrEmpty(json)) return new DataLinkStorage();

                DataLinkStorage? container = null;
                try
                {
                    container = JsonSerializer.Deserialize<DataLinkStorage>(json);
                }
                catch (Exception ex)
                {
                    // Log Error to File
                    string logPath = Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.Desktop), 
                        "RevitElementHub_Debug.txt");
                    // Written outside the inner try, so if this log write fails, the outer catch
                    // still marks the data unreadable and returns empty.
                    File.AppendAllText(logPath, $"{DateTime.Now}: Deserialize Error: {ex.Message}\nJSON: {json}\nStack: {ex.StackTrace}\n\n");
                    
                    // Return empty to prevent crash; the stored text stays, as no save overwrites it
                    _unreadable = true;
                    return new DataLinkStorage();
                }
                
                if (container == null) return new DataLinkStorage();

                // Migration: Ensure Codes exist
                bool changed = false;
                for (int i = 0; i < container.Definitions.Count; i++)
                {
                    if (string.IsNullOrEmpty(container.Definitions[i].Code))
                    {
                        // Missing codes come from list position, not from other codes. For
                        // example, a third definition with no code becomes "SRC-003", whatever
                        // codes the other entries hold.
                        container.Definitions[i].Code = $"SRC-{i + 1:D3}";
                        changed = true;
                    }
                }
                for (int i = 0; i < container.Instances.Count; i++)
                {
                    if (string.IsNullOrEmpty(container.Instances[i].Code))
                    {
                        container.Instances[i].Code = $"LNK-{i + 1:D3}";
                        changed = true;
                    }
                }

                if (changed)
                {
                    // Writing back keeps the filled codes for later loads. It opens its own
                    // transaction from inside a load, and any failure there ends in the outer
                    // catch and an empty result that no save writes over the stored links.
                    SaveContainerToDocument(container);
                }

                return container;
            }
            catch (Exception)
            {
                // Any failure reading the schema, element or entity is treated like bad JSON, so
                // later saves refuse to write.
                _unreadable = true;
                return new DataLinkStorage();
            }
        }

        private void SaveContainerToDocument(DataLinkStorage container)
        {
            // This guard needs a load to have run first in the same call. Each public method loads
            // before it saves, so the flag reflects the current stored state.
            if (_unreadable) throw new InvalidOperationException("The links stored in this model can't be read, so they are not overwritten.");
            using (var transaction = new Transaction(_doc, "Save Excel Links"))
            {
                transaction.Start();
                try
                {
                    var schema = GetOrCreateSchema();
                    // Creating a DataStorage element changes the model, which is why this runs
                    // only after the transaction has started.
                    var dataStorage = GetOrCreateDataStorage();

                    var json = JsonSerializer.Serialize(container);
                    LogDebug($"SaveContainer: Serialized JSON length: {json.Length}");
                    // A fresh entity holding the whole JSON replaces whatever entity of this
                    // schema the element already carried, so a save is a full overwrite, not a
                    // merge.
                    var entity = new Autodesk.Revit.DB.ExtensibleStorage.Entity(schema);
                    entity.Set<string>(LinksFieldName, json);
                    dataStorage.SetEntity(entity);

                    transaction.Commit();
                    LogDebug("SaveContainer: Transaction Commited");
                }
                catch
                {
                    // The rollback leaves the model as it was before the save, and the rethrow
                    // lets the calling public method fail and not report success.
                    transaction.RollBack();
                    throw;
                }
            }
        }

        private Schema GetOrCreateSchema()
        {
            // Lookup finds the schema once it has been registered in the session. Otherwise it is
            // built with public read and write access and one string field, and Finish registers
            // it.
            var schema = Schema.Lookup(SchemaGuid);
            if (schema != null) return schema;

            var builder = new SchemaBuilder(SchemaGuid);
            builder.SetSchemaName(SchemaName);
            builder.SetReadAccessLevel(AccessLevel.Public);
            builder.SetWriteAccessLevel(AccessLevel.Public);
            builder.AddSimpleField(LinksFieldName, typeof(string));
            return builder.Finish();
        }

        private DataStorage? GetDataStorage()
        {
            var collector = new FilteredElementCollector(_doc).OfClass(typeof(DataStorage));
            // Returns the first DataStorage element that carries a valid entity of this schema.
            // Other DataStorage elements in the model are passed over.
            foreach (DataStorage ds in collector)
            {
                var schema = GetOrCreateSchema();
                var entity = ds.GetEntity(schema);
                if (entity.IsValid()) return ds;
            }
            return null;
        }

        private DataStorage GetOrCreateDataStorage()
        {
            var ds = GetDataStorage();
            if (ds != null) return ds;
            return DataStorage.Create(_doc);
        }

        /// <summary>
        /// Skips nulls, codes without the exact prefix and suffixes that are not integers. For
        /// example, "SRC-001", "SRC-007" and "SRC-x" give a maximum of 7, so the result is 8. With
        /// no usable codes the result is 1. The D3 format pads only to three digits, so 1000 is
        /// written as "SRC-1000".
        /// </summary>
        private static int NextCodeNumber(IEnumerable<string?> codes, string prefix)
        {
            int max = 0;
            foreach (var code in codes)
            {
                if (code != null && code.StartsWith(prefix, StringComparison.Ordinal)
                    && int.TryParse(code.Substring(prefix.Length), out int n) && n > max)
                {
                    max = n;
                }
            }
            return max + 1;
        }

        /// <summary>
        /// Any error while writing the log is swallowed, so logging can never make a storage
        /// operation fail.
        /// </summary>
        private void LogDebug(string message)
        {
            try
            {
                var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), "RevitDebug.txt");
                File.AppendAllText(path, $"{DateTime.Now:HH:mm:ss} - {message}\n");
            }
            catch { }
        }

        public bool ValidateExcelFile(string path, DataSourceType sourceType = DataSourceType.File)
        {
            // A Google source passes on any non-blank text, and no remote check is made.
            if (sourceType == DataSourceType.GoogleSheet)
            {
                // Basic URL/ID validation
                if (string.IsNullOrWhiteSpace(path)) return false;
                return true;
            }

            if (string.IsNullOrWhiteSpace(path)) return false;
            if (!File.Exists(path)) return false;
            
            try
            {
                // Opening the file for reading is the real test: a file that exists but is locked
                // or access-denied returns false. The stream is closed at once.
                using (var stream = File.OpenRead(path))
                {
                    return true;
                }
            }
            catch { return false; }
        }

        public List<string> GetWorksheets(string excelPath)
        {
             return new List<string> { "Sheet1" };
        }
    }

    internal class ExcelLink
    {
         public Guid LinkId { get; set; }
         public string ExcelFilePath { get; set; }
         /// <summary>
         /// Derived from the path each time it is read. For example, a path ending in
         /// "\Links\Rooms.xlsx" shows "Rooms.xlsx".
         /// </summary>
         public string DisplayName => Path.GetFileName(ExcelFilePath);
         public string TargetCategory { get; set; }
         public List<ColumnMapping> Mappings { get; set; }
         public DateTime LastSync { get; set; }
         public SyncDirection Direction { get; set; }
    }
}
