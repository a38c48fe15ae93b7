// Stand-in for Active Directory off Windows, where the System.DirectoryServices package only throws
// PlatformNotSupportedException. It holds only the members PKI Auditor calls, and answers them from
// the LDIF file named by the environment variable PKI_AUDITOR_DIRECTORY: LDAP://RootDSE is the entry
// with the empty DN, LDAP://<DN> the entry with that DN, and searches run over the subtree below it.
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace System.DirectoryServices;

/// <summary>One entry of the LDIF file: its DN and its attributes, each with its values.</summary>
internal sealed class LdifEntry
{
    public string DistinguishedName { get; init; } = string.Empty;
    public Dictionary<string, List<object>> Attributes { get; } = new(StringComparer.OrdinalIgnoreCase);
}

/// <summary>Reads the LDIF file anew on each bind and search, so its changes show at once.</summary>
internal static class LdifDirectory
{
    public static List<LdifEntry> Load()
    {
        var path = Environment.GetEnvironmentVariable("PKI_AUDITOR_DIRECTORY");
        if (string.IsNullOrEmpty(path))
        {
            throw new COMException("The directory cannot be reached: PKI_AUDITOR_DIRECTORY names no LDIF file.");
        }

        var entries = new List<LdifEntry>();
        LdifEntry? entry = null;
        var lines = new List<string>();
        foreach (var line in File.ReadAllLines(path))
        {
            // A line that starts with one space continues the line before it.
            if (line.StartsWith(' ') && lines.Count > 0)
            {
                lines[^1] += line[1..];
            }
            else
            {
                lines.Add(line);
            }
        }

        foreach (var line in lines)
        {
            if (line.Length == 0)
            {
                entry = null;
                continue;
            }
            if (line.StartsWith('#'))
            {
                continue;
            }

            var colon = line.IndexOf(':');
            if (colon <= 0)
            {
                throw new FormatException($"Bad LDIF line: {line}");
            }
            var name = line[..colon];
            var isBase64 = line.Length > colon + 1 && line[colon + 1] == ':';
            var text = line[(colon + (isBase64 ? 2 : 1))..].Trim();

            if (name.Equals("dn", StringComparison.OrdinalIgnoreCase))
            {
                entry = new LdifEntry { DistinguishedName = text };
                // Every directory object carries its DN as the distinguishedName attribute.
                if (text.Length > 0)
                {
                    entry.Attributes["distinguishedName"] = new List<object> { text };
                }
                entries.Add(entry);
            }
            else if (entry != null)
            {
                object value = isBase64 ? Convert.FromBase64String(text) : text;
                if (!entry.Attributes.TryGetValue(name, out var values))
                {
                    entry.Attributes[name] = values = new List<object>();
                }
                values.Add(value);
            }
        }

        return entries;
    }

    public static string Normalize(string dn) => Regex.Replace(dn.Trim(), @"\s*([,=])\s*", "$1");

    /// <summary>The entry an LDAP:// path names; throws as an unbound entry does when there is none.</summary>
    public static LdifEntry Bind(string path)
    {
        var dn = path.StartsWith("LDAP://", StringComparison.OrdinalIgnoreCase) ? path[7..] : path;
        if (dn.Equals("RootDSE", StringComparison.OrdinalIgnoreCase))
        {
            dn = string.Empty;
        }

        return Load().FirstOrDefault(e => Normalize(e.DistinguishedName).Equals(Normalize(dn), StringComparison.OrdinalIgnoreCase))
            ?? throw new COMException($"There is no such object on the server: {path}");
    }

    /// <summary>
    /// The entries of the subtree below baseDn, the base included, that match the filter. The base
    /// entry has been bound by the searcher's root, which throws when it is missing.
    /// </summary>
    public static List<LdifEntry> Search(string baseDn, string filter)
    {
        var root = Normalize(baseDn);
        var position = 0;
        var matcher = ParseFilter(filter.Trim(), ref position);
        return Load()
            .Where(e => Normalize(e.DistinguishedName) is var dn &&
                        (dn.Equals(root, StringComparison.OrdinalIgnoreCase) || dn.EndsWith("," + root, StringComparison.OrdinalIgnoreCase)))
            .Where(matcher)
            .ToList();
    }

