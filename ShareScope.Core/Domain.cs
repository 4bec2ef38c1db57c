namespace ShareScope.Core;

/// <summary>Lists computers from the directory without changing anything.</summary>
public interface IComputerDirectory
{
    /// <summary>
    /// The flag selects the query scope; the result comes back as a single value.
    /// </summary>
    ComputerQueryResult Query(bool serversOrganizationalUnitOnly);
}

/// <summary>Resolves a group identity into expanded members.</summary>
public interface IGroupMembershipResolver
{
    GroupExpansion Expand(string identity);
}
