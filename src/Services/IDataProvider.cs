/*
 * Contract for a tabular data source. It lists tables and their columns, reads rows as
 * column-to-value dictionaries (at most 100 unless maxRows says otherwise), and writes back either
 * whole rows matched on a key column or a single column keyed by row. Every member is
 * asynchronous.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace RevitElementHub.Services
{
    public interface IDataProvider
    {
        string Name { get; }

        Task<List<string>> GetTableNamesAsync();
        Task<List<string>> GetColumnNamesAsync(string tableName);
        Task<List<Dictionary<string, string>>> GetDataAsync(string tableName, int maxRows = 100);
        Task<bool> UpdateDataAsync(
            string tableName,
            List<Dictionary<string, string>> updates,
            string keyColumn);
        // Write one column to a source by row key.
        Task<bool> WriteColumnToSourceAsync(string tableName, string rowKeyColumn, string columnName, Dictionary<string, string> values);
    }
}
