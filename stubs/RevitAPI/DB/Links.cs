// Stand-in for Revit's API: Revit links' attachment, load status and linked model. The linked model
// is plain data set by whoever builds the model.
namespace Autodesk.Revit.DB
{
    public enum AttachmentType { Attachment, Overlay }

    public partial class RevitLinkType
    {
        public AttachmentType AttachmentType { get; set; } = AttachmentType.Overlay;
        public LinkedFileStatus GetLinkedFileStatus() => ExternalFileUtils.GetExternalFileReference(Document, Id).GetLinkedFileStatus();
    }

    public partial class RevitLinkInstance
    {
        /// <summary>The linked model as it would be loaded.</summary>
        public Document LinkDocument { get; set; }
        /// <summary>The linked model, or null while its file is not loaded.</summary>
        public Document GetLinkDocument() =>
            (Document.GetElement(GetTypeId()) as RevitLinkType)?.GetLinkedFileStatus() == LinkedFileStatus.Loaded ? LinkDocument : null;
    }
}
