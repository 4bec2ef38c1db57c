/*
 * Normalizes a server name as typed by the user. Blank, ".", loopback addresses and this machine's
 * own name all count as local. For NetApi calls a local server becomes null, which targets the
 * local computer, while display and UNC forms use the machine name.
 */
using System;

namespace ShareScope.Windows;

internal static class ServerNames
{
    public static bool IsLocal(string server)
    {
        if (string.IsNullOrWhiteSpace(server))
        {
            return true;
        }

        var name = server.Trim().Trim('\\');
        return name.Length == 0 ||
               name == "." ||
               name == "localhost" ||
               name == "127.0.0.1" ||
               name == "::1" ||
               name.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase);
    }

    public static string? NetApi(string server)
        => IsLocal(server) ? null : server.Trim().Trim('\\');

    public static string Display(string server)
        => IsLocal(server) ? Environment.MachineName : server.Trim().Trim('\\');

    public static string UncHost(string server)
        => Display(server);
}
