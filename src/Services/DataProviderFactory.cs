/*
 * Picks the provider for a source: a File path ending in .csv, in any letter case, gets the CSV
 * provider, any other file path gets the Excel provider, and GoogleSheet passes the string on as
 * its identifier; other types throw.
 */
using System;
using RevitElementHub.Models;

namespace RevitElementHub.Services;

public static class DataProviderFactory
{
    public static IDataProvider GetProvider(DataSourceType type, string pathOrId)
    {
        switch (type)
        {
            case DataSourceType.File:
                if (pathOrId.EndsWith(".csv", StringComparison.OrdinalIgnoreCase))
                    return new CsvDataProvider(pathOrId);
                return new ExcelDataProvider(pathOrId);
            case DataSourceType.GoogleSheet:
                return new GoogleSheetsDataProvider(pathOrId);
            default:
                throw new ArgumentException($"Unsupported source type: {type}");
        }
    }
}
