/*
 * Checks that the next-episode lookup follows one series in season and episode order whatever the
 * list order, crosses into the next season, and returns null after the last episode.
 */
using PririFen.Models;
using PririFen.Services;

namespace PririFen.Core.Tests;

public class NextEpisodeServiceTests
{
    [Fact]
    public void FindNextEpisode_FollowsEpisodesAcrossSeasonEnds_AndEndsAfterTheLast()
    {
        MediaItem Episode(int season, int episode, string series = "Show") => new()
        {
            MediaType = "Series", SeriesTitle = series, Category = "Serialy", SeasonNumber = season, EpisodeNumber = episode
        };
        var items = new[] { Episode(2, 1), Episode(1, 3), Episode(1, 1), Episode(1, 2), Episode(1, 4, "Other") };

        Assert.Same(items[1], NextEpisodeService.FindNextEpisode(items, items[3].Id));
        // S1E3 leads to S2E1 and not to the other series' S1E4, so only episodes of the same
        // series are considered.
        Assert.Same(items[0], NextEpisodeService.FindNextEpisode(items, items[1].Id));
        Assert.Null(NextEpisodeService.FindNextEpisode(items, items[0].Id));
    }
}
