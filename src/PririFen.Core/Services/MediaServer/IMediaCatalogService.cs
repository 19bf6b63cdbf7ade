namespace PririFen.Services.MediaServer;

/// <summary>
/// Read side of the DLNA catalog used by the HTTP server and the DLNA server.
/// </summary>
public interface IMediaCatalogService
{
    MediaCatalogSnapshot CurrentSnapshot { get; }

    Task<MediaCatalogSnapshot> RefreshAsync(CancellationToken cancellationToken = default);

    MediaCatalogPage Browse(MediaCatalogQuery query);

    bool TryGetItem(string objectId, out MediaCatalogItem? item);
}

public sealed record MediaCatalogShare(string LibraryId, bool IsEnabled, IReadOnlyCollection<string> Categories);
