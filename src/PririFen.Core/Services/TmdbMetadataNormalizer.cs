/*
 * Flattens a TMDb detail response into lists of credits, external ids, keywords, companies,
 * alternative titles, translations, videos, artwork and facts. Normalize parses the JSON once and
 * runs one Add step per kind. Each step reads optional parts through tolerant accessors that give
 * empty text, zero or false when a property is missing or has another JSON kind. Empty input, a
 * non-object root or malformed JSON give an empty result instead of an exception. External ids and
 * facts are deduplicated as they are added, so the order of the Add steps decides which id wins
 * and how facts are numbered.
 */
using System.Text.Json;

namespace PririFen.Services;

/// <summary>
/// Turns a raw TMDb movie, tv, season or episode response (with the append_to_response parts requested by
/// <see cref="TmdbMetadataService"/> and <see cref="TmdbSeriesMetadataService"/>) into normalized rows.
/// </summary>
public static class TmdbMetadataNormalizer
{
    /// <summary>
    /// Top-level properties copied as "detail" facts, in this order. A property that is missing,
    /// null or neither a string nor a number adds nothing, so movies and series fill different
    /// subsets.
    /// </summary>
    private static readonly string[] DetailFactProperties =
    {
        "status",
        "release_date",
        "first_air_date",
        "last_air_date",
        "air_date",
        "runtime",
        "original_language",
        "number_of_seasons",
        "number_of_episodes"
    };

    /// <summary>
    /// Maps each array under "images" to the singular type stored on the artwork row, and fixes the
    /// order in which the kinds are added.
    /// </summary>
    private static readonly (string Property, string ArtworkType)[] ArtworkProperties =
    {
        ("posters", "poster"),
        ("backdrops", "backdrop"),
        ("logos", "logo"),
        ("stills", "still")
    };

    public static OnlineMetadataNormalizedData Normalize(string? rawJson)
    {
        var data = new OnlineMetadataNormalizedData();
        // Null, empty or whitespace input returns an empty result without parsing.
        if (string.IsNullOrWhiteSpace(rawJson))
        {
            return data;
        }

        try
        {
            // The document is disposed on return; every value has already been copied into strings
            // and numbers by then.
            using var document = JsonDocument.Parse(rawJson);
            var root = document.RootElement;
            // An array or scalar root has no properties to read, so the result stays empty.
            if (root.ValueKind != JsonValueKind.Object)
            {
                return data;
            }

            // The order matters: AddExternalIds keeps the first id for each source, and AddFacts
            // numbers facts by insertion order.
            AddCredits(data, root);
            AddExternalIds(data, root);
            AddKeywords(data, root);
            AddCompanies(data, root, "production_companies", "production");
            AddCompanies(data, root, "networks", "network");
            AddAlternativeTitles(data, root);
            AddTranslations(data, root);
            AddVideos(data, root);
            AddArtwork(data, root);
            AddFacts(data, root);
            return data;
        }
        catch (JsonException)
        {
            // A malformed document yields a fresh empty result instead of an exception.
            return new OnlineMetadataNormalizedData();
        }
    }

    private static void AddCredits(OnlineMetadataNormalizedData data, JsonElement root)
    {
        // When aggregate_credits is present, only this branch runs, so a plain credits object or
        // root-level arrays in the same response are ignored.
        if (TryGetObject(root, "aggregate_credits", out var aggregate))
        {
            // Series/season aggregate credits: one row per role (cast) or job (crew).
            foreach (var (person, index) in EnumerateArray(aggregate, "cast").Select((person, index) => (person, index)))
            {
                // A person with several roles becomes several cast rows that share name, person id
                // and display order; for example, two roles give two rows that differ only in
                // credit id and character.
                foreach (var role in EnumerateArray(person, "roles"))
                {
                    // Display order comes from the person's "order" when it is an integer,
                    // otherwise from the person's position in the cast array.
                    AddCredit(data, person, "cast", GetInt(person, "order", index), GetString(role, "credit_id"), GetString(role, "character"), "", "");
                }
            }

            // Crew rows always use the array position as display order. Department comes from the
            // person, while job and credit id come from each job entry.
            foreach (var (person, index) in EnumerateArray(aggregate, "crew").Select((person, index) => (person, index)))
            {
                foreach (var job in EnumerateArray(person, "jobs"))
                {
                    AddCredit(data, person, "crew", index, GetString(job, "credit_id"), "", GetString(person, "department"), GetString(job, "job"));
                }
            }
        }
        else
        {
            // Movie/episode "credits"; an episode taken from a season listing carries crew/guest_stars at the root.
            var credits = TryGetObject(root, "credits", out var creditsElement) ? creditsElement : root;
            // Cast is read first, then guest stars, then crew. A response with none of these
            // arrays adds no rows here.
            AddPlainCredits(data, credits, "cast", "cast");
            AddPlainCredits(data, credits, "guest_stars", "guest_star");
            AddPlainCredits(data, credits, "crew", "crew");
        }

        // Creators are read in both branches and appended as crew with department "Writing" and
        // job "Creator", numbered by their position in created_by.
        foreach (var (creator, index) in EnumerateArray(root, "created_by").Select((creator, index) => (creator, index)))
        {
            AddCredit(data, creator, "crew", index, GetString(creator, "credit_id"), "", "Writing", "Creator");
        }
    }

