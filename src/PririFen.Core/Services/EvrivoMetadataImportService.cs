/*
 * Compares a database media item with metadata read from a file and copies over the fields a user
 * picks. CreateComparison turns each field on both sides into a display string and adds a row only
 * where the two differ; a row is preselected when its database side is blank. ApplySelected
 * receives the chosen row keys and writes the file's values into the item. Both methods use the
 * same key strings and the same Join and GetExternalId conversions, so a key renamed in one must
 * be renamed in the other. Series and VR fields are compared and applied only when the file
 * metadata has those sections.
 */
using PririFen.Models;
using PririFen.Models.PortableMetadata;

namespace PririFen.Services;

public sealed class EvrivoMetadataImportService
{
    public IReadOnlyList<EvrivoMetadataComparisonField> CreateComparison(
        MediaItem databaseItem,
        EvrivoMediaMetadata fileMetadata)
    {
        ArgumentNullException.ThrowIfNull(databaseItem);
        ArgumentNullException.ThrowIfNull(fileMetadata);

        var fields = new List<EvrivoMetadataComparisonField>();
        Add(fields, "Title", "MetadataImport.Field.Title", databaseItem.Title, fileMetadata.Title);
        Add(fields, "OriginalTitle", "MetadataImport.Field.OriginalTitle", databaseItem.OriginalTitle, fileMetadata.OriginalTitle);
        Add(fields, "Year", "MetadataImport.Field.Year", FormatNullable(databaseItem.Year), FormatNullable(fileMetadata.Year));
        Add(fields, "Description", "MetadataImport.Field.Description", databaseItem.Description, fileMetadata.Description);
        Add(fields, "Tagline", "MetadataImport.Field.Tagline", databaseItem.Tagline, fileMetadata.Tagline);
        Add(fields, "Genre", "MetadataImport.Field.Genre", databaseItem.Genre, Join(fileMetadata.Genres));
        Add(fields, "Country", "MetadataImport.Field.Country", databaseItem.Country, Join(fileMetadata.Countries));
        Add(fields, "OriginalLanguage", "MetadataImport.Field.OriginalLanguage", databaseItem.OriginalLanguage, Join(fileMetadata.Languages));
        Add(fields, "Dubbing", "MetadataImport.Field.Dubbing", databaseItem.Dubbing, Join(fileMetadata.Dubbing));
        Add(fields, "Subtitles", "MetadataImport.Field.Subtitles", databaseItem.Subtitles, Join(fileMetadata.Subtitles));
        Add(fields, "Director", "MetadataImport.Field.Director", databaseItem.Director, Join(fileMetadata.Directors.Select(person => person.Name)));
        // Cast is sorted by Order before joining. Normalize does not reorder, so the same actors
        // in a different order count as a difference.
        Add(fields, "Actors", "MetadataImport.Field.Actors", databaseItem.Actors, Join(fileMetadata.Cast.OrderBy(person => person.Order).Select(person => person.Name)));
        Add(fields, "Studio", "MetadataImport.Field.Studio", databaseItem.Studio, Join(fileMetadata.Studios));
        // Database ids are ints where 0 means none; formatting 0 as empty makes it equal to a
        // missing external id.
        Add(fields, "TmdbId", "MetadataImport.Field.TmdbId", FormatZeroAsEmpty(databaseItem.TmdbId), GetExternalId(fileMetadata, "tmdb"));
        Add(fields, "TvmazeId", "MetadataImport.Field.TvmazeId", FormatZeroAsEmpty(databaseItem.TvmazeId), GetExternalId(fileMetadata, "tvmaze"));
        Add(fields, "ImdbId", "MetadataImport.Field.ImdbId", databaseItem.ImdbId, GetExternalId(fileMetadata, "imdb"));
        // Runtime is compared in whole minutes rounded up: 5401 seconds becomes 91, and 5400
        // becomes 90.
        Add(fields, "RuntimeMinutes", "MetadataImport.Field.Runtime", FormatZeroAsEmpty(databaseItem.RuntimeMinutes), FormatRuntime(fileMetadata.RuntimeSeconds));
        // A database rating of 0 and a file rating that is null or not positive both format as "",
        // so they compare equal.
        Add(fields, "TmdbRating", "MetadataImport.Field.CommunityRating", FormatZeroAsEmpty(databaseItem.TmdbRating), FormatNullable(fileMetadata.CommunityRating));

        // The file counts as a series if its media type is "episode" or it has a Series section.
        // The result is compared against the stored database string, such as "Series" or "Movie".
        var hasSeries = fileMetadata.MediaType.Equals("episode", StringComparison.OrdinalIgnoreCase) ||
            fileMetadata.Series is not null;
        Add(fields, "MediaType", "MetadataImport.Field.MediaType", databaseItem.MediaType, hasSeries ? "Series" : "Movie");
        // Without a Series section, no series rows appear, even if the database item has series
        // values.
        if (fileMetadata.Series is not null)
        {
            Add(fields, "SeriesTitle", "MetadataImport.Field.SeriesTitle", databaseItem.SeriesTitle, fileMetadata.Series.Title);
            Add(fields, "SeasonNumber", "MetadataImport.Field.SeasonNumber", FormatNullable(databaseItem.SeasonNumber), FormatNullable(fileMetadata.Series.SeasonNumber));
            Add(fields, "SeasonTitle", "MetadataImport.Field.SeasonTitle", databaseItem.SeasonTitle, fileMetadata.Series.SeasonTitle);
            Add(fields, "EpisodeNumber", "MetadataImport.Field.EpisodeNumber", FormatNullable(databaseItem.EpisodeNumber), FormatNullable(fileMetadata.Series.EpisodeNumber));
            Add(fields, "EpisodeTitle", "MetadataImport.Field.EpisodeTitle", databaseItem.EpisodeTitle, fileMetadata.Series.EpisodeTitle);
        }

        if (fileMetadata.Vr is not null)
        {
            Add(fields, "VideoMode", "MetadataImport.Field.VideoMode", databaseItem.VideoMode, fileMetadata.Vr.VideoMode);
            Add(fields, "Projection", "MetadataImport.Field.Projection", databaseItem.Projection, fileMetadata.Vr.Projection);
            Add(fields, "StereoLayout", "MetadataImport.Field.StereoLayout", databaseItem.StereoLayout, fileMetadata.Vr.StereoLayout);
        }

        return fields;
    }

