/*
 * Feeds TMDB-style JSON strings straight to the static normalizer and checks the credits, keywords
 * and external ids it extracts. The movie sample has flat cast and crew under credits plus
 * keywords.keywords. The TV sample carries both credits and aggregate_credits, with nested roles
 * and jobs, plus keywords.results. Malformed input must yield empty data instead of an exception.
 */
using PririFen.Services;

namespace PririFen.Core.Tests;

public class TmdbMetadataNormalizerTests
{
    [Fact]
    public void Normalize_MovieJson_ExtractsCreditsKeywordsAndExternalIds()
    {
        const string json = """
        {
          "id": 603,
          "imdb_id": "tt0133093",
          "credits": {
            "cast": [
              { "id": 6384, "name": "Keanu Reeves", "character": "Neo", "credit_id": "52fe425bc3a36847f80181c1", "order": 0, "profile_path": "/keanu.jpg" }
            ],
            "crew": [
              { "id": 9339, "name": "Lana Wachowski", "department": "Directing", "job": "Director", "credit_id": "52fe425bc3a36847f8018207" }
            ]
          },
          "keywords": { "keywords": [ { "id": 310, "name": "artificial intelligence" } ] },
          "external_ids": { "id": 603, "imdb_id": "tt0133093", "wikidata_id": "Q83495", "facebook_id": null }
        }
        """;

        var data = TmdbMetadataNormalizer.Normalize(json);

        var cast = Assert.Single(data.Credits, credit => credit.CreditType == "cast");
        // Numeric ids come back as strings: 6384 becomes "6384".
        Assert.Equal("6384", cast.PersonId);
        Assert.Equal("Keanu Reeves", cast.Name);
        Assert.Equal("Neo", cast.CharacterName);
        Assert.Equal("/keanu.jpg", cast.ProfilePath);

        var director = Assert.Single(data.Credits, credit => credit.CreditType == "crew");
        Assert.Equal("Lana Wachowski", director.Name);
        Assert.Equal("Directing", director.Department);
        Assert.Equal("Director", director.Job);

        var keyword = Assert.Single(data.Keywords);
        Assert.Equal("310", keyword.ProviderId);
        Assert.Equal("artificial intelligence", keyword.Name);

        // The tmdb entry comes from the top-level id 603; imdb_id appears both at top level and
        // under external_ids yet is listed once, and the null facebook_id adds nothing.
        Assert.Equal(
            new[] { "tmdb=603", "imdb=tt0133093", "wikidata=Q83495" },
            data.ExternalIds.Select(externalId => $"{externalId.Source}={externalId.Value}"));
    }

    [Fact]
    public void Normalize_TvJson_PrefersAggregateCreditsAndReadsKeywordResults()
    {
        const string json = """
        {
          "id": 1399,
          "credits": { "cast": [ { "id": 22970, "name": "Peter Dinklage", "character": "Tyrion Lannister", "order": 0 } ] },
          "aggregate_credits": {
            "cast": [
              { "id": 22970, "name": "Peter Dinklage", "order": 0, "roles": [ { "credit_id": "5256c8b219c2956ff6047cd8", "character": "Tyrion Lannister" } ] }
            ],
            "crew": [
              { "id": 9813, "name": "David Benioff", "department": "Writing", "jobs": [ { "credit_id": "5256c8c219c2956ff604a5d8", "job": "Screenplay" } ] }
            ]
          },
          "keywords": { "results": [ { "id": 6091, "name": "war" } ] }
        }
        """;

        var data = TmdbMetadataNormalizer.Normalize(json);

        // Only two credits result, so the plain credits cast is not added beside
        // aggregate_credits, even though both list the same actor.
        Assert.Equal(2, data.Credits.Count);
        var cast = Assert.Single(data.Credits, credit => credit.CreditType == "cast");
        // The credit id and character are read from the actor's roles entry, and the job from the
        // crew member's jobs entry, not from the person object itself.
        Assert.Equal("5256c8b219c2956ff6047cd8", cast.CreditId);
        Assert.Equal("Tyrion Lannister", cast.CharacterName);
        var crew = Assert.Single(data.Credits, credit => credit.CreditType == "crew");
        Assert.Equal("Screenplay", crew.Job);
        Assert.Equal("war", Assert.Single(data.Keywords).Name);
    }

    /// <summary>
    /// Empty text, text that is not JSON, and a JSON array at the root all count as unusable input.
    /// </summary>
    [Theory]
    [InlineData("")]
    [InlineData("not json")]
    [InlineData("[1, 2]")]
    public void Normalize_InvalidJson_ReturnsEmptyData(string json)
    {
        var data = TmdbMetadataNormalizer.Normalize(json);

        Assert.Empty(data.Credits);
        Assert.Empty(data.ExternalIds);
        Assert.Empty(data.Facts);
    }
}