    private static void AddPlainCredits(OnlineMetadataNormalizedData data, JsonElement credits, string propertyName, string creditType)
    {
        foreach (var (person, index) in EnumerateArray(credits, propertyName).Select((person, index) => (person, index)))
        {
            AddCredit(
                data,
                person,
                creditType,
                GetInt(person, "order", index),
                GetString(person, "credit_id"),
                GetString(person, "character"),
                GetString(person, "department"),
                GetString(person, "job"));
        }
    }

    private static void AddCredit(
        OnlineMetadataNormalizedData data,
        JsonElement person,
        string creditType,
        int displayOrder,
        string creditId,
        string characterName,
        string department,
        string job)
    {
        var name = GetString(person, "name");
        // Entries without a usable name are dropped. The rows that remain keep display orders
        // computed from the full source array, so gaps can appear.
        if (name.Length == 0)
        {
            return;
        }

        // PersonId keeps a numeric id as its literal text, so 287 becomes "287".
        data.Credits.Add(new OnlineMetadataCredit
        {
            DisplayOrder = displayOrder,
            PersonId = GetString(person, "id"),
            CreditId = creditId,
            Name = name,
            CreditType = creditType,
            CharacterName = characterName,
            Department = department,
            Job = job,
            ProfilePath = GetString(person, "profile_path")
        });
    }

    private static void AddExternalIds(OnlineMetadataNormalizedData data, JsonElement root)
    {
        // The root id and imdb_id are added first, so they win over the same sources in
        // external_ids. For example, external_ids.imdb_id maps to "imdb" and is skipped once the
        // root has given one.
        AddExternalId(data, "tmdb", GetString(root, "id"));
        AddExternalId(data, "imdb", GetString(root, "imdb_id"));

        if (!TryGetObject(root, "external_ids", out var externalIds))
        {
            return;
        }

        foreach (var property in externalIds.EnumerateObject())
        {
            // This key is skipped, so the object's own id never becomes an external id row.
            if (property.Name == "id")
            {
                continue;
            }

            // Strips a trailing "_id", so "tvdb_id" becomes "tvdb"; a key without that suffix is
            // kept as it is.
            var source = property.Name.EndsWith("_id", StringComparison.Ordinal) ? property.Name[..^3] : property.Name;
            AddExternalId(data, source, ToText(property.Value));
        }
    }

    private static void AddExternalId(OnlineMetadataNormalizedData data, string source, string value)
    {
        // Empty values, including JSON null, are ignored. Sources are compared case-sensitively,
        // and the first value added for a source is kept.
        if (value.Length == 0 || data.ExternalIds.Any(externalId => externalId.Source == source))
        {
            return;
        }

        data.ExternalIds.Add(new OnlineMetadataExternalId { Source = source, Value = value });
    }

    private static void AddKeywords(OnlineMetadataNormalizedData data, JsonElement root)
    {
        if (!TryGetObject(root, "keywords", out var keywords))
        {
            return;
        }

        // Movies list keywords under "keywords", tv under "results".
        foreach (var keyword in EnumerateArray(keywords, "keywords").Concat(EnumerateArray(keywords, "results")))
        {
            // Keywords are not deduplicated and may have an empty name or id.
            data.Keywords.Add(new OnlineMetadataKeyword
            {
                ProviderId = GetString(keyword, "id"),
                Name = GetString(keyword, "name")
            });
        }
    }

