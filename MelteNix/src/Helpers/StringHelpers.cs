/*
 * Turns person names and network details into display strings. GetDisplayName applies the chosen
 * NameCasing to each name part, then joins the parts by NameFormat, using SafeSubString to take
 * initials from names that may be empty. GetSubnetAddress masks an address byte by byte, and the
 * two remaining methods map enum values to labels. The methods share no state and can be called in
 * any order.
 */
using System.Net;
using System.Net.NetworkInformation;
using LanviTia.CommonData.Enums;
using Microsoft.WindowsAPICodePack.Net;

namespace MelteNix.Helpers;

public static class StringHelpers
{
    public static string GetDisplayName(string? lastName, string? firstName,
        NameFormat nameFormat,
        NameCasing nameCasing)
    {
        // Stays empty if nameFormat matches no case below, so an unhandled format yields an empty
        // string, not an exception.
        var name = string.Empty;

        var lastNameCased = string.Empty;
        if (lastName is not null)
        {
            // Title uppercases only the last name, while Upper uppercases both parts; any other
            // casing leaves the text as given.
            lastNameCased = nameCasing is NameCasing.Upper or NameCasing.Title
                ? lastName.ToUpperInvariant()
                : lastName;
        }

        var firstNameCased = string.Empty;
        if (firstName is not null)
        {
            firstNameCased = nameCasing is NameCasing.Upper
                ? firstName.ToUpperInvariant()
                : firstName;
        }

        var comma = ",";
        // Without a first name the comma is dropped, so LastFirst and LastInitial give just the
        // trimmed last name instead of a trailing comma.
        if (string.IsNullOrEmpty(firstNameCased))
        {
            comma = "";
        }

        switch (nameFormat)
        {
            case NameFormat.LastOnly:
                name = lastNameCased.Trim();
                break;

            case NameFormat.FirstOnly:
                name = firstNameCased.Trim();
                break;

            case NameFormat.LastFirst:
                name = $"{lastNameCased}{comma} {firstNameCased}".Trim();
                break;

            case NameFormat.FirstLast:
                name = $"{firstNameCased} {lastNameCased}".Trim();
                break;

            case NameFormat.InitialLast:
                // SafeSubString returns an empty string for an empty first name, and the final
                // Trim removes the leading space this leaves.
                name = $"{SafeSubString(firstNameCased, 0, 1)} {lastNameCased}".Trim();
                break;

            case NameFormat.FirstInitial:
                name = $"{firstNameCased} {SafeSubString(lastNameCased, 0, 1)}".Trim();
                break;

            case NameFormat.LastInitial:
                name = $"{lastNameCased}{comma} {SafeSubString(firstNameCased, 0, 1)}".Trim();
                break;
        }

        return name;
    }

    /// <summary>
    /// With startIndex 0 and length 1, as every caller here uses, a non-empty string gives its
    /// first character and an empty or null one gives an empty string.
    /// </summary>
    private static string SafeSubString(string? str, int startIndex, int length)
    {
        if (string.IsNullOrEmpty(str))
        {
            return string.Empty;
        }
        // A string shorter than length, or a start past its end, is returned whole rather than
        // cut.
        if (str.Length < length || startIndex > str.Length)
        {
            return str;
        }
        // Shortens length until startIndex + length fits, so Substring is not handed a range that
        // runs past the end.
        while (str.Length < startIndex + length)
        {
            length--;
        }
        return str.Substring(startIndex, length);
    }

    public static string GetSubnetAddress(this IPAddress address, IPAddress subnetMask)
    {
        var bAddress = address.GetAddressBytes();
        var bSubnetMask = subnetMask.GetAddressBytes();

        if (bAddress.Length != bSubnetMask.Length)
        {
            throw new ArgumentException("Lengths of IP address and subnet mask do not match.");
        }

        var result = new byte[bAddress.Length];
        for (var i = 0; i < result.Length; i++)
        {
            result[i] = (byte)(bAddress[i] & bSubnetMask[i]);
        }

        return new IPAddress(result).ToString().Replace(".0", ".X");
    }

    public static string NetworkCategoryToString(NetworkCategory? category)
    {
        // A null category and any value not listed both give "Unknown"; Authenticated is shown as
        // "Domain".
        return category.HasValue
            ? category.Value switch
            {
                NetworkCategory.Private => "Private",
                NetworkCategory.Public => "Public",
                NetworkCategory.Authenticated => "Domain",
                _ => "Unknown"
            }
            : "Unknown";
    }

    public static string NetworkInterfaceTypeToString(this NetworkInterfaceType netType)
    {
        switch (netType)
        {
            // Only Ethernet and Wireless80211 get a readable label; every other listed type
            // returns "???".
            case NetworkInterfaceType.Unknown:
                return "???";

            case NetworkInterfaceType.Ethernet:
                return "Ethernet";

            case NetworkInterfaceType.TokenRing:
                return "???";

            case NetworkInterfaceType.Fddi:
                return "???";

            case NetworkInterfaceType.BasicIsdn:
                return "???";

            case NetworkInterfaceType.PrimaryIsdn:
                return "???";

            case NetworkInterfaceType.Ppp:
                return "???";

            case NetworkInterfaceType.Loopback:
                return "???";

            case NetworkInterfaceType.Ethernet3Megabit:
                return "???";

            case NetworkInterfaceType.Slip:
                return "???";

            case NetworkInterfaceType.Atm:
                return "???";

            case NetworkInterfaceType.GenericModem:
                return "???";

            case NetworkInterfaceType.FastEthernetT:
                return "???";

            case NetworkInterfaceType.Isdn:
                return "???";

            case NetworkInterfaceType.FastEthernetFx:
                return "???";

            case NetworkInterfaceType.Wireless80211:
                return "Wi-Fi";

            case NetworkInterfaceType.AsymmetricDsl:
                return "???";

            case NetworkInterfaceType.RateAdaptDsl:
                return "???";

            case NetworkInterfaceType.SymmetricDsl:
                return "???";

            case NetworkInterfaceType.VeryHighSpeedDsl:
                return "???";

            case NetworkInterfaceType.IPOverAtm:
                return "???";

            case NetworkInterfaceType.GigabitEthernet:
                return "???";

            case NetworkInterfaceType.Tunnel:
                return "???";

            case NetworkInterfaceType.MultiRateSymmetricDsl:
                return "???";

            case NetworkInterfaceType.HighPerformanceSerialBus:
                return "???";

            case NetworkInterfaceType.Wman:
                return "???";

            case NetworkInterfaceType.Wwanpp:
                return "???";

            case NetworkInterfaceType.Wwanpp2:
                return "???";

            // Reached only by a value outside the listed members, such as an integer cast to the
            // enum.
            default:
                throw new ArgumentOutOfRangeException(nameof(netType), netType, null);
        }
    }
}
