// Stand-in for the Misadex.IpAccess package's countries, on the regions .NET knows. No registry
// serves the package.
namespace Misadex.IpAccess;

using System.Globalization;

/// <summary>The countries a policy may name.</summary>
public static class IpCountries
{
    /// <summary>Whether the code is two letters A to Z naming a region; the invariant region "IV" is none.</summary>
    public static bool IsKnown(string code)
    {
        if (code.Length != 2 || !code.All(char.IsAsciiLetterUpper) || code == "IV")
        {
            return false;
        }

        try
        {
            _ = new RegionInfo(code);
            return true;
        }
        catch (ArgumentException)
        {
            return false;
        }
    }

    /// <summary>The country whose three-letter code or English name the text is, ignoring case: "DEU" or "germany" give DE.</summary>
    public static Country? SuggestionFor(string text) =>
        CultureInfo.GetCultures(CultureTypes.SpecificCultures)
                   .Select(culture => new RegionInfo(culture.Name))
                   .Where(region => string.Equals(region.ThreeLetterISORegionName, text, StringComparison.OrdinalIgnoreCase)
                                    || string.Equals(region.EnglishName, text, StringComparison.OrdinalIgnoreCase))
                   .Select(region => new Country(region.TwoLetterISORegionName))
                   .FirstOrDefault();
}
