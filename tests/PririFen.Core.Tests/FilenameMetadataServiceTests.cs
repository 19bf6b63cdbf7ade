/*
 * Tests reading title, year, quality, actors and dubbing or subtitle languages out of file and
 * folder names. The names are parsed with no masks, with user masks filtered by category and
 * enabled state, and with the default masks from ConfigService.
 */
using PririFen.Config;
using PririFen.Services;

namespace PririFen.Core.Tests;

public class FilenameMetadataServiceTests
{
    [Fact]
    public void Parse_FileNameWithoutMask_ReadsTitleYearQualityAndMarkers()
    {
        var metadata = FilenameMetadataService.Parse(Path.Combine("Filmy", "Pelíšky (1999) CZ dabing EN tit 1080p.mkv"), null, "Filmy");

        Assert.Equal(("Pelíšky", 1999, "1080p"), (metadata.Title, metadata.Year, metadata.Quality));
        // Dubbing and subtitles come from the "CZ dabing" and "EN tit" markers, which together
        // also form the language description.
        Assert.Equal(("CZ", "EN", "CZ dabing, EN tit"), (metadata.Dubbing, metadata.Subtitles, metadata.LanguageInfoDescription));
        Assert.False(metadata.IsFromImportMask);
    }

    [Fact]
    public void Parse_UserMaskOfTheCategory_TakesPrecedence()
    {
        // The first mask belongs to another category and the second is disabled, so only the third
        // is expected to apply to a "Filmy" file. Its trailing * leaves "CZ-Dab SK Titulky" to be
        // read as language markers.
        ImportMask[] masks =
        [
            new() { Pattern = "{Title} [{Year}]*", Category = "Dokumenty" },
            new() { Pattern = "{Year} - {Title} - {Quality}*", IsEnabled = false },
            new() { Pattern = "{Year} - {Title} ({Actors}) {Quality}*" }
        ];

        var metadata = FilenameMetadataService.Parse("1999 - Pelíšky (Jiří Kodet, Ben Titus) 2160p CZ-Dab SK Titulky.mkv", masks, "Filmy");

        Assert.True(metadata.IsFromImportMask);
        Assert.Equal(("Pelíšky", 1999, "2160p"), (metadata.Title, metadata.Year, metadata.Quality));
        Assert.Equal("Jiří Kodet, Ben Titus", metadata.Actors);
        Assert.Equal(("CZ", "SK"), (metadata.Dubbing, metadata.Subtitles));
    }

    [Fact]
    public void Parse_DefaultMasks_ReadOriginalTitleAndDottedNames()
    {
        var masks = ConfigService.CreateDefaultImportMasks();

        // The default masks are expected to split "Title - Original title (Year)" and to treat
        // dots as word separators.
        var czech = FilenameMetadataService.Parse("Pelíšky - Cosy Dens (1999) CZ dabing.mkv", masks);
        var dotted = FilenameMetadataService.Parse("The.Matrix.1999.1080p.BluRay.mkv", masks);

        Assert.Equal(("Pelíšky", "Cosy Dens", 1999, "CZ"), (czech.Title, czech.OriginalTitle, czech.Year, czech.Dubbing));
        Assert.Equal(("The Matrix", 1999, "1080p"), (dotted.Title, dotted.Year, dotted.Quality));
    }

    [Theory]
    [InlineData("", "")]
    [InlineData("(1999) 1080p.mkv", "(1999) 1080p")]
    [InlineData("1917 (2019).mp4", "1917")]
    [InlineData("CZ dabing.avi", "CZ dabing")]
    public void Parse_EmptyOrOddName_StillGivesTitle(string fileName, string expectedTitle)
    {
        Assert.Equal(expectedTitle, FilenameMetadataService.Parse(fileName, ConfigService.CreateDefaultImportMasks()).Title);
    }

    [Fact]
    public void Parse_FolderName_KeepsDotsThatAreNotAnExtension()
    {
        // With no extension, the trailing ".1966" is read as the year instead of being dropped as
        // an extension.
        var metadata = FilenameMetadataService.Parse("Star.Trek.1966");

        Assert.Equal(("Star Trek", 1966), (metadata.Title, metadata.Year));
    }
}
