/*
 * Keeps the directory domain names in static state and builds lists of UserGroup records from WMI
 * account data. LoadCache fills the domain list once and sets the IsLoaded flag, and the Domains
 * getter returns whatever list the last successful load stored. GetInfo runs a WMI select query
 * and returns the matching objects. The two join methods take two WMI object collections and pair
 * their rows on a shared attribute, each keeping a different set of accounts. Every member wraps
 * its body in the same entry/exit tracing.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Linq;
using System.DirectoryServices;
using System.Management;
using System.DirectoryServices.ActiveDirectory;

using MinoTia.Tracing;

namespace MinoTia.Security.Authorization.PolicyAdministrationPoint
{
    /// <summary>
    /// Defines functions and properties that are used to initialize and load active directory resources for PAP.
    /// </summary>
    public static class Cache
    {
        /// <summary>
        /// Stays null until LoadCache succeeds; each successful load replaces the whole list.
        /// </summary>
        static List <string> domains;
        public static List <string> Domains
        {
            get
            {
                // The start time goes to both trace calls so the exit trace can report elapsed
                // time, and the exit call sits in finally so it is logged even when the body
                // throws.
                DateTime startTime = DateTime.UtcNow;
                if (IWTrace.IsEntryEnabled) {
                    IWTrace.Entry(System.Reflection.MethodBase.GetCurrentMethod(), startTime);
                }
                try {
                    return domains;
                }
                finally {
                    if (IWTrace.IsExitEnabled) {
                        IWTrace.Exit(System.Reflection.MethodBase.GetCurrentMethod(), DateTime.UtcNow, startTime);
                    }
                }
            }
        }
        public static string LocalMachine
        {
            get
            {
                DateTime startTime = DateTime.UtcNow;
                if (IWTrace.IsEntryEnabled) {
                    IWTrace.Entry(System.Reflection.MethodBase.GetCurrentMethod(), startTime);
                }
                try {
                    // Read from Environment on every call, not stored.
                    return Environment.MachineName;
                }
                finally {
                    if (IWTrace.IsExitEnabled) {
                        IWTrace.Exit(System.Reflection.MethodBase.GetCurrentMethod(), DateTime.UtcNow, startTime);
                    }
                }
            }
        }
        /// <summary>
        /// Guards only the domain fetch and assignment in LoadCache, so concurrent loads query the
        /// forest one at a time; the getters read without it.
        /// </summary>
        private static object _syncLock = new object();

        /// <summary>
        /// Set to true only after a successful load and back to false when a load throws; it is
        /// written outside the lock.
        /// </summary>
        private static bool isLoaded = false;
        public static bool IsLoaded
        {
            get
            {
                return isLoaded;
            }
        }

        public static void LoadCache()
        {
            DateTime loadStart = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled) {
                IWTrace.Entry(System.Reflection.MethodBase.GetCurrentMethod(), loadStart);
            }
            try {
                lock (_syncLock) {
                    domains = GetActiveDirectoryDomains();
                }
                // Set after the assignment, so IsLoaded is true only once domains holds a list.
                isLoaded = true;
            }
            catch (Exception ex) {
                // Writing the trace is wrapped in its own try, so a failure while tracing cannot
                // replace the exception that is rethrown below.
                try {
                    System.Diagnostics.Trace.WriteLine(string.Format("\r\n{0}: {1}\r\n{2}", ex.GetType(), ex.Message, ex.StackTrace));
                }
                catch {
                }
                isLoaded = false;
                // If the fetch threw, the assignment never ran, so domains still holds the list
                // from any earlier load.
                throw ex;
            }
            finally {
                if (IWTrace.IsExitEnabled) {
                    IWTrace.Exit(System.Reflection.MethodBase.GetCurrentMethod(), DateTime.UtcNow, loadStart);
                }
            }
        }

        /// <summary>
        /// Joins account rows from c1 to rows of c2 that share the value of attr, and keeps local
        /// accounts whose Status is "OK".
        /// </summary>
        static private List <UserGroup> LeftJoinLocal (ManagementObjectCollection c1, ManagementObjectCollection c2, string attr)
        {
            DateTime startTime = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled) {
                IWTrace.Entry(System.Reflection.MethodBase.GetCurrentMethod(), startTime);
            }
            try {
				// Both collections are copied into lists and sorted by the string form of attr, so
				// that for each c1 row a forward scan through l2 can find its partner.
				List <ManagementObject> l1 = new List <ManagementObject>(c1.Count);
				List <ManagementObject> l2 = new List <ManagementObject>(c2.Count);
				foreach (ManagementObject i in c1)
				{
					l1.Add(i);
				}
				foreach (ManagementObject i in c2)
				{
					l2.Add(i);
				}
				l1.Sort((m1, m2) => m1[attr].ToString().CompareTo(m2[attr].ToString()));
				l2.Sort((m1, m2) => m1[attr].ToString().CompareTo(m2[attr].ToString()));
				IEnumerator <ManagementObject> e1 = l1.GetEnumerator();
				IEnumerator <ManagementObject> e2 = l2.GetEnumerator();
				List <UserGroup> ul = new List<UserGroup>();
				// For example, with sorted keys [a, b] in both lists, row a advances e2 to a, and
				// row b advances it once more to b. With keys [a, a] against [a], the second a
				// runs e2 past the end.
				while (e1.MoveNext())
				{
					while (e2.MoveNext() && (e2.Current[attr].ToString() != e1.Current[attr].ToString())) ;
					// Any exception while reading or casting a row's properties drops only that
					// row, and the loop moves on to the next c1 row.
					try
					{
						String userFullName = String.Empty;
						// After a List enumerator runs past its end, Current is null. The full
						// name then stays empty and e2 is restarted, so the next c1 row scans l2
						// from the start.
						if (e2.Current == null)
						{
							e2 = l2.GetEnumerator();
						}
						else
						{
							userFullName = e2.Current["FullName"].ToString();
						}
						// Only SidType values 1, 2 and 5 are handled here, with 4 in the else
						// branch; rows with any other value add nothing.
						if ((byte)e1.Current["SidType"] == 1 || (byte)e1.Current["SidType"] == 2 || (byte)e1.Current["SidType"] == 5)
						{
							if (e1.Current["Status"].ToString() == "OK" && (bool)e1.Current["LocalAccount"])
							{
								// Rows with SidType 1 get the joined full name and false; SidType
								// 2 and 5 rows get true and an empty name.
								if ((byte)e1.Current["SidType"] == 1)
									ul.Add(new UserGroup((String)e1.Current["SID"], (String)e1.Current["NAME"], false, userFullName, (String)e1.Current["Domain"]));
								else
									ul.Add(new UserGroup((String)e1.Current["SID"], (String)e1.Current["NAME"], true, "", (String)e1.Current["Domain"]));
							}
						}
						else
							if ((byte)e1.Current["SidType"] == 4)
							{
								if (e1.Current["Status"].ToString() == "OK" && (bool)e1.Current["LocalAccount"])
								{
									ul.Add(new UserGroup((String)e1.Current["SID"], (String)e1.Current["NAME"], true, "", (String)e1.Current["Domain"]));
								}
							}
					}
					catch
					{
					}
				}
				l1.Clear();
				l2.Clear();
				l1 = null;
				l2 = null;
                return ul;
            }
            finally {
                if (IWTrace.IsExitEnabled) {
                    IWTrace.Exit(System.Reflection.MethodBase.GetCurrentMethod(), DateTime.UtcNow, startTime);
                }
            }
        }

		/// <summary>
		/// Uses the same sorted pairing as LeftJoinLocal, but keeps non-local accounts instead and
		/// handles no SidType 4 branch.
		/// </summary>
		static private List<UserGroup> LeftJoin(ManagementObjectCollection c1, ManagementObjectCollection c2, string attr)
        {
            DateTime startTime = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled) {
                IWTrace.Entry(System.Reflection.MethodBase.GetCurrentMethod(), startTime);
            }
            try {
				List <ManagementObject> l1 = new List <ManagementObject>(c1.Count);
				List <ManagementObject> l2 = new List <ManagementObject>(c2.Count);
				foreach (ManagementObject i in c1)
				{
					l1.Add(i);
				}
				foreach (ManagementObject i in c2)
				{
					l2.Add(i);
				}
				l1.Sort((m1, m2) => m1[attr].ToString().CompareTo(m2[attr].ToString()));
				l2.Sort((m1, m2) => m1[attr].ToString().CompareTo(m2[attr].ToString()));
				IEnumerator <ManagementObject> e1 = l1.GetEnumerator();
				IEnumerator <ManagementObject> e2 = l2.GetEnumerator();
				List <UserGroup> ul = new List<UserGroup>();
				while (e1.MoveNext())
				{
					while (e2.MoveNext() && (e2.Current[attr].ToString() != e1.Current[attr].ToString())) ;
					try
					{
						String userFullName = String.Empty;
						if (e2.Current == null)
						{
							e2 = l2.GetEnumerator();
						}
						else
						{
							userFullName = e2.Current["FullName"].ToString();
						}
						if ((byte)e1.Current["SidType"] == 1 || (byte)e1.Current["SidType"] == 2 || (byte)e1.Current["SidType"] == 5)
						{
							// Non-local accounts must have Status "OK"; a local account passes
							// only when its name, lower-cased, is "everyone", and its status is
							// not checked.
							if (((bool)e1.Current["LocalAccount"] == false && e1.Current["Status"].ToString() == "OK") || ((bool)e1.Current["LocalAccount"] == true && e1.Current["NAME"].ToString().ToLower() == "everyone"))
							{
                                if ((byte)e1.Current["SidType"] == 1)
                                    ul.Add(new UserGroup((String)e1.Current["SID"], (String)e1.Current["NAME"], false, userFullName, (String)e1.Current["Domain"]));
                                else
                                    ul.Add(new UserGroup((String)e1.Current["SID"], (String)e1.Current["NAME"], true, "", (String)e1.Current["Domain"]));
							}
						}
					}
					catch
					{
					}
				}
				l1.Clear();
				l2.Clear();
				l1 = null;
				l2 = null;
                return ul;
            }
            finally {
                if (IWTrace.IsExitEnabled) {
                    IWTrace.Exit(System.Reflection.MethodBase.GetCurrentMethod(), DateTime.UtcNow, startTime);
                }
            }
        }

        /// <summary>
        /// Collects the name of each domain in the current forest.
        /// </summary>
        private static List<string> GetActiveDirectoryDomains()
        {
            DateTime startTime = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled) {
                IWTrace.Entry(System.Reflection.MethodBase.GetCurrentMethod(), startTime);
            }
            try {
                List<string> domains = new List<string>();
                try
                {
                // Any failure while finding or listing the forest is swallowed, and names added
                // before the failure are kept.
                Forest forest = Forest.GetCurrentForest();
				DomainCollection forestDomains = forest.Domains;
                foreach (Domain d in forestDomains)
                    domains.Add(d.Name);
                }
                catch { }
                // The lower-cased user domain name is used only when the forest gave no names, so
                // the list returned is never empty.
                if (domains.Count == 0)
                    domains.Add(Environment.UserDomainName.ToLower());
                return domains;
            }
            finally {
                if (IWTrace.IsExitEnabled) {
                    IWTrace.Exit(System.Reflection.MethodBase.GetCurrentMethod(), DateTime.UtcNow, startTime);
                }
            }
        }
        /// <summary>
        /// query is a management query string; the collection is fetched from the default scope.
        /// </summary>
        private static ManagementObjectCollection GetInfo(string query)
        {
            DateTime startTime = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled) {
                IWTrace.Entry(System.Reflection.MethodBase.GetCurrentMethod(), startTime);
            }
            try {
                SelectQuery selectQuery = new SelectQuery(query);
                // The searcher is disposed once Get returns, and the collection it produced is
                // handed to the caller.
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(selectQuery))
                    return searcher.Get();
            }
            finally {
                if (IWTrace.IsExitEnabled) {
                    IWTrace.Exit(System.Reflection.MethodBase.GetCurrentMethod(), DateTime.UtcNow, startTime);
                }
            }
        }
    }
}
