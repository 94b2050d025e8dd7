// Stand-in for the Misadex.IpAccess package's rules for entries and patterns, and for how an
// address is matched against them. No registry serves the package.
namespace Misadex.IpAccess;

using System.Globalization;
using System.Net;
using System.Net.Sockets;

/// <summary>The rules every list of entries keeps.</summary>
public static class IpAccessRules
{
    /// <summary>The longest description an entry may have.</summary>
    const int MaxDescription = 100;

    /// <summary>
    /// The first problem of a list: none at all where addresses are required, else the first
    /// entry that is not a pattern, has no description or too long a one, or repeats a network.
    /// </summary>
    public static EntryProblem? CheckEntries(IReadOnlyList<IpEntry> entries, bool addressesRequired = false, bool allowRanges = true)
    {
        if (addressesRequired && entries.Count == 0)
        {
            return new EntryProblem(EntryProblemKind.NoAddresses, "");
        }

        HashSet<IpNetwork> seen = [];

        foreach (IpEntry entry in entries)
        {
            if (Parse(entry.Ip, allowRanges, out IpNetwork network) is { } pattern)
            {
                return new EntryProblem(EntryProblemKind.NotAPattern, entry.Ip) { Pattern = pattern };
            }

            if (string.IsNullOrWhiteSpace(entry.Description))
            {
                return new EntryProblem(EntryProblemKind.NoDescription, entry.Ip);
            }

            if (entry.Description.Length > MaxDescription)
            {
                return new EntryProblem(EntryProblemKind.DescriptionTooLong, entry.Ip);
            }

            // 10.0.0.1 and 10.0.0.1/32 are one network, so the second is a duplicate.
            if (!seen.Add(network))
            {
                return new EntryProblem(EntryProblemKind.Duplicate, entry.Ip);
            }
        }

        return null;
    }

    /// <summary>Whether the address lies in the network of any entry; no address matches nothing.</summary>
    internal static bool Matches(IPAddress? address, IEnumerable<IpEntry> entries) =>
        address is not null && entries.Any(entry => Parse(entry.Ip, allowRanges: true, out IpNetwork network) is null && network.Holds(address));

    /// <summary>
    /// Reads a pattern, an IPv4 address of four parts or an IPv6 address, optionally with
    /// <c>/prefix</c>, into its network; the problem where it is not one.
    /// </summary>
    internal static PatternProblem? Parse(string ip, bool allowRanges, out IpNetwork network)
    {
        network = default;
        string text = ip.Trim();
        int slash = text.IndexOf('/');
        string addressText = slash < 0 ? text : text[..slash];

        // IPAddress.TryParse also takes the short IPv4 forms, "10.1" for 10.0.0.1, which no one
        // means in a list.
        if (!IPAddress.TryParse(addressText, out IPAddress? address)
            || (address.AddressFamily == AddressFamily.InterNetwork && addressText.Split('.').Length != 4))
        {
            return new PatternProblem(PatternProblemKind.NotAnAddress);
        }

        IpNetwork full = IpNetwork.Of(address);
        int max = full.Prefix;
        int prefix = max;

        if (slash >= 0 && !(int.TryParse(text[(slash + 1)..], NumberStyles.None, CultureInfo.InvariantCulture, out prefix) && prefix <= max))
        {
            return new PatternProblem(PatternProblemKind.BadPrefix, MaxPrefix: max);
        }

        if (prefix < max && !allowRanges)
        {
            return new PatternProblem(PatternProblemKind.Range, MaxPrefix: max);
        }

        network = full with { Prefix = prefix };

        if ((network.Number & network.HostBits) != 0)
        {
            return new PatternProblem(PatternProblemKind.HostBits, (network with { Number = network.Number & ~network.HostBits }).ToString(), max);
        }

        return null;
    }
}

/// <summary>A network: its length in bits (32 or 128), its number, and how many leading bits are fixed.</summary>
internal readonly record struct IpNetwork(int Length, UInt128 Number, int Prefix)
{
    /// <summary>The address as a network of one.</summary>
    internal static IpNetwork Of(IPAddress address)
    {
        byte[] bytes = address.GetAddressBytes();
        UInt128 number = 0;

        foreach (byte part in bytes)
        {
            number = number << 8 | part;
        }

        return new IpNetwork(bytes.Length * 8, number, bytes.Length * 8);
    }

    /// <summary>The bits past the prefix.</summary>
    internal UInt128 HostBits => Prefix == Length ? 0 : UInt128.MaxValue >> (128 - Length + Prefix);

    /// <summary>Whether the address lies in this network; an IPv4-mapped IPv6 address counts as IPv4.</summary>
    internal bool Holds(IPAddress address)
    {
        IpNetwork at = Of(address.IsIPv4MappedToIPv6 ? address.MapToIPv4() : address);
        return at.Length == Length && (at.Number & ~HostBits) == Number;
    }

    /// <summary>Written as <c>address/prefix</c>.</summary>
    public override string ToString()
    {
        byte[] bytes = new byte[Length / 8];
        UInt128 number = Number;

        for (int i = bytes.Length - 1; i >= 0; i--, number >>= 8)
        {
            bytes[i] = (byte)number;
        }

        return $"{new IPAddress(bytes)}/{Prefix}";
    }
}
