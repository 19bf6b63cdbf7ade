/*
 * Finds the episode that follows a given item in the same series. The instance method loads every
 * stored item from a database file and hands them to the static overload, which does all the
 * matching in memory.
 */
using PririFen.Database;
using PririFen.Models;

namespace PririFen.Services;

public sealed class NextEpisodeService
{
    /// <summary>
    /// Returns null rather than throwing for a blank path or id, or for a missing database file. A
    /// new DatabaseService is created on every call.
    /// </summary>
    public MediaItem? FindNextEpisode(string databasePath, string currentMediaItemId)
    {
        if (string.IsNullOrWhiteSpace(databasePath) || string.IsNullOrWhiteSpace(currentMediaItemId) || !File.Exists(databasePath))
        {
            return null;
        }

        return FindNextEpisode(new DatabaseService(databasePath).GetAllMediaItems(), currentMediaItemId);
    }

    /// <summary>
    /// The current item must be a Series with a title and both numbers, otherwise the result is
    /// null. Candidates share its series title and category, ignoring case, and come strictly after
    /// it. The lowest season wins, then the lowest episode, then the relative path. From S01E10,
    /// S01E12 beats S02E01, and a duplicate S01E10 is never returned.
    /// </summary>
    public static MediaItem? FindNextEpisode(IEnumerable<MediaItem> items, string currentMediaItemId)
    {
        ArgumentNullException.ThrowIfNull(items);

        var itemList = items.ToList();
        var current = itemList.FirstOrDefault(item => item.Id.Equals(currentMediaItemId, StringComparison.OrdinalIgnoreCase));
        if (current is null
            || !current.MediaType.Equals("Series", StringComparison.OrdinalIgnoreCase)
            || string.IsNullOrWhiteSpace(current.SeriesTitle)
            || current.SeasonNumber is null
            || current.EpisodeNumber is null)
        {
            return null;
        }

        return itemList
            .Where(item => !item.Id.Equals(current.Id, StringComparison.OrdinalIgnoreCase))
            .Where(item => item.MediaType.Equals("Series", StringComparison.OrdinalIgnoreCase))
            .Where(item => item.SeriesTitle.Equals(current.SeriesTitle, StringComparison.OrdinalIgnoreCase))
            .Where(item => item.Category.Equals(current.Category, StringComparison.OrdinalIgnoreCase))
            .Where(item => item.SeasonNumber is not null
                && item.EpisodeNumber is not null
                && (item.SeasonNumber.Value > current.SeasonNumber.Value
                    || item.SeasonNumber.Value == current.SeasonNumber.Value && item.EpisodeNumber.Value > current.EpisodeNumber.Value))
            .OrderBy(item => item.SeasonNumber)
            .ThenBy(item => item.EpisodeNumber)
            .ThenBy(item => item.RelativePath, StringComparer.OrdinalIgnoreCase)
            .FirstOrDefault();
    }
}
