// Stand-in for System.DirectoryServices.ActiveDirectory: the current forest, its domains and its
// global catalog, over the data in DirectoryData.
using System.Collections;
using System.Linq;

namespace System.DirectoryServices.ActiveDirectory
{
	public class Forest : IDisposable
	{
		Forest()
		{
		}

		public static Forest GetCurrentForest()
		{
			return new Forest();
		}

		public DomainCollection Domains
		{
			get { return new DomainCollection(); }
		}

		public GlobalCatalog FindGlobalCatalog()
		{
			return new GlobalCatalog();
		}

		public void Dispose()
		{
		}
	}

	public class DomainCollection : IEnumerable
	{
		internal DomainCollection()
		{
		}

		public IEnumerator GetEnumerator()
		{
			return DirectoryData.Domains.Select(d => new Domain(d.Name)).ToList().GetEnumerator();
		}
	}

	public class Domain
	{
		internal Domain(string name)
		{
			Name = name;
		}

		/// <summary>
		/// The domain's DNS name.
		/// </summary>
		public string Name { get; private set; }
	}

	public class GlobalCatalog : IDisposable
	{
		internal GlobalCatalog()
		{
		}

		/// <summary>
		/// A searcher over every domain of the forest.
		/// </summary>
		public DirectorySearcher GetDirectorySearcher()
		{
			return new DirectorySearcher(null);
		}

		public void Dispose()
		{
		}
	}
}