    private static void AddCompanies(OnlineMetadataNormalizedData data, JsonElement root, string propertyName, string companyType)
    {
        // A missing array adds nothing. Rows keep the provider's order with no deduplication, and
        // companyType tags them so productions and networks share one list.
        foreach (var company in EnumerateArray(root, propertyName))
        {
            data.Companies.Add(new OnlineMetadataCompany
            {
                ProviderId = GetString(company, "id"),
                Name = GetString(company, "name"),
                CompanyType = companyType,
                OriginCountry = GetString(company, "origin_country"),
                LogoPath = GetString(company, "logo_path")
            });
        }
    }

    private static void AddAlternativeTitles(OnlineMetadataNormalizedData data, JsonElement root)
    {
        if (!TryGetObject(root, "alternative_titles", out var titles))
        {
            return;
        }

        // Movies list alternative titles under "titles", tv under "results".
        foreach (var title in EnumerateArray(titles, "titles").Concat(EnumerateArray(titles, "results")))
        {
            data.AlternativeTitles.Add(new OnlineMetadataAlternativeTitle
            {
                Country = GetString(title, "iso_3166_1"),
                Title = GetString(title, "title"),
                TitleType = GetString(title, "type")
            });
        }
    }

    private static void AddTranslations(OnlineMetadataNormalizedData data, JsonElement root)
    {
        if (!TryGetObject(root, "translations", out var translations))
        {
            return;
        }

        foreach (var translation in EnumerateArray(translations, "translations"))
        {
            // DataJson holds the translation's "data" object as raw JSON text, or "{}" when it is
            // missing or not an object, so the field always holds an object.
            data.Translations.Add(new OnlineMetadataTranslation
            {
                Language = GetString(translation, "iso_639_1"),
                Country = GetString(translation, "iso_3166_1"),
                EnglishName = GetString(translation, "english_name"),
                LocalName = GetString(translation, "name"),
                DataJson = TryGetObject(translation, "data", out var translationData) ? translationData.GetRawText() : "{}"
            });
        }
    }

    private static void AddVideos(OnlineMetadataNormalizedData data, JsonElement root)
    {
        if (!TryGetObject(root, "videos", out var videos))
        {
            return;
        }

        foreach (var video in EnumerateArray(videos, "results"))
        {
            var key = GetString(video, "key");
            // Videos without a key are skipped, and their other fields may stay empty. IsOfficial
            // is true only for a literal JSON true.
            if (key.Length == 0)
            {
                continue;
            }

            data.Videos.Add(new OnlineMetadataVideo
            {
                ProviderId = GetString(video, "id"),
                Name = GetString(video, "name"),
                Key = key,
                Site = GetString(video, "site"),
                VideoType = GetString(video, "type"),
                Language = GetString(video, "iso_639_1"),
                Country = GetString(video, "iso_3166_1"),
                Size = GetInt(video, "size"),
                IsOfficial = GetBool(video, "official"),
                PublishedAt = GetString(video, "published_at")
            });
        }
    }

    private static void AddArtwork(OnlineMetadataNormalizedData data, JsonElement root)
    {
        if (!TryGetObject(root, "images", out var images))
        {
            return;
        }

        // Images are added as posters first, then backdrops, logos and stills. They are not
        // filtered, so a missing file_path gives an empty FilePath.
        foreach (var (property, artworkType) in ArtworkProperties)
        {
            foreach (var image in EnumerateArray(images, property))
            {
                data.Artwork.Add(new OnlineMetadataArtwork
                {
                    ArtworkType = artworkType,
                    FilePath = GetString(image, "file_path"),
                    Language = GetString(image, "iso_639_1"),
                    Width = GetInt(image, "width"),
                    Height = GetInt(image, "height"),
                    AspectRatio = GetDouble(image, "aspect_ratio"),
                    VoteAverage = GetDouble(image, "vote_average"),
                    VoteCount = GetInt(image, "vote_count")
                });
            }
        }
    }

