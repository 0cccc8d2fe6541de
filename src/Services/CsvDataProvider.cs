/*
 * Reads and rewrites a single comma-separated file as one table: the first line gives the column
 * names and each later non-blank line is a row. Every public method reopens the file at the stored
 * path on each call, so nothing is cached between calls, and the file work runs on the thread
 * pool. Reading and updating share ParseCsvLine to split a line and Headers to name columns, so a
 * header's list position matches its field position. Writes go through EscapeCsvField and replace
 * the whole file.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Threading.Tasks;
using System.Text;

namespace RevitElementHub.Services;

public class CsvDataProvider : IDataProvider
{
    private readonly string _filePath;

    public string Name => "CSV File";

    public CsvDataProvider(string filePath)
    {
        _filePath = filePath;
    }

    /// <summary>
    /// Returns one fixed name whatever the file holds, and the tableName arguments of the other
    /// methods are not used by this class.
    /// </summary>
    public Task<List<string>> GetTableNamesAsync()
    {
        // CSV files don't have table names
        return Task.FromResult(new List<string> { "CSV File" });
    }

    public async Task<List<string>> GetColumnNamesAsync(string tableName)
    {
        return await Task.Run(() =>
        {
            if (!File.Exists(_filePath)) return new List<string>();

            using var reader = new StreamReader(_filePath);
            var headerLine = reader.ReadLine();
            // A missing or empty first line yields no columns, while a whitespace-only first line
            // is still parsed and gives one field.
            if (string.IsNullOrEmpty(headerLine)) return new List<string>();

            // Simple CSV parsing - splits by comma but handles quoted fields
            // A blank or repeated header gets a unique name, so the list position is the field position.
            return Headers(ParseCsvLine(headerLine));
        });
    }

    public async Task<List<Dictionary<string, string>>> GetDataAsync(string tableName, int maxRows = 100)
    {
        return await Task.Run(() =>
        {
            var results = new List<Dictionary<string, string>>();
            if (!File.Exists(_filePath)) return results;

            using var reader = new StreamReader(_filePath);
            var headerLine = reader.ReadLine();
            if (string.IsNullOrEmpty(headerLine)) return results;

            var headers = Headers(ParseCsvLine(headerLine));

            int rowCount = 0;
            string? line;
            // Blank or whitespace-only lines are skipped before counting, so maxRows limits real
            // rows: with maxRows 100, at most 100 non-blank data lines are returned, and a maxRows
            // of zero or less returns none.
            while ((line = reader.ReadLine()) != null && rowCount < maxRows)
            {
                if (string.IsNullOrWhiteSpace(line)) continue;

                var values = ParseCsvLine(line);
                var rowDict = new Dictionary<string, string>();

                for (int i = 0; i < headers.Count; i++)
                {
                    string value = i < values.Count ? values[i].Trim().Trim('"') : "";
                    rowDict[headers[i]] = value;
                }

                results.Add(rowDict);
                rowCount++;
            }

            return results;
        });
    }

    public async Task<bool> UpdateDataAsync(string tableName, List<Dictionary<string, string>> updates, string keyColumn)
    {
        return await Task.Run(() =>
        {
            try
            {
                // Read existing CSV
                if (!File.Exists(_filePath)) return false;

                var lines = File.ReadAllLines(_filePath).ToList();
                // A file with only a header line, or no lines at all, reports false and nothing is
                // written.
                if (lines.Count < 2) return false;

                var headers = Headers(ParseCsvLine(lines[0]));

                int keyColumnIndex = headers.IndexOf(keyColumn);
                if (keyColumnIndex < 0) return false;

                // Process updates
                foreach (var update in updates)
                {
                    if (!update.ContainsKey(keyColumn)) continue;

                    string keyValue = update[keyColumn];

                    // Find matching row
                    for (int i = 1; i < lines.Count; i++)
                    {
                        // Rows are parsed again for each update, and only the first row whose
                        // trimmed, unquoted key text equals the update's key exactly is changed.
                        var rowValues = ParseCsvLine(lines[i])
                            .Select(v => v.Trim().Trim('"'))
                            .ToList();

                        if (keyColumnIndex < rowValues.Count && rowValues[keyColumnIndex] == keyValue)
                        {
                            // Update this row
                            var newValues = rowValues.ToList();

                            foreach (var kvp in update)
                            {
                                if (kvp.Key == keyColumn) continue;

                                int columnIndex = headers.IndexOf(kvp.Key);
                                // A column is set only if its header exists and the row already
                                // has a value at that position, so unknown keys and short rows
                                // leave the row's width unchanged.
                                if (columnIndex >= 0 && columnIndex < newValues.Count)
                                {
                                    newValues[columnIndex] = kvp.Value;
                                }
                            }

                            // The changed row is rebuilt from its trimmed, unquoted values and
                            // escaped again, while every other line keeps its exact original text.
                            lines[i] = string.Join(",", newValues.Select(v => EscapeCsvField(v)));
                            break;
                        }
                    }
                }

                // Write back to file
                File.WriteAllLines(_filePath, lines);
                // The result is true once the file is rewritten, even when no update matched a
                // row, and any exception from reading or writing becomes false in the catch.
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        });
    }

    /// <summary>
    /// Splits one physical line at commas outside double quotes: a quote toggles quoting, and a
    /// doubled quote inside quotes yields one literal quote. Tracing a,"b,c","""" gives three
    /// fields: a, then b,c, then a single quote character. Quote marks are not kept, a line with no
    /// comma gives one field, and the quoting state does not carry over to the next line.
    /// </summary>
    private static List<string> ParseCsvLine(string line)
    {
        var result = new List<string>();
        bool inQuotes = false;
        var currentField = new StringBuilder();

        for (int i = 0; i < line.Length; i++)
        {
            char c = line[i];

            if (c == '"')
            {
                if (inQuotes && i + 1 < line.Length && line[i + 1] == '"')
                {
                    currentField.Append('"');
                    i++;
                }
                else
                {
                    inQuotes = !inQuotes;
                }
            }
            else if (c == ',' && !inQuotes)
            {
                result.Add(currentField.ToString());
                currentField.Clear();
            }
            else
            {
                currentField.Append(c);
            }
        }

        // The last field has no trailing comma, so it is added after the loop, and an empty line
        // still yields one empty field.
        result.Add(currentField.ToString());
        return result;
    }

    /// <summary>
    /// Trims each raw field and strips its surrounding quotes, then passes it to
    /// LinkCompat.UniqueHeader with its 1-based position and the names chosen so far.
    /// </summary>
    private static List<string> Headers(List<string> fields)
    {
        var headers = new List<string>();
        for (int i = 0; i < fields.Count; i++)
            headers.Add(LinkCompat.UniqueHeader(fields[i].Trim().Trim('"'), i + 1, headers));
        return headers;
    }

    /// <summary>
    /// Quotes a field only when it holds a comma, quote or newline, doubling any inner quotes: say
    /// "hi" becomes "say ""hi""", while plain text is returned as it is.
    /// </summary>
    private static string EscapeCsvField(string field)
    {
        if (field.Contains(",") || field.Contains("\"") || field.Contains("\n"))
        {
            return "\"" + field.Replace("\"", "\"\"") + "\"";
        }
        return field;
    }

    /// <summary>
    /// Sets one column across all data rows from values, looked up by the text in rowKeyColumn, and
    /// rewrites every data line. Example: with headers Id,Name and no Status column, the header
    /// becomes Id,Name,Status, and the row 7,Door with values {7: Done} becomes 7,Door,Done, while
    /// rows whose key is not in values get an empty Status.
    /// </summary>
    public async Task<bool> WriteColumnToSourceAsync(string tableName, string rowKeyColumn,
        string columnName, Dictionary<string, string> values)
    {
        return await Task.Run(() =>
        {
            try
            {
                if (!File.Exists(_filePath)) return false;
                var lines = File.ReadAllLines(_filePath).ToList();
                if (lines.Count < 2) return false;
                var headers = Headers(ParseCsvLine(lines[0]));
                int keyColumnIndex = headers.IndexOf(rowKeyColumn);
                if (keyColumnIndex < 0) return false;
                int colIdx = headers.IndexOf(columnName);
                // A missing target column is added, escaped, to the end of the header line.
                if (colIdx < 0) { headers.Add(columnName); colIdx = headers.Count - 1; lines[0] += "," + EscapeCsvField(columnName); }
                for (int i = 1; i < lines.Count; i++)
                {
                    // Each row is parsed, trimmed and unquoted, then padded with empty fields up
                    // to the target column, so the assignment below stays in range and every
                    // rewritten line is at least that wide.
                    var parts = ParseCsvLine(lines[i]).Select(v => v.Trim().Trim('"')).ToList();
                    while (parts.Count <= colIdx) parts.Add("");
                    // The key lookup uses the dictionary's own comparer, and rows whose key is not
                    // found keep their current value in the target column.
                    if (keyColumnIndex < parts.Count && values.TryGetValue(parts[keyColumnIndex], out var v)) parts[colIdx] = v;
                    lines[i] = string.Join(",", parts.Select(EscapeCsvField));
                }
                File.WriteAllLines(_filePath, lines);
                return true;
            }
            catch (Exception) { return false; }
        });
    }
}
