// Stand-in for System.DirectoryServices.AccountManagement: users and groups of the local machine
// or of a domain, looked up by SAM account name or SID, over the data in DirectoryData.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Security.Principal;

namespace System.DirectoryServices.AccountManagement
{
	public enum ContextType
	{
		Machine = 0,
		Domain = 1
	}

	public enum IdentityType
	{
		SamAccountName = 0,
		Sid = 4
	}

	/// <summary>
	/// The local machine's store, or a domain's by its DNS or NetBIOS name.
	/// </summary>
	public class PrincipalContext : IDisposable
	{
		readonly string name;

		public PrincipalContext(ContextType contextType)
			: this(contextType, null)
		{
		}

		public PrincipalContext(ContextType contextType, string name)
		{
			this.name = contextType == ContextType.Machine ? Environment.MachineName : name;
		}

		/// <summary>
		/// Throws as an unreachable server does when the domain is unknown.
		/// </summary>
		internal DirectoryStore Store
		{
			get
			{
				DirectoryStore store = DirectoryData.FindStore(name);
				if (store == null)
					throw new InvalidOperationException("The server could not be contacted.");
				return store;
			}
		}

		public void Dispose()
		{
		}
	}

	public abstract class Principal : IDisposable
	{
		internal readonly PrincipalContext Context;
		internal readonly DirectoryObject Entry;

		internal Principal(PrincipalContext context, DirectoryObject entry)
		{
			Context = context;
			Entry = entry;
		}

		public SecurityIdentifier Sid
		{
			get { return new SecurityIdentifier(Entry.Sid); }
		}

		public string SamAccountName
		{
			get { return Entry.Account; }
		}

		/// <summary>
		/// The account name on the machine; the common name (CN) in a domain.
		/// </summary>
		public string Name
		{
			get { return Entry.Dn == null ? Entry.Account : Entry.Dn.Substring(3, Entry.Dn.IndexOf(',') - 3); }
		}

		public string DisplayName
		{
			get { return Entry.DisplayName; }
		}

		internal static Principal Of(PrincipalContext context, DirectoryObject o)
		{
			return o.IsGroup ? (Principal)new GroupPrincipal(context, o) : new UserPrincipal(context, o);
		}

		internal static DirectoryObject Find(PrincipalContext context, IdentityType identityType, string identityValue, bool group)
		{
			return context.Store.Objects.FirstOrDefault(o => o.IsGroup == group && string.Equals(identityType == IdentityType.Sid ? o.Sid : o.Account, identityValue, StringComparison.OrdinalIgnoreCase));
		}

		public void Dispose()
		{
		}
	}

	public class UserPrincipal : Principal
	{
		/// <summary>
		/// A query filter for every user of the context.
		/// </summary>
		public UserPrincipal(PrincipalContext context)
			: base(context, null)
		{
		}

		internal UserPrincipal(PrincipalContext context, DirectoryObject entry)
			: base(context, entry)
		{
		}

		public static UserPrincipal FindByIdentity(PrincipalContext context, IdentityType identityType, string identityValue)
		{
			DirectoryObject o = Find(context, identityType, identityValue, false);
			return o == null ? null : new UserPrincipal(context, o);
		}
	}

	public class GroupPrincipal : Principal
	{
		/// <summary>
		/// A query filter for every group of the context.
		/// </summary>
		public GroupPrincipal(PrincipalContext context)
			: base(context, null)
		{
		}

		internal GroupPrincipal(PrincipalContext context, DirectoryObject entry)
			: base(context, entry)
		{
		}

		public static GroupPrincipal FindByIdentity(PrincipalContext context, IdentityType identityType, string identityValue)
		{
			DirectoryObject o = Find(context, identityType, identityValue, true);
			return o == null ? null : new GroupPrincipal(context, o);
		}

		/// <summary>
		/// With recursive true, the users of this group and of every group nested in it, each once.
		/// </summary>
		public PrincipalSearchResult<Principal> GetMembers(bool recursive)
		{
			return new PrincipalSearchResult<Principal>(Entry.GetMembers(recursive).Select(o => Of(Context, o)).ToList());
		}
	}

	/// <summary>
	/// Finds every principal of the query filter's kind in its context.
	/// </summary>
	public class PrincipalSearcher : IDisposable
	{
		public Principal QueryFilter { get; set; }

		public PrincipalSearchResult<Principal> FindAll()
		{
			bool groups = QueryFilter is GroupPrincipal;
			return new PrincipalSearchResult<Principal>(QueryFilter.Context.Store.Objects.Where(o => o.IsGroup == groups).Select(o => Principal.Of(QueryFilter.Context, o)).ToList());
		}

		public void Dispose()
		{
		}
	}

	public class PrincipalSearchResult<T> : IEnumerable<T>, IDisposable
	{
		readonly List<T> items;

		internal PrincipalSearchResult(List<T> items)
		{
			this.items = items;
		}

		public IEnumerator<T> GetEnumerator()
		{
			return items.GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return items.GetEnumerator();
		}

		public void Dispose()
		{
		}
	}
}
