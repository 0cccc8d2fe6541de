// Stand-in for Revit's API: viewports on sheets and schedule export. A schedule's table is plain data
// set by whoever builds the model.
namespace Autodesk.Revit.DB
{
    public enum ViewportRotation { None, Clockwise, Counterclockwise }

    public partial class Viewport
    {
        ViewportRotation _rotation;
        public ViewportRotation Rotation { get => _rotation; set => Change(_rotation, v => _rotation = v, value); }
    }

    /// <summary>
    /// Revit also defines MultipleRows. This stub has no such option and writes headers on one row.
    /// </summary>
    public enum ExportColumnHeaders { None, OneRow }
    public enum ExportTextQualifier { None, Quote, DoubleQuote }

    public class ViewScheduleExportOptions
    {
        public ExportColumnHeaders ColumnHeaders { get; set; } = ExportColumnHeaders.OneRow;
        public bool Title { get; set; } = true;
        public string FieldDelimiter { get; set; } = "\t";
        public ExportTextQualifier TextQualifier { get; set; } = ExportTextQualifier.DoubleQuote;
    }

    public partial class ViewSchedule
    {
        public bool IsTitleblockRevisionSchedule { get; set; }
        /// <summary>The column headers and the body rows of the table.</summary>
        public List<string> Headers { get; set; } = new();
        public List<List<string>> Rows { get; set; } = new();

        public void Export(string folder, string name, ViewScheduleExportOptions options)
        {
            string q = options.TextQualifier switch { ExportTextQualifier.DoubleQuote => "\"", ExportTextQualifier.Quote => "'", _ => "" };
            string Line(IEnumerable<string> cells) => string.Join(options.FieldDelimiter, cells.Select(c => q + c + q));
            var lines = new List<string>();
            if (options.Title) lines.Add(q + Name + q);
            if (options.ColumnHeaders != ExportColumnHeaders.None) lines.Add(Line(Headers));
            lines.AddRange(Rows.Select(Line));
            File.WriteAllLines(Path.Combine(folder, name), lines);
        }
    }
}
