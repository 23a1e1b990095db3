// Stand-in for System.DirectoryServices (LDAP searches of Active Directory, and the WinNT provider's
// ChangePassword), over the data in DirectoryData.
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;

namespace System.DirectoryServices
{
	/// <summary>
	/// An "LDAP://DC=..,DC=.." search root, or a "WinNT://machine-or-domain/user" account.
	/// </summary>
	public class DirectoryEntry : IDisposable
	{
		internal readonly string Path;

		public DirectoryEntry(string path)
		{
			Path = path;
		}

		/// <summary>
		/// Only "ChangePassword"(old, new) of a WinNT account. Failures come as Windows gives them:
		/// a TargetInvocationException around a COMException with the ADSI HRESULT, or around an
		/// UnauthorizedAccessException when the account may not change its password.
		/// </summary>
		public object Invoke(string methodName, params object[] args)
		{
			// Any method name other than ChangePassword throws NotSupportedException here, where
			// the real DirectoryEntry passes the name on to the underlying ADSI object.
			if (methodName != "ChangePassword")
				throw new NotSupportedException(methodName);
			string oldPassword = (string)args[0];
			string newPassword = (string)args[1];
			const string prefix = "WinNT://";
			string[] parts = Path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) ? Path.Substring(prefix.Length).Split('/') : new string[0];
			if (parts.Length != 2 || parts[0] == "" || parts[1] == "")
				throw Failure(-2147463168, "Unknown error (0x80005000)");
			DirectoryStore store = DirectoryData.FindStore(parts[0]);
			if (store == null)
				throw Failure(-2147024843, "The network path was not found.");
			DirectoryObject user = store.Find(parts[1]);
			if (user == null || user.IsGroup)
				throw Failure(-2147022676, "The user name could not be found.");
			if (user.CannotChangePassword)
				throw new TargetInvocationException(new UnauthorizedAccessException("Access is denied."));
			lock (DirectoryData.SyncLock)
			{
				if (user.Password != oldPassword)
					throw Failure(-2147024810, "The specified network password is not correct.");
				if (!MeetsRule(newPassword, user.Account))
					throw Failure(-2147022651, "The password does not meet the password policy requirements.");
				user.Password = newPassword;
			}
			return null;
		}

		static Exception Failure(int hresult, string message)
		{
			return new TargetInvocationException(new COMException(message, hresult));
		}

		static bool MeetsRule(string password, string account)
		{
			if (password == null || password.Length < DirectoryData.MinPasswordLength)
				return false;
			if (!DirectoryData.PasswordComplexity)
				return true;
			int kinds = (password.Any(char.IsUpper) ? 1 : 0) + (password.Any(char.IsLower) ? 1 : 0)
				+ (password.Any(char.IsDigit) ? 1 : 0) + (password.Any(c => !char.IsLetterOrDigit(c)) ? 1 : 0);
			return kinds >= 3 && password.IndexOf(account, StringComparison.OrdinalIgnoreCase) < 0;
		}

