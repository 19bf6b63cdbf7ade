/*
 * Plain mutable record types for normalized metadata: one aggregate holds nine lists, and each
 * other class is a flat row stored in one of those lists. No class has logic or validation. String
 * properties start as "", except Translation.DataJson, so unset values read as empty text rather
 * than null.
 */
namespace PririFen.Services;

/// <summary>
/// Each list property is get-only and created with the instance. Callers fill the lists with Add
/// and cannot replace them, so a new instance has nine empty, non-null lists.
/// </summary>
public sealed class OnlineMetadataNormalizedData
{
    public List<OnlineMetadataCredit> Credits { get; } = new();
    public List<OnlineMetadataExternalId> ExternalIds { get; } = new();
    public List<OnlineMetadataKeyword> Keywords { get; } = new();
    public List<OnlineMetadataCompany> Companies { get; } = new();
    public List<OnlineMetadataAlternativeTitle> AlternativeTitles { get; } = new();
    public List<OnlineMetadataTranslation> Translations { get; } = new();
    public List<OnlineMetadataVideo> Videos { get; } = new();
    public List<OnlineMetadataArtwork> Artwork { get; } = new();
    public List<OnlineMetadataFact> Facts { get; } = new();
}

public sealed class OnlineMetadataCredit
{
    /// <summary>
    /// Defaults to 0. Nothing here enforces unique values or keeps the Credits list sorted by it.
    /// </summary>
    public int DisplayOrder { get; set; }
    public string PersonId { get; set; } = "";
    public string CreditId { get; set; } = "";
    public string Name { get; set; } = "";
    public string CreditType { get; set; } = "";
    public string CharacterName { get; set; } = "";
    public string Department { get; set; } = "";
    public string Job { get; set; } = "";
    public string ProfilePath { get; set; } = "";
}

public sealed class OnlineMetadataExternalId
{
    public string Source { get; set; } = "";
    public string Value { get; set; } = "";
}

public sealed class OnlineMetadataKeyword
{
    public string ProviderId { get; set; } = "";
    public string Name { get; set; } = "";
}

public sealed class OnlineMetadataCompany
{
    public string ProviderId { get; set; } = "";
    public string Name { get; set; } = "";
    public string CompanyType { get; set; } = "";
    public string OriginCountry { get; set; } = "";
    public string LogoPath { get; set; } = "";
}

public sealed class OnlineMetadataAlternativeTitle
{
    public string Country { get; set; } = "";
    public string Title { get; set; } = "";
    public string TitleType { get; set; } = "";
}

public sealed class OnlineMetadataTranslation
{
    public string Language { get; set; } = "";
    public string Country { get; set; } = "";
    public string EnglishName { get; set; } = "";
    public string LocalName { get; set; } = "";
    /// <summary>
    /// Starts as "{}", the text of an empty JSON object, so a translation with no data still holds
    /// parseable JSON, unlike the "" default used everywhere else.
    /// </summary>
    public string DataJson { get; set; } = "{}";
}

public sealed class OnlineMetadataVideo
{
    public string ProviderId { get; set; } = "";
    public string Name { get; set; } = "";
    public string Key { get; set; } = "";
    public string Site { get; set; } = "";
    public string VideoType { get; set; } = "";
    public string Language { get; set; } = "";
    public string Country { get; set; } = "";
    /// <summary>
    /// Defaults to 0, and no range is checked.
    /// </summary>
    public int Size { get; set; }
    public bool IsOfficial { get; set; }
    public string PublishedAt { get; set; } = "";
}

public sealed class OnlineMetadataArtwork
{
    public string ArtworkType { get; set; } = "";
    public string FilePath { get; set; } = "";
    public string Language { get; set; } = "";
    public int Width { get; set; }
    public int Height { get; set; }
    /// <summary>
    /// Stored on its own rather than computed from Width and Height, so changing either one does
    /// not update it.
    /// </summary>
    public double AspectRatio { get; set; }
    public double VoteAverage { get; set; }
    public int VoteCount { get; set; }
}

public sealed class OnlineMetadataFact
{
    public string Namespace { get; set; } = "";
    public string Name { get; set; } = "";
    public string Value { get; set; } = "";
    public string ProviderId { get; set; } = "";
    /// <summary>
    /// Like Credit.DisplayOrder, this starts at 0 and is kept only as set.
    /// </summary>
    public int DisplayOrder { get; set; }
}
