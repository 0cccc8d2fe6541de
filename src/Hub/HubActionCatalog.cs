using System.Collections.Generic;
using Autodesk.Revit.DB;
using RevitElementHub.Hub.Actions;

namespace RevitElementHub.Hub;

/// <summary>Every action the Hub offers for a model, collected from the Hub/Actions files.</summary>
public sealed class HubActionCatalog
{
    /// <summary>The groups in display order: the ones for any category first, then by category. Unknown groups sort last.</summary>
    public static readonly string[] GroupOrder =
    {
        "Selection", "Data", "Recipes", "Visualization", "Coordination", "Documentation", "Model",
        "Walls", "Curtain walls", "Floors", "Ceilings", "Roofs", "Structure", "Doors & windows",
        "Furniture & equipment", "Fixtures & equipment", "Ducts & pipes", "Stairs, ramps & railings",
        "Areas & spaces", "Site & mass", "Views & sheets", "Annotation", "Grids & levels", "Families", "Links",
    };

    /// <summary>
    /// Actions keep the order the Register calls add them in; GroupOrder does not change this list.
    /// </summary>
    public List<HubAction> Actions { get; } = new();

    public void Add(HubAction action) => Actions.Add(action);

    /// <summary>
    /// Builds a new catalog on every call. Nothing is kept between documents.
    /// </summary>
    public static HubActionCatalog Build(Document doc)
    {
        // Each Register call gets the document, and their order below fixes the order of Actions.
        // Moving a call moves its actions within the list.
        var c = new HubActionCatalog();
        SelectionActions.Register(c, doc);
        DataActions.Register(c, doc);
        ModelActions.Register(c, doc);
        WallActions.Register(c, doc);
        WallSmartActions.Register(c, doc);
        FloorSmartActions.Register(c, doc);
        CeilingActions.Register(c, doc);
        RoofActions.Register(c, doc);
        StructureSmartActions.Register(c, doc);
        DoorWindowSmartActions.Register(c, doc);
        FurnitureActions.Register(c, doc);
        FixtureActions.Register(c, doc);
        MepSmartActions.Register(c, doc);
        SiteActions.Register(c, doc);
        ViewSheetActions.Register(c, doc);
        SheetSmartActions.Register(c, doc);
        VisualizationActions.Register(c, doc);
        AnnotationSmartActions.Register(c, doc);
        DocumentationActions.Register(c, doc);
        GridLevelSmartActions.Register(c, doc);
        RecipeActions.Register(c, doc);
        CategoryActions.Register(c, doc);
        SpatialSmartActions.Register(c, doc);
        CurtainWallSmartActions.Register(c, doc);
        StairRailingActions.Register(c, doc);
        CoordinationActions.Register(c, doc);
        TypeSmartActions.Register(c, doc);
        LinkActions.Register(c, doc);
        return c;
    }
}
