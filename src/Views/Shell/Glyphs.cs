/*
 * Maps action keys and group names to icon names, short button captions and WPF vector geometries.
 * For looks up a key first, then a group, and falls back to the play icon. Label does the same key
 * lookup against a separate caption table and otherwise returns the caller's title. Geometry turns
 * an icon name into a Geometry from a resource dictionary whose entries are named "Icon." plus the
 * name. That dictionary can be supplied through UseIcons before first use, or it is loaded lazily
 * from a pack URI on the first call. All tables are static and built once.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace RevitElementHub.Views.Shell;

public static class Glyphs
{
    /// <summary>
    /// Fallback icons per group name, used by For only when the key is null or absent from ByKey.
    /// Lookups use the default case-sensitive comparer, so "find" would not match "Find". Several
    /// groups share a value; for example, MEP, Links and Link all resolve to "link".
    /// </summary>
    private static readonly Dictionary<string, string> ByGroup = new()
    {
        ["Find"] = Search, ["Visibility"] = Eye, ["Protect"] = Pin, ["Fix"] = Repair,
        ["Links"] = Link, ["Remove"] = Delete,
        ["Selection"] = Select, ["Data"] = Edit, ["Rooms"] = Home, ["Walls"] = Library,
        ["Doors & windows"] = Page, ["Floors"] = Apps, ["Views & sheets"] = Document,
        ["Visualization"] = Color, ["Coordination"] = Sync, ["Documentation"] = Tag,
        ["MEP"] = Link, ["Geometry"] = Rotate, ["Model"] = Model,
        ["Link"] = Link, ["Check"] = Validate, ["Sync"] = Sync, ["Map"] = Edit, ["Export"] = Save,
    };

    /// <summary>
    /// Icon name per action key, checked before the group table. The values are the constants
    /// below, which are compile-time literals, so referring to them ahead of their declarations is
    /// fine during static initialization. A few entries use string literals directly, such as "cad"
    /// for both CAD keys. Keys mix plain words, dotted prefixes and a few titles with spaces and
    /// capitals, and all are matched exactly.
    /// </summary>
    private static readonly Dictionary<string, string> ByKey = new()
    {
        ["select"] = Select, ["scan"] = Search, ["isolate"] = View, ["hide"] = Hide, ["unhide"] = Eye,
        ["halftone"] = Brightness, ["back"] = Glyphs.ToBack, ["front"] = Glyphs.ToFront, ["pin"] = Pin, ["unpin"] = Unpin,
        ["workset"] = Folder, ["align"] = MapPin, ["dedupe"] = Duplicates, ["reload"] = Refresh, ["delete"] = Delete, ["purge"] = Clear,
        ["sel.select"] = Select, ["sel.isolate"] = View, ["sel.hide"] = Hide, ["sel.unhide"] = Eye, ["sel.pin"] = Pin, ["sel.unpin"] = Unpin,
        ["sel.delete"] = Delete, ["sel.export"] = Save, ["sel.copyids"] = Copy,
        ["data.replace"] = Rename, ["data.set"] = Edit, ["data.copy"] = Copy, ["data.combine"] = Add, ["data.math"] = Calculator,
        ["data.clear"] = Clear, ["data.trim"] = Clear, ["data.sequence"] = Sort, ["data.type2inst"] = Copy, ["data.case"] = Font,
        ["rooms.renumber"] = Sort, ["rooms.prefix"] = Rename, ["rooms.renumberbylevel"] = Sort, ["rooms.rename"] = Rename, ["rooms.area"] = Calculator, ["rooms.perimeter"] = Calculator, ["rooms.bydepartment"] = List,
        ["rooms.tag"] = Tag, ["rooms.untag"] = Remove, ["rooms.department"] = Edit, ["rooms.occupancy"] = Edit, ["rooms.comment"] = Edit,
        ["rooms.movelevel"] = Up, ["rooms.heightfromlevel"] = Up, ["rooms.validate"] = Check, ["rooms.duplicates"] = Duplicates, ["rooms.deleteunplaced"] = Delete,
        ["rooms.spaces"] = Add, ["rooms.floor"] = Apps, ["rooms.writetohosted"] = Sync,
        ["wall.type"] = Library, ["wall.offsets"] = Up, ["wall.top"] = Up, ["wall.base"] = Down, ["wall.locline"] = Settings, ["wall.flip"] = Rotate, ["wall.join"] = Link, ["wall.unjoin"] = Cancel, ["wall.joinorder"] = Sort, ["wall.totals"] = Calculator,
        ["dw.door.type"] = Page, ["dw.window.type"] = Page, ["dw.handsync"] = Sync, ["dw.renumber.room"] = Sort, ["dw.roomtoparam"] = Sync, ["dw.renumber.level"] = Sort, ["dw.sill.set"] = Up, ["dw.sill.match"] = Up, ["dw.head.set"] = Up,
        ["floor.type"] = Apps, ["floor.offset"] = Up, ["floor.area"] = Calculator, ["floor.joinorder"] = Sort,
        ["view.sheets"] = Page, ["view.duplicate"] = Duplicates, ["view.template"] = Color, ["view.untemplate"] = Cancel, ["view.rename"] = Rename, ["view.scale"] = Settings, ["view.detail"] = Settings, ["view.discipline"] = Settings,
        ["sheet.align"] = Apps, ["sheet.renumber"] = Sort, ["sheet.rename"] = Rename, ["view.cleanup"] = Delete, ["sheet.cleanup"] = Delete,
        ["viz.sectionbox"] = Box3d, ["viz.colorby"] = Color, ["viz.crop"] = Filter, ["viz.reset"] = Undo, ["viz.transparency"] = Brightness, ["viz.halftone"] = Brightness, ["viz.color"] = Color, ["viz.resettemp"] = Undo,
        ["coord.workset"] = Folder, ["coord.phasecreated"] = Flag, ["coord.phasedemolished"] = Flag, ["coord.level"] = Level, ["coord.checkpinned"] = Pin, ["coord.duplicates"] = Duplicates,
        ["doc.tag.untagged"] = Tag, ["doc.tag.all"] = Tag, ["doc.tag.align"] = Sort, ["doc.rev.add"] = Add, ["doc.rev.remove"] = Remove,
        ["mep.connect"] = Link, ["mep.systems"] = List, ["mep.length"] = Calculator,
        ["geo.rotate"] = Rotate, ["geo.move"] = MapPin, ["geo.alignz"] = Up, ["geo.flipfacing"] = Rotate, ["geo.fliphand"] = Rotate, ["geo.mirrored"] = Check,
        ["model.paramfilled"] = Check, ["model.summary"] = Lock, ["model.warnings"] = Warning,
        ["link.file"] = Table, ["link.sheet"] = Sheet, ["relink"] = Link, ["unlink"] = Unlink, ["preview"] = Refresh, ["validate"] = Validate, ["push"] = Upload, ["pull"] = Download,
        ["resync"] = Sync, ["automatch"] = Edit, ["savemap"] = Save, ["export"] = Table, ["keyschedule"] = Key,
        ["Excel"] = Table, ["CSV"] = List, ["Google Sheet"] = Sheet,
        ["cad-import"] = "cad", ["cad-link"] = "cad", ["rvt"] = "model", ["ifc"] = "model", ["cloud"] = "cloud", ["image"] = "image", ["pdf"] = Page, ["unload"] = Unlink, ["rename"] = Rename,
    };

    /// <summary>
    /// Icon names. Each value becomes part of a resource key "Icon.&lt;value&gt;" in Geometry.
    /// Several constants share a value, for instance Grid and Apps both hold "floors" and
    /// ChevronDown and Down both hold "down", so each pair draws the same icon.
    /// </summary>
    public const string Select = "select"; public const string Search = "search"; public const string View = "isolate";
    public const string Hide = "hide"; public const string Eye = "eye"; public const string Brightness = "halftone"; public const string Up = "up";
    public const string Down = "down"; public const string Pin = "pin"; public const string Unpin = "unpin"; public const string Folder = "folder";
    public const string MapPin = "origin"; public const string Remove = "remove"; public const string Refresh = "reload"; public const string Delete = "delete";
    public const string Clear = "purge"; public const string Edit = "edit"; public const string Home = "rooms"; public const string Library = "walls";
    public const string Page = "door"; public const string Document = "page"; public const string Color = "color"; public const string Sync = "sync";
    public const string Tag = "tag"; public const string Link = "link"; public const string Rotate = "rotate"; public const string Info = "info";
    public const string Save = "save"; public const string Copy = "copy"; public const string Rename = "rename"; public const string Sort = "sort";
    public const string Font = "font"; public const string Calculator = "calc"; public const string Check = "check"; public const string Warning = "warning";
    public const string Cancel = "cut"; public const string Undo = "undo"; public const string Add = "add"; public const string Lock = "info";
    public const string Filter = "filter"; public const string Flag = "flag"; public const string List = "list"; public const string Grid = "floors";
    public const string Settings = "settings"; public const string Play = "play"; public const string ChevronDown = "down"; public const string Apps = "floors";
    public const string Repair = "settings"; public const string Duplicates = "duplicates";
    public const string ToBack = "toback"; public const string ToFront = "tofront";
    public const string Model = "model"; public const string Box3d = "box3d"; public const string Level = "level"; public const string Table = "table";
    public const string Sheet = "sheet"; public const string Upload = "upload"; public const string Download = "download"; public const string Unlink = "unlink"; public const string Validate = "validate"; public const string Key = "key";

    /// <summary>
    /// Resolves an icon name, with key taking precedence over group. For("sel.pin", "Selection")
    /// returns "pin" from ByKey. For("sel.unknown", "Selection") misses ByKey and returns "select"
    /// from ByGroup. For(null, null) returns "play". The null checks are needed because
    /// Dictionary.TryGetValue throws on a null key.
    /// </summary>
    public static string For(string? key, string? group)
    {
        if (key != null && ByKey.TryGetValue(key, out var bk)) return bk;
        if (group != null && ByGroup.TryGetValue(group, out var bg)) return bg;
        // Reached when neither table has a match, so callers always get a non-null icon name.
        return Play;
    }

    /// <summary>
    /// Short captions for keys whose display text differs from the caller's title. Keys absent
    /// here, such as "rooms.area", keep the title passed to Label.
    /// </summary>
    private static readonly Dictionary<string, string> Labels = new()
    {
        ["select"] = "Select", ["scan"] = "Scan views", ["isolate"] = "Isolate", ["hide"] = "Hide", ["unhide"] = "Unhide", ["halftone"] = "Halftone",
        ["back"] = "To back", ["front"] = "To front",
        ["pin"] = "Pin", ["unpin"] = "Unpin", ["workset"] = "Workset", ["align"] = "To origin", ["dedupe"] = "Duplicates",
        ["reload"] = "Reload", ["unload"] = "Unload", ["rename"] = "Rename", ["delete"] = "Delete", ["purge"] = "Purge styles",
        ["sel.select"] = "Select", ["sel.isolate"] = "Isolate", ["sel.hide"] = "Hide", ["sel.unhide"] = "Unhide", ["sel.export"] = "Export CSV", ["sel.copyids"] = "Copy ids",
        ["data.replace"] = "Find & replace", ["data.set"] = "Set value", ["data.copy"] = "Copy param", ["data.combine"] = "Combine", ["data.math"] = "Math",
        ["data.clear"] = "Clear", ["data.trim"] = "Trim", ["data.sequence"] = "Sequence", ["data.type2inst"] = "Type → instance", ["data.case"] = "Change case",
        ["rooms.renumber"] = "Renumber", ["rooms.renumberbylevel"] = "By level", ["rooms.rename"] = "Rename", ["rooms.tag"] = "Tag", ["rooms.untag"] = "Untag", ["rooms.deleteunplaced"] = "Delete unplaced",
        ["rooms.writetohosted"] = "Room → hosted", ["rooms.heightfromlevel"] = "Height", ["rooms.bydepartment"] = "By department",
        ["view.sheets"] = "Sheets from views", ["view.untemplate"] = "Remove template", ["view.cleanup"] = "Delete unplaced", ["sheet.cleanup"] = "Delete empty",
        ["viz.sectionbox"] = "3D section box", ["viz.colorby"] = "Color by value", ["viz.resettemp"] = "Reset temp", ["viz.reset"] = "Reset overrides",
        ["coord.phasecreated"] = "Phase created", ["coord.phasedemolished"] = "Phase demolished", ["coord.checkpinned"] = "Pinned?", ["coord.duplicates"] = "Duplicates",
        ["doc.tag.untagged"] = "Tag untagged", ["doc.tag.all"] = "Tag all", ["doc.tag.align"] = "Align tags", ["doc.rev.add"] = "Add revision", ["doc.rev.remove"] = "Remove revision",
        ["mep.connect"] = "Connect ends", ["mep.systems"] = "Systems", ["mep.length"] = "Total length",
        ["model.paramfilled"] = "Filled?", ["model.summary"] = "Summary", ["model.warnings"] = "Warnings",
        ["link.file"] = "Excel / CSV", ["link.sheet"] = "Google Sheet", ["relink"] = "Re-link", ["unlink"] = "Unlink", ["preview"] = "Reload", ["validate"] = "Validate",
        ["push"] = "Push", ["pull"] = "Pull", ["resync"] = "Re-sync", ["automatch"] = "Auto-match", ["savemap"] = "Save", ["export"] = "Workbook", ["keyschedule"] = "Key schedule",
    };
    /// <summary>
    /// Label("scan", "Scan") gives "Scan views", while Label("rooms.area", "Room area") and
    /// Label(null, "Room area") both give "Room area". Null is tested first because TryGetValue
    /// rejects null keys.
    /// </summary>
    public static string Label(string? key, string title) => key != null && Labels.TryGetValue(key, out var l) ? l : title;

    /// <summary>
    /// Icon dictionary shared by every Geometry call. It stays null until UseIcons runs or Geometry
    /// first loads the default.
    /// </summary>
    private static ResourceDictionary? _icons;
    /// <summary>
    /// Replaces the dictionary outright. Calling it after Geometry has loaded the default discards
    /// that one, and later lookups go only to the supplied dictionary.
    /// </summary>
    public static void UseIcons(ResourceDictionary icons) => _icons = icons;
    /// <summary>
    /// Looks up "Icon." plus the name, with a null name treated as Play. The ResourceDictionary
    /// indexer yields null for a missing key, so the as-cast gives null and the lookup falls back
    /// to "Icon.play". For example, Geometry("cloud") returns the play geometry if no "Icon.cloud"
    /// entry exists. The result is null only when the play entry is also missing or is not a
    /// Geometry. The ??= creates and loads the default dictionary only on the first call, and only
    /// when none was set.
    /// </summary>
    public static Geometry? Geometry(string? name) =>
        (_icons ??= new() { Source = new System.Uri("pack://application:,,,/ParapetHub;component/Styles/Icons.xaml", System.UriKind.Absolute) })[$"Icon.{name ?? Play}"] as Geometry
        ?? _icons["Icon.play"] as Geometry;
}
