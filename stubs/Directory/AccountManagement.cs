// Stand-in for System.DirectoryServices.AccountManagement (not in Mono, and no domain here):
// the members that MemberOf calls, answering from this machine's accounts in /etc/passwd and
// /etc/group. A user's groups are its primary group and every group that lists it as a member.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace System.DirectoryServices.AccountManagement
{
    public enum ContextType
    {
        Machine = 0,
        Domain = 1,
        ApplicationDirectory = 2
    }

    public class PrincipalContext : IDisposable
    {
        /// <summary>
        /// The context type is only stored; lookups always read this machine's account files,
        /// whereas the library queries the domain for ContextType.Domain.
        /// </summary>
        public PrincipalContext(ContextType contextType)
        {
            ContextType = contextType;
        }

        public ContextType ContextType { get; private set; }

        // name:password:id:... lines of an account file
        internal IEnumerable<string[]> Entries(string path)
        {
            return File.ReadAllLines(path)
                .Where(line => line.Length > 0 && !line.StartsWith("#"))
                .Select(line => line.Split(':'));
        }

        public void Dispose()
        {
        }
    }

    public abstract class Principal : IDisposable
    {
        protected Principal(PrincipalContext context, string name)
        {
            Context = context;
            Name = name;
        }

        public PrincipalContext Context { get; private set; }

        public string Name { get; private set; }

        public override string ToString()
        {
            return Name;
        }

        public void Dispose()
        {
        }
    }

    public class GroupPrincipal : Principal
    {
        internal GroupPrincipal(PrincipalContext context, string name)
            : base(context, name)
        {
        }
    }

    public class UserPrincipal : Principal
    {
        private readonly string groupId;

        private UserPrincipal(PrincipalContext context, string name, string groupId)
            : base(context, name)
        {
            this.groupId = groupId;
        }

        public static UserPrincipal FindByIdentity(PrincipalContext context, string identityValue)
        {
            string[] account = context.Entries("/etc/passwd")
                .FirstOrDefault(fields => fields.Length > 3 && fields[0] == identityValue);
            return account == null ? null : new UserPrincipal(context, account[0], account[3]);
        }

        public PrincipalSearchResult<Principal> GetAuthorizationGroups()
        {
            var groups = Context.Entries("/etc/group")
                .Where(fields => fields.Length > 3
                    && (fields[2] == groupId || fields[3].Split(',').Contains(Name)))
                .Select(fields => (Principal)new GroupPrincipal(Context, fields[0]));
            return new PrincipalSearchResult<Principal>(groups.ToList());
        }
    }

    public class PrincipalSearchResult<T> : IEnumerable<T>, IDisposable
    {
        private readonly List<T> results;

        internal PrincipalSearchResult(List<T> results)
        {
            this.results = results;
        }

        public IEnumerator<T> GetEnumerator()
        {
            return results.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public void Dispose()
        {
        }
    }
}
