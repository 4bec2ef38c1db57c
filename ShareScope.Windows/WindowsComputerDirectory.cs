/*
 * Lists enabled Windows Server computers from Active Directory, searching either the whole default
 * naming context or only an OU named Servers at the domain root. It reads the naming context from
 * RootDSE and runs a paged LDAP search. For each entry it takes the DNS host name, or else the
 * common name, and returns a sorted list, deduplicated ignoring case, with a summary message. Any
 * exception becomes an unsuccessful result that carries the exception message.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Linq;
using ShareScope.Core;

namespace ShareScope.Windows;

public sealed class WindowsComputerDirectory : IComputerDirectory
{
    public ComputerQueryResult Query(bool serversOrganizationalUnitOnly)
    {
        try
        {
            using var root = new DirectoryEntry("LDAP://RootDSE");
            string? namingContext = root.Properties["defaultNamingContext"]?.Value as string;
            // A missing naming context is taken to mean the computer is not domain-joined.
            if (string.IsNullOrWhiteSpace(namingContext))
            {
                return new ComputerQueryResult(false, Array.Empty<string>(),
                    "This computer does not appear to be domain-joined. Active Directory was not queried.");
            }

            // Example: naming context DC=corp,DC=example with the flag set gives
            // OU=Servers,DC=corp,DC=example.
            string path = serversOrganizationalUnitOnly
                ? "OU=Servers," + namingContext
                : namingContext;

            using var start = new DirectoryEntry("LDAP://" + path);
            // The filter keeps computer objects whose operatingSystem begins with "Windows Server"
            // and uses the bitwise-AND matching rule to exclude accounts with the disabled flag
            // (2) set in userAccountControl. PageSize makes the search return results in pages of
            // 300, so large directories are not cut off at the server's result limit.
            using var searcher = new DirectorySearcher(start)
            {
                Filter = "(&(objectCategory=computer)(operatingSystem=Windows Server*)" +
                         "(!(userAccountControl:1.2.840.113556.1.4.803:=2)))",
                PageSize = 300
            };
            // Only the two name attributes are fetched for each result.
            searcher.PropertiesToLoad.Add("cn");
            searcher.PropertiesToLoad.Add("dNSHostName");

            var names = new List<string>();
            using var results = searcher.FindAll();
            foreach (System.DirectoryServices.SearchResult result in results)
            {
                string? host = null;
                if (result.Properties["dNSHostName"].Count > 0)
                {
                    host = result.Properties["dNSHostName"][0]?.ToString();
                }

                if (string.IsNullOrWhiteSpace(host) && result.Properties["cn"].Count > 0)
                {
                    host = result.Properties["cn"][0]?.ToString();
                }

                if (!string.IsNullOrWhiteSpace(host))
                {
                    names.Add(host!.Trim());
                }
            }

            // Names that differ only in case collapse into one entry.
            var ordered = names
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(name => name, StringComparer.OrdinalIgnoreCase)
                .ToList();

            string scope = serversOrganizationalUnitOnly ? "the Servers OU" : "the domain";
            return new ComputerQueryResult(true, ordered,
                $"Found {ordered.Count} Windows Server computer{(ordered.Count == 1 ? "" : "s")} in {scope}.");
        }
        catch (Exception ex)
        {
            return new ComputerQueryResult(false, Array.Empty<string>(),
                "Active Directory could not be queried. Add server names manually. " + ex.Message);
        }
    }
}
