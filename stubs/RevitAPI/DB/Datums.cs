// Stand-in for Revit's API: datums (grids and levels) and their bubbles per view.
namespace Autodesk.Revit.DB
{
    public enum DatumEnds { End0, End1 }

    public partial class DatumPlane : Element
    {
        readonly HashSet<(ElementId view, DatumEnds end)> _bubbles = new();
        public DatumPlane(Document doc) : base(doc) { }

        public bool IsBubbleVisibleInView(DatumEnds end, View view) => _bubbles.Contains((view.Id, end));
        public void ShowBubbleInView(DatumEnds end, View view) => SetBubble(end, view, true);
        public void HideBubbleInView(DatumEnds end, View view) => SetBubble(end, view, false);

        void SetBubble(DatumEnds end, View view, bool show)
        {
            if (IsBubbleVisibleInView(end, view) == show) return;
            Change(!show, v => { if (v) _bubbles.Add((view.Id, end)); else _bubbles.Remove((view.Id, end)); }, show);
        }
    }
}