    public void ApplySelected(
        MediaItem target,
        EvrivoMediaMetadata source,
        IEnumerable<string> selectedKeys)
    {
        ArgumentNullException.ThrowIfNull(target);
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(selectedKeys);

        // The set is case-insensitive, so "title" also selects Title, and duplicate keys do no
        // harm.
        var selected = selectedKeys.ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (selected.Contains("Title"))
        {
            target.Title = source.Title;
        }

        if (selected.Contains("OriginalTitle"))
        {
            target.OriginalTitle = source.OriginalTitle;
        }

        if (selected.Contains("Year"))
        {
            // Year is copied as-is, including null, so selecting it can clear the stored year.
            target.Year = source.Year;
        }

        if (selected.Contains("Description"))
        {
            target.Description = source.Description;
        }

        if (selected.Contains("Tagline"))
        {
            target.Tagline = source.Tagline;
        }

        if (selected.Contains("Genre"))
        {
            // Uses the same Join as the comparison, so the stored value equals the file-side
            // string the user was shown.
            target.Genre = Join(source.Genres);
        }

        if (selected.Contains("Country"))
        {
            target.Country = Join(source.Countries);
        }

        if (selected.Contains("OriginalLanguage"))
        {
            target.OriginalLanguage = Join(source.Languages);
        }

        if (selected.Contains("Dubbing"))
        {
            target.Dubbing = Join(source.Dubbing);
        }

        if (selected.Contains("Subtitles"))
        {
            target.Subtitles = Join(source.Subtitles);
        }

        if (selected.Contains("Director"))
        {
            target.Director = Join(source.Directors.Select(person => person.Name));
        }

        if (selected.Contains("Actors"))
        {
            target.Actors = Join(source.Cast.OrderBy(person => person.Order).Select(person => person.Name));
        }

        if (selected.Contains("Studio"))
        {
            target.Studio = Join(source.Studios);
        }

        if (selected.Contains("TmdbId"))
        {
            // A non-numeric or non-positive id is stored as 0, which the comparison then shows as
            // empty.
            target.TmdbId = ParsePositiveInt(GetExternalId(source, "tmdb"));
        }

        if (selected.Contains("TvmazeId"))
        {
            target.TvmazeId = ParsePositiveInt(GetExternalId(source, "tvmaze"));
        }

        if (selected.Contains("ImdbId"))
        {
            target.ImdbId = GetExternalId(source, "imdb");
        }

        if (selected.Contains("RuntimeMinutes"))
        {
            // Same rounding up as FormatRuntime, so the stored minutes match the compared value.
            target.RuntimeMinutes = source.RuntimeSeconds > 0
                ? (int)Math.Ceiling(source.RuntimeSeconds / 60.0)
                : 0;
        }

        if (selected.Contains("TmdbRating"))
        {
            // A missing rating is stored as 0, which the comparison shows as empty.
            target.TmdbRating = source.CommunityRating ?? 0;
        }

        if (selected.Contains("MediaType"))
        {
            // Same rule as hasSeries in CreateComparison, so the applied value matches the one
            // shown.
            target.MediaType = source.MediaType.Equals("episode", StringComparison.OrdinalIgnoreCase) ||
                source.Series is not null
                ? "Series"
                : "Movie";
        }

        // Series keys are ignored when the file has no Series section, even if they are selected;
        // the VR block below works the same way.
        if (source.Series is not null)
        {
            if (selected.Contains("SeriesTitle"))
            {
                target.SeriesTitle = source.Series.Title;
            }

            if (selected.Contains("SeasonNumber"))
            {
                target.SeasonNumber = source.Series.SeasonNumber;
            }

            if (selected.Contains("SeasonTitle"))
            {
                target.SeasonTitle = source.Series.SeasonTitle;
            }

            if (selected.Contains("EpisodeNumber"))
            {
                target.EpisodeNumber = source.Series.EpisodeNumber;
            }

            if (selected.Contains("EpisodeTitle"))
            {
                target.EpisodeTitle = source.Series.EpisodeTitle;
            }
        }

        if (source.Vr is not null)
        {
            if (selected.Contains("VideoMode"))
            {
                target.VideoMode = source.Vr.VideoMode;
            }

            if (selected.Contains("Projection"))
            {
                target.Projection = source.Vr.Projection;
            }

            if (selected.Contains("StereoLayout"))
            {
                target.StereoLayout = source.Vr.StereoLayout;
            }
        }
    }

