// Stand-in for Revit's API: geometry joins between elements. The document keeps each joined pair
// and which of the two cuts the other; Revit computes the cut geometry, the stand-in keeps the record.
namespace Autodesk.Revit.DB
{
    public partial class Document
    {
        /// <summary>Joined pairs: (first, second, the element that cuts).</summary>
        internal readonly List<(ElementId A, ElementId B, ElementId Cutter)> Joins = new();

        internal int JoinIndex(Element a, Element b) =>
            Joins.FindIndex(j => (j.A == a.Id && j.B == b.Id) || (j.A == b.Id && j.B == a.Id));
    }

    public static class JoinGeometryUtils
    {
        public static bool AreElementsJoined(Document doc, Element a, Element b) => doc.JoinIndex(a, b) >= 0;

        /// <summary>Joins the two; the first one cuts the second.</summary>
        public static void JoinGeometry(Document doc, Element a, Element b)
        {
            doc.Modify();
            if (a.Id == b.Id || !doc.Contains(a) || !doc.Contains(b)) throw new Autodesk.Revit.Exceptions.ArgumentException("The elements cannot be joined.");
            if (AreElementsJoined(doc, a, b)) throw new Autodesk.Revit.Exceptions.ArgumentException("The elements are already joined.");
            var join = (a.Id, b.Id, a.Id);
            doc.Joins.Add(join);
            doc.Undo(() => doc.Joins.Remove(join));
        }

        public static void UnjoinGeometry(Document doc, Element a, Element b)
        {
            doc.Modify();
            int i = Index(doc, a, b);
            var join = doc.Joins[i];
            doc.Joins.RemoveAt(i);
            doc.Undo(() => doc.Joins.Insert(i, join));
        }

        public static ICollection<ElementId> GetJoinedElements(Document doc, Element e) =>
            doc.Joins.Where(j => j.A == e.Id || j.B == e.Id).Select(j => j.A == e.Id ? j.B : j.A).ToList();

        public static bool IsCuttingElementInJoin(Document doc, Element a, Element b) => doc.Joins[Index(doc, a, b)].Cutter == a.Id;

        /// <summary>The element that was cut now cuts the other.</summary>
        public static void SwitchJoinOrder(Document doc, Element a, Element b)
        {
            doc.Modify();
            int i = Index(doc, a, b);
            var old = doc.Joins[i];
            doc.Joins[i] = (old.A, old.B, old.Cutter == old.A ? old.B : old.A);
            doc.Undo(() => doc.Joins[i] = old);
        }

        static int Index(Document doc, Element a, Element b)
        {
            int i = doc.JoinIndex(a, b);
            if (i < 0) throw new Autodesk.Revit.Exceptions.ArgumentException("The elements are not joined.");
            return i;
        }
    }
}