		public void Dispose()
		{
		}
	}

	/// <summary>
	/// Searches one domain (an "LDAP://DC=.." root) or, without a root, the whole forest (the global
	/// catalog) with an LDAP filter of &amp;, |, equality and a trailing *.
	/// </summary>
	public class DirectorySearcher : IDisposable
	{
		readonly DirectoryEntry searchRoot;
		readonly StringCollection propertiesToLoad = new StringCollection();

		public DirectorySearcher(DirectoryEntry searchRoot)
		{
			this.searchRoot = searchRoot;
		}

		/// <summary>
		/// Null until set, unlike the real DirectorySearcher, whose default filter is
		/// (objectClass=*).
		/// </summary>
		public string Filter { get; set; }

		public StringCollection PropertiesToLoad
		{
			get { return propertiesToLoad; }
		}

		public SearchResult FindOne()
		{
			return Search().FirstOrDefault();
		}

		public SearchResultCollection FindAll()
		{
			return new SearchResultCollection(Search().ToList());
		}

		IEnumerable<SearchResult> Search()
		{
			// Only &, |, equality and a trailing * are understood here, while the real searcher
			// also takes !, >=, <=, ~= and * anywhere in a value.
			Func<DirectoryObject, bool> filter = new LdapFilter(Filter).Parse();
			IEnumerable<DirectoryObject> scope;
			// With no root this stub searches the objects of every domain in the data, whereas the
			// real searcher, given a null root, searches the current domain.
			if (searchRoot == null)
				scope = DirectoryData.Domains.SelectMany(d => d.Objects);
			else
			{
				string dn = searchRoot.Path.StartsWith("LDAP://", StringComparison.OrdinalIgnoreCase) ? searchRoot.Path.Substring(7) : searchRoot.Path;
				// The deepest domain holding the root: a parent domain does not hold its children.
				DirectoryStore domain = DirectoryData.Domains.Where(d => InOrUnder(dn, d.Dn)).OrderByDescending(d => d.Dn.Length).FirstOrDefault();
				if (domain == null)
					throw new COMException("The server is not operational.", -2147016646);
				scope = domain.Objects.Where(o => InOrUnder(o.Dn, dn));
			}
			return scope.Where(filter).Select(o => new SearchResult(o, propertiesToLoad)).ToList();
		}

		static bool InOrUnder(string dn, string root)
		{
			return string.Equals(dn, root, StringComparison.OrdinalIgnoreCase) || dn.EndsWith("," + root, StringComparison.OrdinalIgnoreCase);
		}

		public void Dispose()
		{
		}

		/// <summary>
		/// The attribute values of an object, as the directory gives them (objectsid in binary).
		/// </summary>
		internal static object[] Values(DirectoryObject o, string attribute)
		{
			switch (attribute.ToLowerInvariant())
			{
				case "samaccountname": return new object[] { o.Account };
				case "displayname": return o.DisplayName == null ? new object[0] : new object[] { o.DisplayName };
				case "distinguishedname": return new object[] { o.Dn };
				case "objectclass": return o.IsGroup ? new object[] { "top", "group" } : new object[] { "top", "person", "organizationalPerson", "user" };
				case "objectcategory": return new object[] { (o.IsGroup ? "CN=Group" : "CN=Person") + ",CN=Schema,CN=Configuration," + DirectoryData.Domains[0].Dn };
				case "objectsid":
					SecurityIdentifier sid = new SecurityIdentifier(o.Sid);
					byte[] binary = new byte[sid.BinaryLength];
					sid.GetBinaryForm(binary, 0);
					return new object[] { binary };
				default: return new object[0];
			}
		}
	}

	/// <summary>
	/// Parses an LDAP filter into a test of one directory object.
	/// </summary>
	internal class LdapFilter
	{
		readonly string text;
		int pos;

		internal LdapFilter(string text)
		{
			this.text = text;
		}

		internal Func<DirectoryObject, bool> Parse()
		{
			Func<DirectoryObject, bool> f = ParseItem();
			SkipSpaces();
			if (pos != text.Length)
				throw Invalid();
			return f;
		}

		Func<DirectoryObject, bool> ParseItem()
		{
			SkipSpaces();
			Expect('(');
			Func<DirectoryObject, bool> result;
			if (pos < text.Length && (text[pos] == '&' || text[pos] == '|'))
			{
				bool and = text[pos++] == '&';
				List<Func<DirectoryObject, bool>> items = new List<Func<DirectoryObject, bool>>();
				SkipSpaces();
				while (pos < text.Length && text[pos] == '(')
				{
					items.Add(ParseItem());
					SkipSpaces();
				}
				if (items.Count == 0)
					throw Invalid();
				result = and ? (Func<DirectoryObject, bool>)(o => items.All(i => i(o))) : (o => items.Any(i => i(o)));
			}
			else
			{
				int end = text.IndexOf(')', pos);
				int eq = end < 0 ? -1 : text.IndexOf('=', pos, end - pos);
				if (eq <= pos)
					throw Invalid();
				string attribute = text.Substring(pos, eq - pos).Trim();
				bool prefix;
				string value = Unescape(text.Substring(eq + 1, end - eq - 1), out prefix);
				pos = end;
				result = o => Match(o, attribute, value, prefix);
			}
			Expect(')');
			return result;
		}

		static bool Match(DirectoryObject o, string attribute, string value, bool prefix)
		{
			string name = attribute.ToLowerInvariant();
			// objectCategory=user (or person, or group) stands for that class's category.
			if (name == "objectcategory" && value.IndexOf('=') < 0)
			{
				string category = string.Equals(value, "user", StringComparison.OrdinalIgnoreCase) ? "person" : value;
				return string.Equals(category, o.IsGroup ? "group" : "person", StringComparison.OrdinalIgnoreCase);
			}
			IEnumerable<string> values = name == "objectsid" ? new[] { o.Sid } : DirectorySearcher.Values(o, attribute).Select(v => v.ToString());
			return values.Any(v => prefix ? v.StartsWith(value, StringComparison.OrdinalIgnoreCase) : string.Equals(v, value, StringComparison.OrdinalIgnoreCase));
		}

		/// <summary>
		/// Decodes \XX escapes; an unescaped * is allowed only at the end, and means a prefix match.
		/// </summary>
		string Unescape(string raw, out bool prefix)
		{
			StringBuilder sb = new StringBuilder();
			prefix = false;
			for (int i = 0; i < raw.Length; i++)
			{
				if (raw[i] == '\\')
				{
					if (i + 2 >= raw.Length)
						throw Invalid();
					sb.Append((char)Convert.ToInt32(raw.Substring(i + 1, 2), 16));
					i += 2;
				}
				else if (raw[i] == '*')
				{
					if (i != raw.Length - 1)
						throw Invalid();
					prefix = true;
				}
				else
					sb.Append(raw[i]);
			}
			return sb.ToString();
		}

		void SkipSpaces()
		{
			while (pos < text.Length && text[pos] == ' ')
				pos++;
		}

		void Expect(char c)
		{
			if (pos >= text.Length || text[pos] != c)
				throw Invalid();
			pos++;
		}

		Exception Invalid()
		{
			return new ArgumentException("The " + text + " search filter is invalid.");
		}
	}

	public class SearchResult
	{
		readonly ResultPropertyCollection properties;

		internal SearchResult(DirectoryObject o, StringCollection propertiesToLoad)
		{
			properties = new ResultPropertyCollection();
			// An empty PropertiesToLoad gives a result with no properties in this stub, while the
			// real searcher then returns every property.
			foreach (string name in propertiesToLoad)
				properties.Add(name, DirectorySearcher.Values(o, name));
		}

		public ResultPropertyCollection Properties
		{
			get { return properties; }
		}
	}

	/// <summary>
	/// The loaded properties of a result, by name ignoring case; an absent one is empty.
	/// </summary>
	public class ResultPropertyCollection
	{
		readonly Dictionary<string, ResultPropertyValueCollection> values = new Dictionary<string, ResultPropertyValueCollection>(StringComparer.OrdinalIgnoreCase);

		internal void Add(string name, object[] items)
		{
			values[name] = new ResultPropertyValueCollection(items);
		}

		public ResultPropertyValueCollection this[string name]
		{
			get
			{
				ResultPropertyValueCollection v;
				return values.TryGetValue(name, out v) ? v : new ResultPropertyValueCollection(new object[0]);
			}
		}
	}

	public class ResultPropertyValueCollection
	{
		readonly object[] items;

		internal ResultPropertyValueCollection(object[] items)
		{
			this.items = items;
		}

		public int Count
		{
			get { return items.Length; }
		}

		public object this[int index]
		{
			get { return items[index]; }
		}
	}

	public class SearchResultCollection : IEnumerable, IDisposable
	{
		readonly List<SearchResult> results;

		internal SearchResultCollection(List<SearchResult> results)
		{
			this.results = results;
		}

		public IEnumerator GetEnumerator()
		{
			return results.GetEnumerator();
		}

		public void Dispose()
		{
		}
	}
}
