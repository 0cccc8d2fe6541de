// Stand-in for Revit's API: key schedules. A key schedule names the parameter its keys fill; its
// rows are elements owned by the schedule view (collected by the view-scoped collector).
namespace Autodesk.Revit.DB
{
    public partial class ViewSchedule
    {
        public string KeyScheduleParameterName { get; set; } = "";
    }
}