    private static void AddFacts(OnlineMetadataNormalizedData data, JsonElement root)
    {
        foreach (var property in DetailFactProperties)
        {
            // For example, a runtime of 142 becomes the detail fact runtime = "142", because
            // numbers keep their literal text.
            AddFact(data, "detail", property, GetString(root, property), "");
        }

        // Movie release_dates: per-country certification and release date (ProviderId = TMDb release type).
        if (TryGetObject(root, "release_dates", out var releaseDates))
        {
            foreach (var country in EnumerateArray(releaseDates, "results"))
            {
                var countryCode = GetString(country, "iso_3166_1");
                // Each release adds a certification fact with an empty provider id and a
                // release_date fact keyed by the release type. So a country with two releases both
                // certified "PG-13" keeps one certification fact and two release_date facts.
                foreach (var release in EnumerateArray(country, "release_dates"))
                {
                    AddFact(data, "certification", countryCode, GetString(release, "certification"), "");
                    AddFact(data, "release_date", countryCode, GetString(release, "release_date"), GetString(release, "type"));
                }
            }
        }

        // Tv content_ratings: per-country certification.
        if (TryGetObject(root, "content_ratings", out var contentRatings))
        {
            foreach (var rating in EnumerateArray(contentRatings, "results"))
            {
                // Series ratings go into the same "certification" namespace as movie release
                // certifications, keyed by country code.
                AddFact(data, "certification", GetString(rating, "iso_3166_1"), GetString(rating, "rating"), "");
            }
        }
    }

    private static void AddFact(OnlineMetadataNormalizedData data, string factNamespace, string name, string value, string providerId)
    {
        // A fact is skipped when its value is empty, or when its namespace, name, value and
        // provider id all match an existing fact.
        if (value.Length == 0
            || data.Facts.Any(fact => fact.Namespace == factNamespace && fact.Name == name && fact.Value == value && fact.ProviderId == providerId))
        {
            return;
        }

        // DisplayOrder is the number of facts already in the same namespace, so each namespace
        // counts 0, 1, 2 and so on in insertion order. For example, the first certification gets 0
        // even after several detail facts.
        data.Facts.Add(new OnlineMetadataFact
        {
            Namespace = factNamespace,
            Name = name,
            Value = value,
            ProviderId = providerId,
            DisplayOrder = data.Facts.Count(fact => fact.Namespace == factNamespace)
        });
    }

    /// <summary>
    /// Succeeds only when both the element and the property are objects. On failure, value is
    /// default with kind Undefined, so further lookups on it also yield nothing.
    /// </summary>
    private static bool TryGetObject(JsonElement element, string propertyName, out JsonElement value)
    {
        if (element.ValueKind == JsonValueKind.Object
            && element.TryGetProperty(propertyName, out value)
            && value.ValueKind == JsonValueKind.Object)
        {
            return true;
        }

        value = default;
        return false;
    }

    private static IEnumerable<JsonElement> EnumerateArray(JsonElement element, string propertyName)
    {
        // Returns an empty sequence for a missing or non-array property, so callers can loop
        // without checks.
        return element.ValueKind == JsonValueKind.Object
               && element.TryGetProperty(propertyName, out var value)
               && value.ValueKind == JsonValueKind.Array
            ? value.EnumerateArray()
            : Enumerable.Empty<JsonElement>();
    }

    private static string GetString(JsonElement element, string propertyName)
    {
        return element.ValueKind == JsonValueKind.Object && element.TryGetProperty(propertyName, out var value)
            ? ToText(value)
            : "";
    }

    private static string ToText(JsonElement value)
    {
        // Strings are trimmed and numbers keep their literal text, so 7.5 stays "7.5". True,
        // false, null, objects and arrays become empty text.
        return value.ValueKind switch
        {
            JsonValueKind.String => value.GetString()?.Trim() ?? "",
            JsonValueKind.Number => value.GetRawText(),
            _ => ""
        };
    }

    private static int GetInt(JsonElement element, string propertyName, int fallback = 0)
    {
        // Only whole numbers that fit an Int32 count. For example, 7.5, the string "7" or a
        // missing property all return the fallback.
        return element.ValueKind == JsonValueKind.Object
               && element.TryGetProperty(propertyName, out var value)
               && value.ValueKind == JsonValueKind.Number
               && value.TryGetInt32(out var result)
            ? result
            : fallback;
    }

    private static bool GetBool(JsonElement element, string propertyName)
    {
        return element.ValueKind == JsonValueKind.Object
               && element.TryGetProperty(propertyName, out var value)
               && value.ValueKind == JsonValueKind.True;
    }

    private static double GetDouble(JsonElement element, string propertyName)
    {
        // Missing or non-numeric values read as 0.
        return element.ValueKind == JsonValueKind.Object
               && element.TryGetProperty(propertyName, out var value)
               && value.ValueKind == JsonValueKind.Number
               && value.TryGetDouble(out var result)
            ? result
            : 0;
    }
}
