/*
 * Maps a two-character hexadecimal nation code from a tachograph card to the short country text
 * printed on the card face, through a single string switch with a fallback value.
 */
namespace Zalrodex.Util
{
    /// <summary>
    /// Holds no state, and GetCardNation is a pure lookup.
    /// </summary>
    static public class CardHelper
    {
        /// <summary>
        /// Translates the ID of the card owner country to the literals that appear on the front of the card
        /// </summary>
        static public string GetCardNation(string hexNation)
        {
            // Matching is exact and case-sensitive, so 0b, a single digit such as 1, or a longer
            // string all miss every case and return RFU. A null input also takes the default
            // branch.
            switch (hexNation)
            {
                // Code 00 gives three spaces, not an empty string, so the result is never empty.
                case "00":
                    return "   ";
                case "01":
                    return "A";
                case "02":
                    return "AL";
                case "03":
                    return "AND";
                case "04":
                    return "ARM";
                case "05":
                    return "AZ";
                case "06":
                    return "B";
                case "07":
                    return "BG";
                case "08":
                    return "BIH";
                case "09":
                    return "BY";
                // Case order has no effect in a switch, so entries such as 19 placed among the 0x
                // codes still match normally.
                case "19":
                    return "HR";
                case "0B":
                    return "CY";
                case "0C":
                    return "CZ";
                case "0E":
                    return "DK";
                case "10":
                    return "EST";
                case "14":
                    return "FO";
                case "12":
                    return "FIN";
                case "11":
                    return "F";
                case "16":
                    return "GE";
                case "0D":
                    return "D";
                case "17":
                    return "GR";
                case "18":
                    return "H";
                case "1C":
                    return "IS";
                case "1B":
                    return "IRL";
                case "1A":
                    return "I";
                case "1D":
                    return "KZ";
                case "20":
                    return "LV";
                case "13":
                    return "FL";
                case "1F":
                    return "LT";
                case "1E":
                    return "L";
                case "21":
                    return "M";
                case "23":
                    return "MD";
                case "22":
                    return "MC";
                case "34":
                    return "MNE";
                case "26":
                    return "NL";
                case "24":
                    return "MK";
                case "25":
                    return "N";
                case "28":
                    return "PL";
                case "27":
                    return "P";
                case "29":
                    return "RO";
                case "2B":
                    return "RUS";
                case "2A":
                    return "RSM";
                case "35":
                    return "SRB";
                case "2D":
                    return "SK";
                case "2E":
                    return "SLO";
                case "0F":
                    return "E";
                case "2C":
                    return "S";
                case "0A":
                    return "CH";
                case "37":
                    return "TJ";
                case "30":
                    return "TR";
                case "2F":
                    return "TM";
                case "31":
                    return "UA";
                case "15":
                    return "UK";
                case "36":
                    return "UZ";
                case "32":
                    return "V";
                case "33":
                    return "YU";
                // FD, FE and FF are the only codes above 37 that have their own literals.
                case "FD":
                    return "EC";
                case "FE":
                    return "EUR";
                case "FF":
                    return "WLD";
                // There are no cases between 37 and FD, so codes in that gap, such as 38 or 80,
                // return RFU like any other unlisted input.
                default:
                    return "RFU";
            }
        }
    }
}
