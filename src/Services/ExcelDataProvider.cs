/*
 * Reads and writes the worksheets of a workbook file through ClosedXML, treating each sheet as a
 * table whose row 1 holds the column names and whose later rows hold data. Every public call opens
 * the workbook afresh through OpenWorkbookSafe, which retries through the Open XML SDK with
 * autofilters removed when loading fails on them. The data and write methods take header names
 * from GetColumnNamesAsync and block on its result, so header naming and column numbering match
 * between reading and writing. Writes save back to the stored path and report failure as false.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ClosedXML.Excel;
using DocumentFormat.OpenXml.Packaging;

namespace RevitElementHub.Services;

public class ExcelDataProvider : IDataProvider
{
    private readonly string _filePath;

    public string Name => "Excel File";

    public ExcelDataProvider(string filePath)
    {
        _filePath = filePath;
    }

    /// <summary>
    /// Opens the workbook; only an exception whose message contains the lowercase text autofilter
    /// or overlap triggers the retry, and any other error propagates to the caller.
    /// </summary>
    private XLWorkbook OpenWorkbookSafe()
    {
        try
        {
            return new XLWorkbook(_filePath);
        }
        catch (Exception ex) when (ex.Message.Contains("autofilter") || ex.Message.Contains("overlap"))
        {
            // Retry on a temporary copy with the autofilters stripped
            string tempPath = Path.Combine(Path.GetTempPath(), $"dalreren_{Guid.NewGuid()}{Path.GetExtension(_filePath)}");
            try
            {
                File.Copy(_filePath, tempPath, true);
                using (var doc = SpreadsheetDocument.Open(tempPath, true))
                {
                    // In the copy, the first AutoFilter found in each worksheet is removed and
                    // that part is saved, while sheets without one are left as they are.
                    foreach (var wsPart in doc.WorkbookPart.WorksheetParts)
                    {
                        var filter = wsPart.Worksheet.Descendants<DocumentFormat.OpenXml.Spreadsheet.AutoFilter>().FirstOrDefault();
                        if (filter != null)
                        {
                            filter.Remove();
                            wsPart.Worksheet.Save();
                        }
                    }
                    doc.Save();
                }
                // Read into memory so the temporary copy can go at once; saves go to the stored path.
                var bytes = File.ReadAllBytes(tempPath);
                File.Delete(tempPath);
                return new XLWorkbook(new MemoryStream(bytes));
            }
            catch (Exception)
            {
                // Cleanup is best effort: an error while deleting the copy is swallowed, so the
                // thrown exception carries the first load error's message and that error as its
                // inner exception.
                try
                {
                    if (File.Exists(tempPath)) File.Delete(tempPath);
                }
                catch { }
                throw new Exception("Cannot open Excel file. Original error: " + ex.Message, ex);
            }
        }
    }

    /// <summary>
    /// Lists every sheet name in workbook order; a missing file gives an empty list, while a
    /// workbook that cannot be opened throws.
    /// </summary>
    public async Task<List<string>> GetTableNamesAsync()
    {
        return await Task.Run(() =>
        {
            if (!File.Exists(_filePath)) return new List<string>();
            using var workbook = OpenWorkbookSafe();
            return workbook.Worksheets.Select(ws => ws.Name).ToList();
        });
    }

    public async Task<List<string>> GetColumnNamesAsync(string tableName)
    {
        return await Task.Run(() =>
        {
            if (!File.Exists(_filePath)) return new List<string>();
            using var workbook = OpenWorkbookSafe();
            IXLWorksheet? sheet;
            // An empty name, or one that matches no sheet when compared without regard to case,
            // falls back to the first worksheet, so the columns returned can belong to a sheet
            // other than the one named.
            if (string.IsNullOrEmpty(tableName))
            {
                sheet = workbook.Worksheets.FirstOrDefault();
            }
            else
            {
                sheet = workbook.Worksheets.FirstOrDefault(ws =>
                    string.Equals(ws.Name, tableName, StringComparison.OrdinalIgnoreCase));
                if (sheet == null)
                    sheet = workbook.Worksheets.FirstOrDefault();
            }
            if (sheet == null) return new List<string>();
            if (sheet.FirstRowUsed() == null) return new List<string>();

            var cols = new List<string>();
            // The width comes from the last used column anywhere in the sheet, not just row 1: if
            // data reaches column E while row 1 stops at C, five names are returned.
            int lastColumn = sheet.LastColumnUsed()?.ColumnNumber() ?? 0;
            for (int col = 1; col <= lastColumn; col++)
            {
                // Header names come from row 1 only, one per column: a blank or repeated header
                // gets a unique name, so the list position is the column number.
                cols.Add(LinkCompat.UniqueHeader(sheet.Cell(1, col).GetValue<string>(), col, cols));
            }
            return cols;
        });
    }

    public async Task<List<Dictionary<string, string>>> GetDataAsync(string tableName, int maxRows = 100)
    {
        return await Task.Run(() =>
        {
            var results = new List<Dictionary<string, string>>();
            if (!File.Exists(_filePath)) return results;
            using (var workbook = OpenWorkbookSafe())
            {
                IXLWorksheet? sheet;
                if (string.IsNullOrEmpty(tableName))
                {
                    sheet = workbook.Worksheets.FirstOrDefault();
                }
                else
                {
                    sheet = workbook.Worksheets.FirstOrDefault(ws =>
                        string.Equals(ws.Name, tableName, StringComparison.OrdinalIgnoreCase));
                    if (sheet == null)
                        sheet = workbook.Worksheets.FirstOrDefault();
                }
                if (sheet == null) return results;

                // Headers are read by opening the file again through GetColumnNamesAsync for the
                // resolved sheet name and waiting on the result on this worker thread.
                var headers = GetColumnNamesAsync(sheet.Name).Result;
                if (!headers.Any()) return results;

                // Row 1 is the header, so the last data row is capped at maxRows + 1: with maxRows
                // 100 and data down to row 250, rows 2 to 101 give 100 rows. Blank rows within
                // that range are still returned, with every value empty.
                int lastRow = Math.Min(sheet.LastRowUsed()?.RowNumber() ?? 0, maxRows + 1);
                for (int row = 2; row <= lastRow; row++)
                {
                    var dict = new Dictionary<string, string>();
                    // Columns are matched by position, so headers[col - 1] names column col, and
                    // each cell's text is trimmed.
                    for (int col = 1; col <= headers.Count; col++)
                        dict[headers[col - 1]] = sheet.Cell(row, col).GetValue<string>()?.Trim() ?? string.Empty;
                    results.Add(dict);
                }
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
                if (!File.Exists(_filePath)) return false;
                using var workbook = OpenWorkbookSafe();
                // This lookup has no fallback to the first sheet, and a sheet that cannot be found
                // raises an exception, which the catch turns into false.
                var sheet = workbook.Worksheet(tableName);
                var headers = GetColumnNamesAsync(tableName).Result;
                // IndexOf returns -1 for a missing key column, so adding 1 makes 0 the not-found
                // value and otherwise gives the 1-based column number.
                int keyCol = headers.IndexOf(keyColumn) + 1;
                if (keyCol == 0) return false;

                // lastRow is taken once before any update, and the writes below only change cells
                // in rows already in that range, so the range stays valid.
                int lastRow = sheet.LastRowUsed()?.RowNumber() ?? 0;
                foreach (var update in updates)
                {
                    // Updates without the key column are skipped. For the rest, only the first row
                    // whose key text, trimmed as GetDataAsync reads it, matches exactly is changed, and keys not in the
                    // headers are ignored.
                    if (!update.ContainsKey(keyColumn)) continue;
                    string keyValue = update[keyColumn];
                    for (int row = 2; row <= lastRow; row++)
                    {
                        if (sheet.Cell(row, keyCol).GetValue<string>().Trim() == keyValue)
                        {
                            foreach (var kvp in update)
                            {
                                if (kvp.Key == keyColumn) continue;
                                int col = headers.IndexOf(kvp.Key) + 1;
                                if (col > 0)
                                    sheet.Cell(row, col).Value = kvp.Value;
                            }
                            break;
                        }
                    }
                }
                // Any failure, including a failed save, is reported as false rather than thrown.
                // Saved to the stored path, also when the workbook was read from a temporary copy.
                workbook.SaveAs(_filePath);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        });
    }

    /// <summary>
    /// Writes a single named column to the source Excel file, keyed by a row key column.
    /// </summary>
    public async Task<bool> WriteColumnToSourceAsync(string tableName, string rowKeyColumn,
        string columnName, Dictionary<string, string> values)
    {
        return await Task.Run(() =>
        {
            try
            {
                if (!File.Exists(_filePath)) return false;
                using var workbook = OpenWorkbookSafe();
                var sheet = workbook.Worksheet(tableName);
                int lastColumn = sheet.LastColumnUsed()?.ColumnNumber() ?? 0;
                int lastRow = sheet.LastRowUsed()?.RowNumber() ?? 0;
                // A sheet with no used cells, or with no row below the header, reports false
                // without saving.
                if (lastColumn == 0 || lastRow < 2) return false;

                var headers = GetColumnNamesAsync(sheet.Name).Result;
                int colIdx = headers.IndexOf(columnName) + 1;
                // An unknown target column gets a new header just right of the last used column,
                // so no existing cell in row 1 is overwritten.
                if (colIdx == 0)
                {
                    colIdx = lastColumn + 1;
                    sheet.Cell(1, colIdx).Value = columnName;
                }

                // The key is searched among the old headers, so the column just appended can
                // never be taken as the key.
                int keyCol = headers.IndexOf(rowKeyColumn) + 1;
                // Returning here skips SaveAs, so a header just added to the in-memory sheet is
                // not kept in the file.
                if (keyCol == 0) return false;

                for (int row = 2; row <= lastRow; row++)
                {
                    // The key is the raw cell text, not trimmed as in UpdateDataAsync, and rows
                    // whose key is absent from values keep their current cell.
                    string key = sheet.Cell(row, keyCol).GetValue<string>();
                    if (values.ContainsKey(key))
                        sheet.Cell(row, colIdx).Value = values[key];
                }
                // The whole workbook is saved to the stored path, and any exception up to here,
                // including a failed save, is returned as false.
                workbook.SaveAs(_filePath);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        });
    }
}
