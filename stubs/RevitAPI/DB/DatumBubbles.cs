// Stand-in for Revit's API: the bubbles at the ends of a datum (grid or level), shown per view.
namespace Autodesk.Revit.DB
{
    public partial class DatumPlane
    {
        readonly HashSet<(ElementId view, DatumEnds end)> _bubbles = new();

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
