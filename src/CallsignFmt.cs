/*
 * Cleans up a raw callsign and swaps a known three-letter airline prefix for its shorter display
 * code, keeping the flight number that follows.
 */
namespace TorveRia;

public static class CallsignFmt
{
    // ICAO airline prefix -> IATA code for display
    static readonly Dictionary<string, string> Iata = new()
    {

    ["CCA"]="CA",["CES"]="MU",["CSN"]="CZ",["CHH"]="HU",["CXA"]="MF",["CSH"]="FM",
    ["CSC"]="3U",["CSZ"]="ZH",["CDG"]="SC",["OKA"]="BK",["CQH"]="9C",["CUA"]="KN",
    ["LKE"]="8L",["DKH"]="HO",["HXA"]="G5",["CHB"]="PN",["CQN"]="OQ",["GDC"]="CN",
    ["KNA"]="KY",["GCR"]="GS",["UEA"]="EU",["CBJ"]="JD",["HBH"]="NS",["TBA"]="TV",
    ["CDC"]="GJ",["EPA"]="DZ",["QDA"]="QW",["RLH"]="DR",["CUH"]="UQ",["FZA"]="FU",
    ["JYH"]="AQ",["CBG"]="GX",["YZR"]="Y8",["CGZ"]="GY",["CJX"]="RY",["CGN"]="9H",
    ["CGH"]="GT",["SNG"]="LT",["NMG"]="9D",["OTC"]="A6",["CAO"]="CA",["LHA"]="GI",
    ["HLF"]="I9",["CKK"]="CK",["CYZ"]="CF",["CSG"]="CZ",["CSS"]="O3",["JDL"]="JG",
    ["CTJ"]="HT",["CNW"]="CO",["HYT"]="YG",["CPA"]="CX",["CRK"]="HX",["HKE"]="UO",
    ["AMU"]="NX",["CAL"]="CI",["EVA"]="BR",["MDA"]="AE",["TTW"]="IT",["SJX"]="JX",
    ["UAE"]="EK",["QTR"]="QR",["AAL"]="AA",["UAL"]="UA",["DAL"]="DL",["BAW"]="BA",
    ["DLH"]="LH",["AFR"]="AF",["KLM"]="KL",["ANH"]="NH",["JAL"]="JL",["KAL"]="KE",
    ["AAR"]="OZ",["SIA"]="SQ",["THA"]="TG",["MAS"]="MH",["QFA"]="QF"

    };

    /// <summary>
    /// Returns an empty string for null input.
    /// </summary>
    public static string Display(string? callsign)
    {
        // Removing spaces before the prefix lookup lets a padded input such as "CCA 1234" match as
        // "CCA1234".
        var s = (callsign ?? "").Replace(" ", "").ToUpperInvariant();
        // The length check needs at least one character after the prefix, so a bare "CCA" stays as
        // it is. "CCA1234" becomes "CA1234", and the short-circuit means s[..3] is only evaluated
        // on strings longer than three.
        return s.Length > 3 && Iata.TryGetValue(s[..3], out var d) ? d + s[3..]
            : s; // Unknown prefix remains raw
    }
}