    // Filter grammar: (&f...), (|f...), (!f), (attr=value) with * matching any run of characters.
    private static Func<LdifEntry, bool> ParseFilter(string filter, ref int position)
    {
        if (position >= filter.Length || filter[position] != '(')
        {
            throw new ArgumentException($"The search filter is invalid: {filter}");
        }
        position++;

        Func<LdifEntry, bool> matcher;
        var op = filter[position];
        if (op is '&' or '|' or '!')
        {
            position++;
            var parts = new List<Func<LdifEntry, bool>>();
            while (position < filter.Length && filter[position] == '(')
            {
                parts.Add(ParseFilter(filter, ref position));
            }
            matcher = op switch
            {
                '&' => e => parts.All(p => p(e)),
                '|' => e => parts.Any(p => p(e)),
                _ => parts.Count == 1 ? e => !parts[0](e) : throw new ArgumentException($"The search filter is invalid: {filter}")
            };
        }
        else
        {
            var end = filter.IndexOf(')', position);
            var equals = filter.IndexOf('=', position);
            if (end < 0 || equals < 0 || equals > end)
            {
                throw new ArgumentException($"The search filter is invalid: {filter}");
            }
            var attribute = filter[position..equals];
            var pattern = new Regex("^" + string.Join(".*", filter[(equals + 1)..end].Split('*').Select(Regex.Escape)) + "$",
                RegexOptions.IgnoreCase | RegexOptions.Singleline);
            matcher = e => e.Attributes.TryGetValue(attribute, out var values) &&
                           values.OfType<string>().Any(v => pattern.IsMatch(v));
            position = end;
        }

        if (position >= filter.Length || filter[position] != ')')
        {
            throw new ArgumentException($"The search filter is invalid: {filter}");
        }
        position++;
        return matcher;
    }
}

/// <summary>A directory object named by an LDAP:// path, bound on first use.</summary>
public class DirectoryEntry : IDisposable
{
    private LdifEntry? _entry;

    public DirectoryEntry(string path)
    {
        Path = path;
    }

    public string Path { get; }

    internal LdifEntry Entry => _entry ??= LdifDirectory.Bind(Path);

    public PropertyCollection Properties => new(Entry);

    public void Dispose()
    {
    }
}

public class PropertyCollection
{
    private readonly LdifEntry _entry;

    internal PropertyCollection(LdifEntry entry)
    {
        _entry = entry;
    }

    public PropertyValueCollection this[string propertyName] =>
        new(_entry.Attributes.TryGetValue(propertyName, out var values) ? values : new List<object>());
}

public class PropertyValueCollection
{
    private readonly List<object> _values;

    internal PropertyValueCollection(List<object> values)
    {
        _values = values;
    }

    /// <summary>Null without values, the value itself with one, and an object[] with several.</summary>
    public object? Value => _values.Count switch
    {
        0 => null,
        1 => _values[0],
        _ => _values.ToArray()
    };
}

public class DirectorySearcher : IDisposable
{
    private readonly DirectoryEntry _searchRoot;

    public DirectorySearcher(DirectoryEntry searchRoot)
    {
        _searchRoot = searchRoot;
    }

    public string Filter { get; set; } = "(objectClass=*)";

    public StringCollection PropertiesToLoad { get; } = new();

    public SearchResultCollection FindAll() =>
        new(LdifDirectory.Search(_searchRoot.Entry.DistinguishedName, Filter)
            .Select(e => new SearchResult(e, PropertiesToLoad))
            .ToList());

    public SearchResult? FindOne() => FindAll().FirstOrDefault();

    public void Dispose()
    {
    }
}

public class SearchResultCollection : ReadOnlyCollection<SearchResult>, IDisposable
{
    internal SearchResultCollection(IList<SearchResult> results) : base(results)
    {
    }

    public void Dispose()
    {
    }
}

public class SearchResult
{
    internal SearchResult(LdifEntry entry, StringCollection propertiesToLoad)
    {
        // Only the requested properties come back, or all of them when none were named.
        Properties = new ResultPropertyCollection(entry.Attributes
            .Where(a => propertiesToLoad.Count == 0 || propertiesToLoad.Cast<string>().Contains(a.Key, StringComparer.OrdinalIgnoreCase))
            .ToDictionary(a => a.Key, a => a.Value, StringComparer.OrdinalIgnoreCase));
    }

    public ResultPropertyCollection Properties { get; }
}

public class ResultPropertyCollection
{
    private readonly Dictionary<string, List<object>> _properties;

    internal ResultPropertyCollection(Dictionary<string, List<object>> properties)
    {
        _properties = properties;
    }

    /// <summary>An empty collection for a property the result does not hold.</summary>
    public ResultPropertyValueCollection this[string name] =>
        new(_properties.TryGetValue(name, out var values) ? values : new List<object>());
}

public class ResultPropertyValueCollection : ReadOnlyCollection<object>
{
    internal ResultPropertyValueCollection(IList<object> values) : base(values)
    {
    }
}
