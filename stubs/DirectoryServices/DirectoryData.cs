// Stand-in for Active Directory and the local machine's account store: the data behind the
// System.DirectoryServices, .ActiveDirectory and .AccountManagement stand-ins, read from
// DirectoryData.xml beside the assembly. Password changes are kept in memory for the life of the
// process.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace System.DirectoryServices
{
	/// <summary>
	/// Lookups of the stand-in's accounts for other stand-ins (account-name translation, sign-in).
	/// </summary>
	public static class DirectoryData
	{
		internal static readonly object SyncLock = new object();
		internal static readonly List<DirectoryStore> Domains = new List<DirectoryStore>();
		internal static readonly DirectoryStore Machine;
		internal static readonly int MinPasswordLength;
		internal static readonly bool PasswordComplexity;

		static DirectoryData()
		{
			string file = Path.Combine(Path.GetDirectoryName(typeof(DirectoryData).Assembly.Location), "DirectoryData.xml");
			XElement root = XDocument.Load(file).Root;
			XElement rule = root.Element("passwordRule");
			MinPasswordLength = (int?)rule?.Attribute("minLength") ?? 0;
			PasswordComplexity = (bool?)rule?.Attribute("complexity") ?? false;
			XElement forest = root.Element("forest");
			foreach (XElement d in forest.Elements("domain"))
				Domains.Add(new DirectoryStore(d, (string)d.Attribute("name"), (string)d.Attribute("netbiosName"), (string)d.Attribute("dn")));
			Machine = new DirectoryStore(root.Element("machine"), Environment.MachineName, Environment.MachineName, null);
			foreach (DirectoryStore s in Domains.Concat(new[] { Machine }))
				s.ResolveMembers();
		}

		/// <summary>
		/// Returns the SID of "DOMAIN\name", "MACHINE\name" or a bare name (the machine first, then
		/// the domains), ignoring case; null when no such account exists.
		/// </summary>
		public static string FindSid(string accountName)
		{
			DirectoryObject o = FindAccount(accountName);
			return o == null ? null : o.Sid;
		}

		/// <summary>
		/// Returns the SIDs of every group that holds the account, directly or through nested groups.
		/// </summary>
		public static IList<string> GroupSidsOf(string sid)
		{
			List<DirectoryObject> groups = new List<DirectoryObject>();
			DirectoryObject account = AllObjects().FirstOrDefault(o => string.Equals(o.Sid, sid, StringComparison.OrdinalIgnoreCase));
			if (account != null)
				CollectGroups(account, groups);
			return groups.Select(g => g.Sid).ToList();
		}

		static void CollectGroups(DirectoryObject member, List<DirectoryObject> groups)
		{
			foreach (DirectoryObject g in AllObjects().Where(o => o.IsGroup && o.Members.Contains(member) && !groups.Contains(o)).ToList())
			{
				groups.Add(g);
				CollectGroups(g, groups);
			}
		}

		internal static IEnumerable<DirectoryObject> AllObjects()
		{
			return Domains.Concat(new[] { Machine }).SelectMany(s => s.Objects);
		}

		/// <summary>
		/// The machine (by its name) or a domain (by its DNS or NetBIOS name); null when unknown.
		/// </summary>
		internal static DirectoryStore FindStore(string name)
		{
			if (string.Equals(name, Machine.Name, StringComparison.OrdinalIgnoreCase))
				return Machine;
			return Domains.FirstOrDefault(d => string.Equals(name, d.Name, StringComparison.OrdinalIgnoreCase) || string.Equals(name, d.NetbiosName, StringComparison.OrdinalIgnoreCase));
		}

		internal static DirectoryObject FindAccount(string accountName)
		{
			int separator = accountName.IndexOf('\\');
			if (separator >= 0)
			{
				DirectoryStore store = FindStore(accountName.Substring(0, separator));
				return store == null ? null : store.Find(accountName.Substring(separator + 1));
			}
			return new[] { Machine }.Concat(Domains).Select(s => s.Find(accountName)).FirstOrDefault(o => o != null);
		}
	}

	/// <summary>
	/// A domain of the forest, or the local machine's account store (Dn null).
	/// </summary>
	internal class DirectoryStore
	{
		internal readonly string Name;
		internal readonly string NetbiosName;
		internal readonly string Dn;
		internal readonly List<DirectoryObject> Objects = new List<DirectoryObject>();
		readonly Dictionary<DirectoryObject, List<string>> memberNames = new Dictionary<DirectoryObject, List<string>>();

		internal DirectoryStore(XElement element, string name, string netbiosName, string dn)
		{
			Name = name;
			NetbiosName = netbiosName;
			Dn = dn;
			foreach (XElement e in element.Elements())
			{
				DirectoryObject o = new DirectoryObject
				{
					IsGroup = e.Name == "group",
					Sid = (string)e.Attribute("sid"),
					Account = (string)e.Attribute("name"),
					DisplayName = (string)e.Attribute("displayName"),
					Dn = (string)e.Attribute("dn"),
					Password = (string)e.Attribute("password"),
					CannotChangePassword = (bool?)e.Attribute("cannotChangePassword") ?? false
				};
				Objects.Add(o);
				memberNames[o] = e.Elements("member").Select(m => m.Value).ToList();
			}
		}

		internal DirectoryObject Find(string account)
		{
			return Objects.FirstOrDefault(o => string.Equals(o.Account, account, StringComparison.OrdinalIgnoreCase));
		}

		/// <summary>
		/// Turns member names into objects once every store is read.
		/// </summary>
		internal void ResolveMembers()
		{
			foreach (KeyValuePair<DirectoryObject, List<string>> p in memberNames)
				foreach (string name in p.Value)
				{
					DirectoryObject member = name.IndexOf('\\') >= 0 ? DirectoryData.FindAccount(name) : Find(name);
					if (member == null)
						throw new InvalidDataException("Directory data: unknown member " + name + " of " + p.Key.Account);
					p.Key.Members.Add(member);
				}
		}
	}

	/// <summary>
	/// A user or group of the stand-in.
	/// </summary>
	internal class DirectoryObject
	{
		internal bool IsGroup;
		internal string Sid;
		internal string Account;
		internal string DisplayName;
		internal string Dn;
		internal string Password;
		internal bool CannotChangePassword;
		internal readonly List<DirectoryObject> Members = new List<DirectoryObject>();

		/// <summary>
		/// The leaf users under this group; with recursive false, the direct members.
		/// </summary>
		internal List<DirectoryObject> GetMembers(bool recursive)
		{
			if (!recursive)
				return new List<DirectoryObject>(Members);
			List<DirectoryObject> users = new List<DirectoryObject>();
			Expand(this, users, new List<DirectoryObject>());
			return users;
		}

		static void Expand(DirectoryObject group, List<DirectoryObject> users, List<DirectoryObject> seen)
		{
			seen.Add(group);
			foreach (DirectoryObject m in group.Members)
				if (!m.IsGroup && !users.Contains(m))
					users.Add(m);
				else if (m.IsGroup && !seen.Contains(m))
					Expand(m, users, seen);
		}
	}
}
