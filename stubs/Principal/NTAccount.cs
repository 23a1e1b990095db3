// Stand-in for the account-name translation of System.Security.Principal.NTAccount (Windows' LSA):
// answers for the accounts of the directory stand-in (System.DirectoryServices.DirectoryData) and
// leaves every other name, the well-known ones among them, to Mono's own NTAccount. Compiled into
// the project that uses it, where it takes the place of mscorlib's type (CS0436).
using System.DirectoryServices;
using System.Reflection;

namespace System.Security.Principal
{
	internal sealed class NTAccount
	{
		readonly string name;

		public NTAccount(string name)
		{
			this.name = name;
		}

		/// <summary>
		/// The account's SecurityIdentifier; an unknown name throws IdentityNotMappedException.
		/// </summary>
		public IdentityReference Translate(Type targetType)
		{
			string sid = DirectoryData.FindSid(name);
			if (sid != null && targetType == typeof(SecurityIdentifier))
				return new SecurityIdentifier(sid);
			Type mono = Type.GetType("System.Security.Principal.NTAccount, mscorlib");
			object account = Activator.CreateInstance(mono, name);
			try
			{
				return (IdentityReference)mono.GetMethod("Translate").Invoke(account, new object[] { targetType });
			}
			catch (TargetInvocationException e)
			{
				throw e.InnerException;
			}
		}
	}
}