    private static void Add(
        ICollection<EvrivoMetadataComparisonField> fields,
        string key,
        string labelKey,
        string databaseValue,
        string fileValue)
    {
        // Values equal after normalisation produce no row, so nothing is offered for import.
        if (ValuesEqual(databaseValue, fileValue))
        {
            return;
        }

        var databaseValueIsEmpty = string.IsNullOrWhiteSpace(databaseValue);
        // A row is preselected only when the database side is blank and the file side is not. For
        // example, "" against "Drama" is selected, while "Action" against "Drama" is not.
        fields.Add(new EvrivoMetadataComparisonField
        {
            Key = key,
            LabelKey = labelKey,
            DatabaseValue = databaseValue,
            FileValue = fileValue,
            DatabaseValueIsEmpty = databaseValueIsEmpty,
            IsSelected = databaseValueIsEmpty && !string.IsNullOrWhiteSpace(fileValue)
        });
    }

    private static bool ValuesEqual(string left, string right)
    {
        return Normalize(left).Equals(Normalize(right), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Splits on commas, trims, drops empty pieces and rejoins with ", ". For example,
    /// "Drama,Comedy " becomes "Drama, Comedy", and "a, , b" becomes "a, b".
    /// </summary>
    private static string Normalize(string value)
    {
        return string.Join(
            ", ",
            value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
    }

    /// <summary>
    /// Drops blanks, trims, and removes duplicates case-insensitively, keeping the first
    /// occurrence. For example, [" Drama", "drama", "", "Comedy"] becomes "Drama, Comedy".
    /// </summary>
    private static string Join(IEnumerable<string> values)
    {
        return string.Join(", ", values
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Select(value => value.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase));
    }

    /// <summary>
    /// A missing key gives "", which matches an empty or zero database id.
    /// </summary>
    private static string GetExternalId(EvrivoMediaMetadata metadata, string key)
    {
        return metadata.ExternalIds.TryGetValue(key, out var value)
            ? value.Trim()
            : "";
    }

    /// <summary>
    /// NumberStyles.Integer accepts surrounding whitespace and a sign. "-5", "0" and "tt123" all
    /// give 0, and so does an empty string.
    /// </summary>
    private static int ParsePositiveInt(string value)
    {
        return int.TryParse(
            value,
            System.Globalization.NumberStyles.Integer,
            System.Globalization.CultureInfo.InvariantCulture,
            out var parsed) && parsed > 0
            ? parsed
            : 0;
    }

    private static string FormatRuntime(int seconds)
    {
        return seconds <= 0
            ? ""
            : ((int)Math.Ceiling(seconds / 60.0))
                .ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    private static string FormatZeroAsEmpty(int value)
    {
        return value <= 0
            ? ""
            : value.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Up to three decimals with no trailing zeros: 6.80 becomes "6.8", and 7.12345 becomes
    /// "7.123".
    /// </summary>
    private static string FormatZeroAsEmpty(double value)
    {
        return value <= 0
            ? ""
            : value.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
    }

    private static string FormatNullable(int? value)
    {
        return value?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "";
    }

    /// <summary>
    /// Unlike the int overload, zero or a negative value also becomes "", which matches
    /// FormatZeroAsEmpty for the database rating.
    /// </summary>
    private static string FormatNullable(double? value)
    {
        return value is > 0
            ? value.Value.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)
            : "";
    }
}
