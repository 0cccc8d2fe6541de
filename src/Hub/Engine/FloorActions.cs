using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace RevitElementHub.Hub.Engine;

/// <summary>Join work on slabs and the elements joined to them, shared with the wall actions.</summary>
internal static class FloorActions
{
    /// <summary>Reverses the cut order between each target and every element joined to it.</summary>
    public static string SwitchJoinOrder(HubRunContext ctx)
    {
        int done = 0; var fail = new List<string>();
        // A pair of two targets is switched once, not back again from the other side.
        var seen = new HashSet<(long, long)>();
        foreach (var e in ctx.Targets)
            foreach (var id in JoinGeometryUtils.GetJoinedElements(ctx.Doc, e))
            {
                var other = ctx.Doc.GetElement(id);
                long a = e.Id.RcValue(), b = id.RcValue();
                if (other == null || !seen.Add(a < b ? (a, b) : (b, a))) continue;
                try
                {
                    JoinGeometryUtils.SwitchJoinOrder(ctx.Doc, e, other);
                    done++;
                    ctx.Log(HubCompat.Label(e), (JoinGeometryUtils.IsCuttingElementInJoin(ctx.Doc, e, other) ? "now cuts " : "now cut by ") + HubCompat.Label(other));
                }
                catch (Exception ex) { fail.Add(HubCompat.Label(e) + " + " + HubCompat.Label(other) + ": " + HubCompat.Friendly(ex)); }
            }
        if (done == 0 && fail.Count == 0) return "No joined elements on " + HubRunContext.N(ctx.Targets.Count, "target");
        return "Switched join order on " + HubRunContext.N(done, "joined pair") + HubCompat.Failures(fail);
    }
}
