/*
 * Describes one file to attach to a Matroska container: its source path, attachment name, MIME
 * type, description, and its role as artwork or actor photo.
 */
namespace PririFen.Models.PortableMetadata;

public enum MatroskaAttachmentRole
{
    Poster,
    Backdrop,
    Logo,
    ActorPhoto
}

public sealed class MatroskaAttachmentWriteSource
{
    public string SourcePath { get; set; } = "";
    public string AttachmentName { get; set; } = "";
    public string MimeType { get; set; } = "";
    public string Description { get; set; } = "";
    public MatroskaAttachmentRole Role { get; set; }
}
