using System.Collections.Generic;

namespace ShareScope.Core;

/// <summary>One access entry that applies to an identity on a share or folder.</summary>
/// <param name="Server">The server that holds the share.</param>
/// <param name="Share">The share name.</param>
/// <param name="Path">The path the entry was read from.</param>
/// <param name="Layer">Whether the entry sits on the share or on the NTFS folder.</param>
/// <param name="IdentityOnAce">The identity named on the access entry.</param>
/// <param name="Via">How the searched identity reached the entry.</param>
/// <param name="Rights">Human rights text for the entry.</param>
/// <param name="Effect">Allow or Deny.</param>
/// <param name="Inherited">True when the entry was inherited from a parent folder.</param>
/// <param name="AppliesTo">Which objects below the folder the entry reaches.</param>
public sealed record AccessHit(
    string Server,
    string Share,
    string Path,
    PermissionLayer Layer,
    string IdentityOnAce,
    string Via,
    string Rights,
    AceEffect Effect,
    bool Inherited,
    string AppliesTo);

/// <summary>One row returned by the computer query.</summary>
public sealed record ComputerQueryResult
{
    /// <summary>
    /// No argument is checked. Computers and Message are stored exactly as passed, null included,
    /// so callers that fail should pass an empty list, as the directory below does.
    /// </summary>
    public ComputerQueryResult(bool Succeeded, IReadOnlyList<string> Computers, string Message)
    {
        this.Succeeded = Succeeded;
        this.Computers = Computers;
        this.Message = Message;
    }

    /// <summary>False when the machine is not domain joined or the directory could not be reached.</summary>
    public bool Succeeded { get; init; }

    /// <summary>Computer short names, sorted for display.</summary>
    public IReadOnlyList<string> Computers { get; init; }

    /// <summary>A short explanation when the query could not run.</summary>
    public string Message { get; init; }

    /// <summary>
    /// Callers can write var (ok, computers, message) = result. Positional unpacking depends on
    /// this out-parameter order matching the constructor's.
    /// </summary>
    public void Deconstruct(out bool Succeeded, out IReadOnlyList<string> Computers, out string Message)
    {
        Succeeded = this.Succeeded;
        Computers = this.Computers;
        Message = this.Message;
    }
}
