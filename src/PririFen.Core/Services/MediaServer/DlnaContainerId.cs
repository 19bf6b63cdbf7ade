/*
 * Turns a category name into a DLNA object ID and back: the trimmed name's UTF-8 bytes become
 * uppercase hex after a prefix, and parsing rejects a missing prefix, malformed hex or a blank
 * result.
 */
using System.Text;

namespace PririFen.Services.MediaServer;

public static class DlnaContainerId
{
    private const string CategoryPrefix = "c.";

    public static string CreateCategoryId(string category)
    {
        // For example, " Media " becomes "c.4D65646961".
        return CategoryPrefix + Convert.ToHexString(Encoding.UTF8.GetBytes(category.Trim()));
    }

    public static bool TryParseCategoryId(string objectId, out string category)
    {
        category = "";
        if (string.IsNullOrWhiteSpace(objectId) ||
            !objectId.StartsWith(CategoryPrefix, StringComparison.Ordinal))
        {
            return false;
        }

        try
        {
            // Odd-length or non-hex text throws FormatException, which is reported as false.
            var bytes = Convert.FromHexString(objectId[CategoryPrefix.Length..]);
            category = Encoding.UTF8.GetString(bytes);
            return !string.IsNullOrWhiteSpace(category);
        }
        catch (FormatException)
        {
            return false;
        }
    }
}
