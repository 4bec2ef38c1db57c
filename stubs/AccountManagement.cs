// Stand-in for the System.DirectoryServices.AccountManagement assembly, which Mono does not ship.
// It is not part of ShareScope: stubs/run builds it beside ShareScope.exe, with only the members
// that WindowsGroupResolver calls. This machine has no domain, so a domain context fails as it
// does on a computer that cannot reach one, and the resolver falls back to direct matches.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Security.Principal;

[assembly: AssemblyVersion("4.0.0.0")]

namespace System.DirectoryServices.AccountManagement
{
    public enum ContextType
    {
        Domain = 1
    }

    public enum IdentityType
    {
        SamAccountName = 0
    }

    public sealed class PrincipalContext : IDisposable
    {
        public PrincipalContext(ContextType contextType)
        {
            throw new InvalidOperationException("The server could not be contacted. This computer is not joined to a domain.");
        }

        public void Dispose()
        {
        }
    }

    // No context can be made here, so no principal or search result ever exists: the members
    // below are the ones the resolver's code names, and each says that no directory was read.
    public class Principal : IDisposable
    {
        private const string NoDirectory = "No directory context is available.";

        protected Principal()
        {
        }

        public SecurityIdentifier Sid => throw new InvalidOperationException(NoDirectory);

        public string SamAccountName => throw new InvalidOperationException(NoDirectory);

        public string Name => throw new InvalidOperationException(NoDirectory);

        public static Principal FindByIdentity(PrincipalContext context, string identityValue)
            => throw new InvalidOperationException(NoDirectory);

        public static Principal FindByIdentity(PrincipalContext context, IdentityType identityType, string identityValue)
            => throw new InvalidOperationException(NoDirectory);

        public PrincipalSearchResult<Principal> GetGroups() => throw new InvalidOperationException(NoDirectory);

        public void Dispose()
        {
        }
    }

    public class UserPrincipal : Principal
    {
        private UserPrincipal()
        {
        }

        public PrincipalSearchResult<Principal> GetAuthorizationGroups() => GetGroups();
    }

    public class PrincipalSearchResult<T> : IEnumerable<T>, IDisposable
    {
        private PrincipalSearchResult()
        {
        }

        public IEnumerator<T> GetEnumerator() => throw new InvalidOperationException("No directory context is available.");

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public void Dispose()
        {
        }
    }
}
