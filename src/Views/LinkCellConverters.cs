/*
 * WPF converters turn a LinkCell's State into the text, background and text colour of a grid cell.
 * State names are matched as exact strings. Brushes are looked up by key in a ResourceDictionary
 * set on each converter, falling back to transparent or black when the dictionary or the key is
 * absent.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using RevitElementHub.Services;

namespace RevitElementHub.Views
{
    // the text of a link cell: one side of it, or both sides read together
    public sealed class LinkCellTextConverter : IMultiValueConverter
    {
        public object Convert(object[] v, Type t, object p, CultureInfo c)
        {
            // v[0] is the cell and v[1] is the side to show. A missing second value means both
            // sides. A second value that is not a string becomes null, which also falls through to
            // the combined text.
            var cell = v.Length > 0 ? v[0] as LinkCell : null;
            var side = v.Length > 1 ? v[1] as string : "both";
            if (cell == null) return "";

            // A single side is blank when that side has nothing: no source row for the source
            // side, or no Revit element for the revit side.
            if (side == "source") return cell.State == "norow" ? "" : cell.Source;
            if (side == "revit") return cell.State == "noelement" ? "" : cell.Revit;

            // The combined text shows the direction of a change, with ∅ for an empty side. For
            // example, a push from "A" onto an empty Revit value reads "A  →  ∅".
            switch (cell.State)
            {
                case "same": return cell.Source;
                case "norow": return cell.Revit.Length == 0 ? "" : "· " + cell.Revit;
                case "noelement": return cell.Source;
                case "unmapped": return cell.Source;
                case "noparam": return cell.Source;
                case "push": return cell.Source + "  →  " + (cell.Revit.Length == 0 ? "∅" : cell.Revit);
                case "pull": return (cell.Source.Length == 0 ? "∅" : cell.Source) + "  ←  " + cell.Revit;
                case "readonly": return (cell.Source.Length == 0 ? "∅" : cell.Source) + "  ←  " + cell.Revit;
                case "invalid": return cell.Source + "  ✗";
                default:
                    // Any other state, such as differs or conflict, shows both values side by side
                    // with ≠ between them.
                    return (cell.Source.Length == 0 ? "∅" : cell.Source) + "  ≠  " + (cell.Revit.Length == 0 ? "∅" : cell.Revit);
            }
        }

        public object[] ConvertBack(object v, Type[] t, object p, CultureInfo c)
        {
            throw new NotSupportedException();
        }
    }

    // the background of a link cell, by what would happen to it
    public sealed class LinkCellBrushConverter : IValueConverter
    {
        public ResourceDictionary Resources { get; set; }

        private Brush BrushFor(string key)
        {
            // A missing dictionary or key gives a transparent background.
            if (Resources == null || !Resources.Contains(key)) return Brushes.Transparent;
            return Resources[key] as Brush;
        }

        public object Convert(object v, Type t, object p, CultureInfo c)
        {
            // A null cell, or a state not listed here such as same, gets no background.
            switch ((v as LinkCell)?.State)
            {
                case "push": return BrushFor("AccentSubtleBrush");
                case "pull":
                case "readonly": return BrushFor("InfoSubtleBrush");
                case "differs": return BrushFor("Surface3Brush");
                case "conflict": return BrushFor("WarningSubtleBrush");
                case "invalid": return BrushFor("ErrorSubtleBrush");
                default: return Brushes.Transparent;
            }
        }

        public object ConvertBack(object v, Type t, object p, CultureInfo c)
        {
            throw new NotSupportedException();
        }
    }

    // the text colour of a link cell: quiet where nothing applies, red where the value will not take
    public sealed class LinkCellForegroundConverter : IValueConverter
    {
        public ResourceDictionary Resources { get; set; }

        public object Convert(object v, Type t, object p, CultureInfo c)
        {
            var state = (v as LinkCell)?.State;
            // Cells with nothing to compare are greyed, invalid ones are red, and all others use
            // the plain text colour.
            var key = state == "unmapped" || state == "norow" || state == "noparam" ? "TextTertiaryBrush"
                    : state == "invalid" ? "ErrorBrush"
                    : "TextBrush";
            if (Resources == null || !Resources.Contains(key)) return Brushes.Black;
            return Resources[key];
        }

        public object ConvertBack(object v, Type t, object p, CultureInfo c)
        {
            throw new NotSupportedException();
        }
    }
}
