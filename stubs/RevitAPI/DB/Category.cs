// Stand-in for Revit's API: categories.
namespace Autodesk.Revit.DB
{
    public enum CategoryType { Invalid, Model, Annotation, Internal }

    public partial class Category
    {
        public Category(BuiltInCategory bic, string name, CategoryType type = CategoryType.Model)
        {
            BuiltInCategory = bic;
            Id = new ElementId(bic);
            Name = name;
            CategoryType = type;
        }
        public ElementId Id { get; }
        public string Name { get; set; }
        public BuiltInCategory BuiltInCategory { get; }
        public CategoryType CategoryType { get; }
        public CategoryNameMap SubCategories { get; } = new();

        public static Category GetCategory(Document doc, BuiltInCategory bic) => doc.Settings.Categories.get_Item(bic);
        public override string ToString() => Name;
    }

    public class CategoryNameMap : Dictionary<string, Category>, IEnumerable<Category>
    {
        public int Size => Count;
        public new IEnumerator<Category> GetEnumerator() => Values.GetEnumerator();
    }

    /// <summary>The document's categories: each built-in category, named from its id ("OST_GenericModel" gives "Generic Model").</summary>
    public class Categories : IEnumerable<Category>
    {
        readonly Dictionary<BuiltInCategory, Category> _all = new();
        public Categories(Document doc)
        {
            foreach (BuiltInCategory bic in Enum.GetValues(typeof(BuiltInCategory)))
                if (bic != BuiltInCategory.INVALID) _all[bic] = new Category(bic, NameOf(bic),
                    bic.ToString().EndsWith("Tags") || Annotations.Contains(bic) ? CategoryType.Annotation : CategoryType.Model);
        }

        /// <summary>The annotation categories besides the tags.</summary>
        static readonly BuiltInCategory[] Annotations = { BuiltInCategory.OST_Dimensions, BuiltInCategory.OST_Grids, BuiltInCategory.OST_Levels,
            BuiltInCategory.OST_RevisionClouds, BuiltInCategory.OST_TextNotes, BuiltInCategory.OST_TitleBlocks, BuiltInCategory.OST_Viewports };

        /// <summary>
        /// The name is the enum name without "OST_", with a space added before each capital that
        /// follows a lowercase letter, so OST_TextNotes gives "Text Notes". Revit uses its own
        /// display names, which need not follow the enum, as OST_DuctCurves shows "Ducts".
        /// </summary>
        public static string NameOf(BuiltInCategory bic)
        {
            var raw = bic.ToString().Replace("OST_", "");
            return System.Text.RegularExpressions.Regex.Replace(raw, "(?<=[a-z])(?=[A-Z])", " ");
        }

        public Category get_Item(BuiltInCategory bic) => _all.TryGetValue(bic, out var c) ? c : null;
        public IEnumerator<Category> GetEnumerator() => _all.Values.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class CategorySet : List<Category> { }
}
