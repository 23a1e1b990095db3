/*
 * Exposes a WCF administration service over a SQL Server authorization store. It creates, updates
 * and deletes roles, operations and tasks (tasks being actions flagged as groups), assigns users
 * to roles, grants and revokes role permissions on resources, and reads all of these back. Most
 * writes run a stored procedure on a fresh connection built from the per-instance CONNECTION
 * string, then send a policy document built by PolicyHelper through
 * AuthorizationNotificationSender; NotifySyncronizeAllSubscribers replays the whole store the same
 * way. Resource ids arrive as "root|extension" or "root|extension|type" strings that each method
 * splits itself. A second group of methods reads the caller's WCF claims and resolves users and
 * groups through Active Directory or the local machine, caching name lookups in a static
 * dictionary guarded by a ReaderWriterLockSlim.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.ServiceModel;
using System.Configuration;
using Minotia.Configuration;
using System.Data.SqlClient;
using System.Data;
using MinoTia.Security.Authorization.DataUtil;
using System.IdentityModel.Policy;
using System.IdentityModel.Claims;
using System.Security.Principal;
using System.DirectoryServices;
using MinoTia.Security.Authorization.AuthorizationSender;
using Lagash.Xacml.Core.Policy;
using MinoTia.WSEventing;
using MinoTia.WSEventing.Adapters;
using System.Diagnostics;
using System.DirectoryServices.ActiveDirectory;
using MinoTia.Security.Authorization.FaultContracts;
using System.Threading;
using System.Reflection;
using System.DirectoryServices.AccountManagement;
using MinoTia.Tracing;
using ConfigurationManager = Minotia.Configuration.ConfigurationManager;

namespace MinoTia.Security.Authorization.PolicyAdministrationPoint
{
    /// <summary>
    /// PerSession gives each client session its own instance, so the constructor and CONNECTION
    /// belong to one session. ConcurrencyMode.Multiple lets calls within a session run in parallel,
    /// and the static cache further down is shared by all instances and guarded by a lock.
    /// IncludeExceptionDetailInFaults sends the text of unhandled exceptions back to the client as
    /// fault detail.
    /// </summary>
    [ServiceBehavior(IgnoreExtensionDataObject = true, InstanceContextMode = InstanceContextMode.PerSession, ConcurrencyMode = ConcurrencyMode.Multiple, IncludeExceptionDetailInFaults = true, UseSynchronizationContext = false)]
    public class AdministrativeFunctions : IAdministrativeFunctions
    {
        /// <summary>
        /// Key of the connection string looked up in the service's configuration; the constructor
        /// throws if no entry has this name.
        /// </summary>
        private const string CONNECTION_NAME = "Authorization";
        /// <summary>
        /// Connection string used by every database call in this class, including those run on
        /// worker threads; it is set once in the constructor and never reassigned afterwards.
        /// </summary>
        private readonly string CONNECTION;

        public AdministrativeFunctions()
        {
            // Every member repeats this pattern: record the start time, emit an entry trace when
            // enabled, and in the finally block emit an exit trace with the same start time, so
            // the pair is written even when the body throws.
            DateTime startTime = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled) IWTrace.Entry(MethodBase.GetCurrentMethod(), startTime);
            try
            {
                // The configuration is resolved for the endpoint the current call arrived on. A
                // missing configuration or a missing Authorization connection string throws
                // ApplicationException, so no instance exists without a connection string.
                System.Configuration.Configuration config = ConfigurationManager.GetCurrentServiceConfiguration();
                if (config == null) throw new ApplicationException(string.Format("Configuration not found for endpoint {0}", OperationContext.Current.Channel.LocalAddress.Uri.ToString()));

                // Both the collection and the named entry are checked, and the error names the
                // config file path and the endpoint address so the message shows where the string
                // was expected.
                if (config.ConnectionStrings == null || config.ConnectionStrings.ConnectionStrings[CONNECTION_NAME] == null)
                    throw new ApplicationException(string.Format("Connection string '{0}' not found in '{1}' for endpoint '{2}'", CONNECTION_NAME, config.FilePath, OperationContext.Current.Channel.LocalAddress.Uri.ToString()));

                CONNECTION = config.ConnectionStrings.ConnectionStrings[CONNECTION_NAME].ConnectionString;
            }
            finally
            {
                if (IWTrace.IsExitEnabled) IWTrace.Exit(MethodBase.GetCurrentMethod(), DateTime.UtcNow, startTime);
            }
        }

        #region IAdministrativeFunctions Members

        /// <summary>
        /// Returns the (role, operation) guid pairs that GET_ROLES_OPERATIONS links to one
        /// resource. The id must hold at least a root and an extension separated by '|', as in
        /// "Root|Orders".
        /// </summary>
        public List<Role_Operation> GetConnectedRolesAndOperations(string resourceID)
        {
            DateTime startTime = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled) IWTrace.Entry(MethodBase.GetCurrentMethod(), startTime);
            try
            {
                List<Role_Operation> result = new List<Role_Operation>();
                // resId[0] is the root and resId[1] the extension. A one-part id has no resId[1],
                // so the indexing below throws inside the inner try and the call returns null. A
                // null resourceID fails here, outside that try, and propagates.
                string[] resId = resourceID.Split('|');

                try
                {
                    using (SqlConnection cn = new SqlConnection(CONNECTION))
                    {
                        cn.Open();
                        using (SqlCommand cmd = new SqlCommand())
                        {
                            cmd.Connection = cn;
                            cmd.CommandType = CommandType.StoredProcedure;
                            cmd.CommandText = "GET_ROLES_OPERATIONS";
                            cmd.Parameters.Add("@RESOURCE_ROOT", SqlDbType.NVarChar, 250);
                            cmd.Parameters.Add("@RESOURCE_EXTENSION", SqlDbType.NVarChar, 250);

                            cmd.Parameters["@RESOURCE_ROOT"].Value = resId[0];
                            cmd.Parameters["@RESOURCE_EXTENSION"].Value = resId[1];

                            // Column 0 and column 1 are read as guids in the order
                            // Role_Operation's constructor takes them. A non-guid column throws,
                            // and the whole call then yields null.
                            using (SqlDataReader r = cmd.ExecuteReader())
                                while (r.Read())
                                    result.Add(new Role_Operation(r.GetGuid(0), r.GetGuid(1)));
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Unlike most list readers in this class, a failure here returns null rather
                    // than an empty or partial list, so callers must check for null.
                    Trace.WriteLine(ex.Message);
                    return null;
                }
                return result;
            }
            finally
            {
                if (IWTrace.IsExitEnabled) IWTrace.Exit(MethodBase.GetCurrentMethod(), DateTime.UtcNow, startTime);
            }
        }

        /// <summary>
        /// Adds a role and returns its id as text. The id is generated here, not by the database,
        /// so the caller gets it back without a second query.
        /// </summary>
        public string AddRole(string name, string description)
        {
            DateTime startTime = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled) IWTrace.Entry(MethodBase.GetCurrentMethod(), startTime);
            try
            {
                Guid id = Guid.NewGuid();
                try
                {
                    SqlParameter p1 = new SqlParameter("ID", SqlDbType.UniqueIdentifier);
                    p1.Value = id;

                    SqlParameter p2 = new SqlParameter("NAME", SqlDbType.NVarChar);
                    p2.Value = name;

                    SqlParameter p3 = new SqlParameter("DESCRIPTION", SqlDbType.NVarChar);
                    p3.Value = description;

                    new DB().ExecuteNonQuery("INS_ROLE", new SqlParameter[] { p1, p2, p3 });
                }
                catch (Exception ex)
                {
                    Trace.WriteLine(ex.Message);
                    // Guid.Empty marks the failed insert. It is what the caller receives, and it
                    // is also the signal for the finally block below to look the role up by name.
                    id = Guid.Empty;
                    // just ignore it - maybe it exists
                }
                finally
                {
                    // The notification sits in a finally block, so it goes out whether or not the
                    // insert worked. A new role is announced with its fresh id; a role that could
                    // not be inserted is announced with the id of any role already stored under
                    // the same name, while the caller still receives Guid.Empty.
                    try
                    {
                        Guid roleId = id;
                        if (roleId == Guid.Empty)
                        {
                            // GetRoleByName swallows its own errors and returns null, so a missing
                            // or unreadable role just means no notification is sent.
                            Role role = GetRoleByName(name);
                            if (role != null)
                                roleId = new Guid(role.Id);
                        }

                        if (roleId != Guid.Empty)
                            NotifyAddRole(roleId.ToString(), name);
                    }
                    catch (Exception ex)
                    {
                        // Notification failures are only logged, so they never change the returned
                        // id.
                        Trace.WriteLine(ex.Message);
                    }
                }

                return id.ToString();
            }
            finally
            {
                if (IWTrace.IsExitEnabled) IWTrace.Exit(MethodBase.GetCurrentMethod(), DateTime.UtcNow, startTime);
            }
        }

        /// <summary>
        /// Deletes a role and announces the deletion. The id is returned unchanged whether or not
        /// the delete worked, so the return value says nothing about success.
        /// </summary>
        public string DeleteRole(string id)
        {
            DateTime startTime = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled) IWTrace.Entry(MethodBase.GetCurrentMethod(), startTime);
            try
            {
                try
                {
                    SqlParameter p = new SqlParameter("ID", SqlDbType.UniqueIdentifier);
                    // A malformed id makes new Guid throw FormatException before any database
                    // call; the catch below handles it like any other failure.
                    p.Value = new Guid(id);

                    new DB().ExecuteNonQuery("DEL_ROLE", new SqlParameter[] { p });
                    // The notice is sent only after the procedure returns without error, so a
                    // failed delete sends nothing.
                    NotifyDeleteRole(id);
                }
                catch (Exception ex)
                {
                    Trace.WriteLine(ex.Message);
                    // just ignore it - maybe it does not exist
                }
                return id;
            }
            finally
            {
                if (IWTrace.IsExitEnabled) IWTrace.Exit(MethodBase.GetCurrentMethod(), DateTime.UtcNow, startTime);
            }
        }

        /// <summary>
        /// Reports success as a bool: true once both the update and its notification finish, and
        /// false on any exception, including a malformed id.
        /// </summary>
        public bool UpdateRole(string id, string name, string description)
        {
            DateTime startTime = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled) IWTrace.Entry(MethodBase.GetCurrentMethod(), startTime);
            try
            {
                SqlParameter p1 = new SqlParameter("ID", SqlDbType.UniqueIdentifier);
                p1.Value = new Guid(id);

                SqlParameter p2 = new SqlParameter("NAME", SqlDbType.NVarChar);
                p2.Value = name;

                SqlParameter p3 = new SqlParameter("DESCRIPTION", SqlDbType.NVarChar);
                p3.Value = description;

                new DB().ExecuteNonQuery("UPDATE_ROLE", new SqlParameter[] { p1, p2, p3 });
                // The notification is inside the same try, so an error while notifying also
                // returns false even though the update is already written.
                NotifyUpdateRole(id, name);
                return true;
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex.Message);
                return false;
            }
            finally
            {
                if (IWTrace.IsExitEnabled) IWTrace.Exit(MethodBase.GetCurrentMethod(), DateTime.UtcNow, startTime);
            }
        }

        /// <summary>
        /// Same flow as UpdateRole, applied to a task through UPDATE_TASK and the task
        /// notification.
        /// </summary>
        public bool UpdateTask(string id, string name, string description)
        {
            DateTime startTime = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled) IWTrace.Entry(MethodBase.GetCurrentMethod(), startTime);
            try
            {
                SqlParameter p1 = new SqlParameter("ID", SqlDbType.UniqueIdentifier);
                p1.Value = new Guid(id);

                SqlParameter p2 = new SqlParameter("NAME", SqlDbType.NVarChar);
                p2.Value = name;

                SqlParameter p3 = new SqlParameter("DESCRIPTION", SqlDbType.NVarChar);
                p3.Value = description;

                new DB().ExecuteNonQuery("UPDATE_TASK", new SqlParameter[] { p1, p2, p3 });
                NotifyUpdateTask(id, name);
                return true;
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex.Message);
                return false;
            }
            finally
            {
                if (IWTrace.IsExitEnabled) IWTrace.Exit(MethodBase.GetCurrentMethod(), DateTime.UtcNow, startTime);
            }
        }

        /// <summary>
        /// Same flow as UpdateRole, applied to an operation through UPDATE_OPERATION and the
        /// operation notification.
        /// </summary>
        public bool UpdateOperation(string id, string name, string description)
        {
            DateTime startTime = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled) IWTrace.Entry(MethodBase.GetCurrentMethod(), startTime);
            try
            {
                SqlParameter p1 = new SqlParameter("ID", SqlDbType.UniqueIdentifier);
                p1.Value = new Guid(id);

                SqlParameter p2 = new SqlParameter("NAME", SqlDbType.NVarChar);
                p2.Value = name;

                SqlParameter p3 = new SqlParameter("DESCRIPTION", SqlDbType.NVarChar);
                p3.Value = description;

                new DB().ExecuteNonQuery("UPDATE_OPERATION", new SqlParameter[] { p1, p2, p3 });
                NotifyUpdateOperation(id, name);
                return true;
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex.Message);
                return false;
            }
            finally
            {
                if (IWTrace.IsExitEnabled) IWTrace.Exit(MethodBase.GetCurrentMethod(), DateTime.UtcNow, startTime);
            }
        }

        /// <summary>
        /// Tells whether an action belongs to some group by asking GET_ACTION_GROUP_BYACTION about
        /// it. Any non-null scalar counts as true; a null result, or any error including a
        /// malformed id, gives false.
        /// </summary>
        public bool IsChild(string id)
        {
            DateTime startTime = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled) IWTrace.Entry(MethodBase.GetCurrentMethod(), startTime);
            try
            {
                bool result = false;
                try
                {
                    SqlParameter p1 = new SqlParameter("ID", SqlDbType.UniqueIdentifier);
                    p1.Value = new Guid(id);

                    object r = new DB().ExecuteScalar("GET_ACTION_GROUP_BYACTION", new SqlParameter[] { p1 });
                    result = r != null;
                }
                catch (Exception ex)
                {
                    Trace.WriteLine(ex.Message);
                }
                return result;
            }
            finally
            {
                if (IWTrace.IsExitEnabled) IWTrace.Exit(MethodBase.GetCurrentMethod(), DateTime.UtcNow, startTime);
            }
        }

        /// <summary>
        /// Links a user id to a role and announces it. Unlike the role and task writers, this
        /// method catches nothing, so a database failure or a malformed role id reaches the client
        /// as a fault.
        /// </summary>
        public void AssignUser(string userId, string roleId)
        {
            DateTime startTime = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled) IWTrace.Entry(MethodBase.GetCurrentMethod(), startTime);
            try
            {
                int r;
                using (SqlConnection cn = new SqlConnection(CONNECTION))
                {
                    cn.Open();
                    using (SqlCommand cmd = new SqlCommand())
                    {
                        cmd.Connection = cn;
                        cmd.CommandType = CommandType.StoredProcedure;
                        cmd.CommandText = "INS_USER_ROLE";
                        // The user id is sent as VarChar of up to 250 characters, not as a guid,
                        // so it is stored as whatever string the caller supplies.
                        cmd.Parameters.Add("@USER_ID", SqlDbType.VarChar, 250);
                        cmd.Parameters.Add("@ROLE_ID", SqlDbType.UniqueIdentifier);

                        cmd.Parameters["@USER_ID"].Value = userId;
                        cmd.Parameters["@ROLE_ID"].Value = new Guid(roleId);

                        // The procedure must return an integer in the first column of its first
                        // row; the cast throws on anything else.
                        r = (int)cmd.ExecuteScalar();
                    }
                }

                // The notification carries the integer returned by the procedure in its userId
                // slot, not the userId argument, together with the role id as given.
                NotifyAssignUser(r.ToString(), roleId);
            }
            finally
            {
                if (IWTrace.IsExitEnabled) IWTrace.Exit(MethodBase.GetCurrentMethod(), DateTime.UtcNow, startTime);
            }
        }

        /// <summary>
        /// Mirror of AssignUser that uses DEL_USER_ROLE. It has the same integer-result handling
        /// and the same absence of a catch.
        /// </summary>
        public void DeassignUser(string userId, string roleId)
        {
            DateTime startTime = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled) IWTrace.Entry(MethodBase.GetCurrentMethod(), startTime);
            try
            {
                int r;
                using (SqlConnection cn = new SqlConnection(CONNECTION))
                {
                    cn.Open();
                    using (SqlCommand cmd = new SqlCommand())
                    {
                        cmd.Connection = cn;
                        cmd.CommandType = CommandType.StoredProcedure;
                        cmd.CommandText = "DEL_USER_ROLE";
                        cmd.Parameters.Add("@USER_ID", SqlDbType.VarChar, 250);
                        cmd.Parameters.Add("@ROLE_ID", SqlDbType.UniqueIdentifier);

                        cmd.Parameters["@USER_ID"].Value = userId;
                        cmd.Parameters["@ROLE_ID"].Value = new Guid(roleId);

                        r = (int)cmd.ExecuteScalar();
                    }
                }

                NotifyDeassignUser(r.ToString(), roleId);
            }
            finally
            {
                if (IWTrace.IsExitEnabled) IWTrace.Exit(MethodBase.GetCurrentMethod(), DateTime.UtcNow, startTime);
            }
        }

        /// <summary>
        /// Grants a role an action on a resource. It finds the policy for the (resource, action)
        /// pair, creates it when none exists, links that policy to the role, and then announces the
        /// grant.
        /// </summary>
        public void GrantPermission(string resourceId, string actionId, string roleId)
        {
            DateTime startTime = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled) IWTrace.Entry(MethodBase.GetCurrentMethod(), startTime);
            try
            {
                Guid pid; 

                // GetPolicyId returns null when no matching row passes its filter, which sends
                // control to CreatePolicy. An existing policy id is reused, so repeated grants on
                // the same pair share one policy.
                string r = GetPolicyId(resourceId, actionId);
                if (string.IsNullOrEmpty(r))
                {
                    // CreatePolicy parses actionId as a guid, so a new policy needs the action
                    // given by id. GetPolicyId, just before, passed the same string to the lookup
                    // as text.
                    pid = CreatePolicy(resourceId, actionId);
                }
                else
                {
                    pid = new Guid(r);
                }

                // A separate connection is opened here, after GetPolicyId and CreatePolicy have
                // closed theirs, so the steps do not share a transaction. An error in
                // INS_ROLE_POLICY can therefore leave a newly created policy with no role linked
                // to it.
                using (SqlConnection cn = new SqlConnection(CONNECTION))
                {
                    cn.Open();
                    using (SqlCommand cmd = new SqlCommand())
                    {
                        cmd.Connection = cn;
                        cmd.CommandType = CommandType.StoredProcedure;
                        cmd.CommandText = "INS_ROLE_POLICY";
                        cmd.Parameters.Add("@POLICY_ID", SqlDbType.UniqueIdentifier);
                        cmd.Parameters.Add("@ROLE_ID", SqlDbType.UniqueIdentifier);

                        cmd.Parameters["@POLICY_ID"].Value = pid;
                        cmd.Parameters["@ROLE_ID"].Value = new Guid(roleId);

                        cmd.ExecuteNonQuery();
                    }
                }

                // The resource id is passed on unsplit. NotifyGrantPermission applies the same
                // one-part default root as GetPolicyId.
                NotifyGrantPermission(resourceId, roleId, actionId);
            }
            finally
            {
                if (IWTrace.IsExitEnabled) IWTrace.Exit(MethodBase.GetCurrentMethod(), DateTime.UtcNow, startTime);
            }
        }

        /// <summary>
        /// Removes a role's grant of a named action on a resource. It resolves the action name to
        /// its id, finds the role's policy for that resource and action, deletes the link, and only
        /// then notifies.
        /// </summary>
        public void RevokePermission(string resourceId, string actionId, string roleId)
        {
            DateTime startTime = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled) IWTrace.Entry(MethodBase.GetCurrentMethod(), startTime);
            try
            {
                string pid = null;
                string actionGuid = null;
                using (SqlConnection cn = new SqlConnection(CONNECTION))
                {
                    cn.Open();
                    using (SqlCommand cmd = new SqlCommand())
                    {
                        cmd.Connection = cn;
                        cmd.CommandType = CommandType.Text;
                        // Here actionId is matched against the action's name column, while
                        // GrantPermission treats the same parameter as an id.
                        cmd.CommandText = "select ID from action where name=@NAME";
                        cmd.Parameters.Add("@NAME", SqlDbType.NVarChar);
                        cmd.Parameters["@NAME"].Value = actionId;

                        using (SqlDataReader r = cmd.ExecuteReader())
                        {
                            // The result of Read is not checked, so an unknown action name makes
                            // GetGuid throw on the empty reader, and the exception leaves the
                            // method uncaught.
                            r.Read();
                            actionGuid = r.GetGuid(0).ToString();
                        }

                        // The same command object is reused for the second query, so its old
                        // parameters are removed first. Without this, @NAME would still be
                        // attached next to the new parameters.
                        cmd.Parameters.Clear();
                        cmd.Connection = cn;
                        cmd.CommandType = CommandType.Text;
                        // The policy lookup filters on resource, action and role; a one-part
                        // resource id takes the DefaultResourceRoot, as in GetPolicyId. If several
                        // rows match, the first one is taken.
                        cmd.CommandText = @"
                    select POLICY_ID from ROLE_POLICY where POLICY_ID in 
                    (
                    select ID from POLICY where ACTION_ID = @ACTION_ID AND RESOURCE_ID in
                    (select ID from RESOURCE where ROOT = @RESOURCE_ROOT AND EXTENSION = @RESOURCE_EXTENSION)) AND ROLE_ID = @ROLE_ID";
                        cmd.Parameters.Add("@ACTION_ID", SqlDbType.UniqueIdentifier);
                        cmd.Parameters.Add("@ROLE_ID", SqlDbType.UniqueIdentifier);
                        cmd.Parameters.Add("@RESOURCE_ROOT", SqlDbType.NVarChar, 250);
                        cmd.Parameters.Add("@RESOURCE_EXTENSION", SqlDbType.NVarChar, 250);
                        cmd.Parameters["@ACTION_ID"].Value = new Guid(actionGuid);
                        cmd.Parameters["@ROLE_ID"].Value = new Guid(roleId);
                        string[] resId = resourceId.Split('|');
                        // Example: "Orders" gives root = the DefaultResourceRoot setting and
                        // extension "Orders"; "Root|Orders|Type" gives "Root" and "Orders" and
                        // ignores the third part.
                        cmd.Parameters["@RESOURCE_ROOT"].Value = resId.Length == 1 ? ConfigurationManager.AppSettings["DefaultResourceRoot"] : resId[0];
                        cmd.Parameters["@RESOURCE_EXTENSION"].Value = resId.Length == 1 ? resId[0] : resId[1];

                        // Only the first matching row is read; if no row matches, pid stays null.
                        using (SqlDataReader r = cmd.ExecuteReader())
                        {
                            if (r.Read())
                                pid = r.GetGuid(0).ToString();
                        }                        
                    }
                }

                // A missing policy is logged and treated as nothing to revoke: no delete is
                // attempted and no notification is sent.
                if (string.IsNullOrEmpty(pid))
                {
                    Trace.WriteLine("Policy having Resource=" + resourceId + " and Action=" + actionId + " not found.");
                    return;
                }

                // The delete runs on a new connection, opened after the lookup connection has been
                // disposed.
                using (SqlConnection cn = new SqlConnection(CONNECTION))
                {
                    cn.Open();
                    using (SqlCommand cmd = new SqlCommand())
                    {
                        cmd.Connection = cn;
                        cmd.CommandType = CommandType.StoredProcedure;
                        cmd.CommandText = "DEL_ROLE_POLICY";
                        cmd.Parameters.Add("@POLICY_ID", SqlDbType.UniqueIdentifier);
                        cmd.Parameters.Add("@ROLE_ID", SqlDbType.UniqueIdentifier);

                        cmd.Parameters["@POLICY_ID"].Value = new Guid(pid);
                        cmd.Parameters["@ROLE_ID"].Value = new Guid(roleId);

                        cmd.ExecuteNonQuery();
                    }
                }

                // The notification carries the action name that was passed in, not the guid
                // resolved above.
                NotifyRevokePermission(resourceId, roleId, actionId);
            }
            finally
            {
                if (IWTrace.IsExitEnabled) IWTrace.Exit(MethodBase.GetCurrentMethod(), DateTime.UtcNow, startTime);
            }
        }

        /// <summary>
        /// Lists the roles GET_ALL_USER_ROLES returns for user.Id. A failure part-way returns the
        /// roles read so far; a null user or a failure before reading gives an empty list.
        /// </summary>
        public List<Role> GetUserRoles(User user)
        {
            DateTime startTime = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled) IWTrace.Entry(MethodBase.GetCurrentMethod(), startTime);
            try
            {
                List<Role> result = new List<Role>();

                try
                {
                    using (SqlConnection cn = new SqlConnection(CONNECTION))
                    {
                        cn.Open();
                        using (SqlCommand cmd = new SqlCommand())
                        {
                            cmd.Connection = cn;
                            cmd.CommandType = CommandType.StoredProcedure;
                            cmd.CommandText = "GET_ALL_USER_ROLES";
                            // No size is given for @USER_ID, so ADO.NET infers it from the length
                            // of the value.
                            cmd.Parameters.Add("@USER_ID", SqlDbType.VarChar);

                            cmd.Parameters["@USER_ID"].Value = user.Id;

                            using (SqlDataReader r = cmd.ExecuteReader())
                            {
                                while (r.Read())
                                {
                                    // Columns are id, name and description, in that order. A NULL
                                    // name or description makes GetString throw, which ends the
                                    // read and returns the partial list.
                                    result.Add(new Role(r.GetGuid(0).ToString(), r.GetString(1), r.GetString(2)));
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Trace.WriteLine(ex.Message);
                }
                return result;
            }
            finally
            {
                if (IWTrace.IsExitEnabled) IWTrace.Exit(MethodBase.GetCurrentMethod(), DateTime.UtcNow, startTime);
            }
        }

        /// <summary>
        /// Passes assignedOnly to GET_ROLES as a bit; the filtering itself happens inside the
        /// procedure. Error handling matches GetUserRoles.
        /// </summary>
        public List<Role> GetRoles(bool assignedOnly)
        {
            DateTime startTime = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled) IWTrace.Entry(MethodBase.GetCurrentMethod(), startTime);
            try
            {
                List<Role> result = new List<Role>();

                try
                {
                    using (SqlConnection cn = new SqlConnection(CONNECTION))
                    {
                        cn.Open();
                        using (SqlCommand cmd = new SqlCommand())
                        {
                            cmd.Connection = cn;
                            cmd.CommandType = CommandType.StoredProcedure;
                            cmd.CommandText = "GET_ROLES";
                            cmd.Parameters.Add("@ASSIGNED_ONLY", SqlDbType.Bit);

                            cmd.Parameters["@ASSIGNED_ONLY"].Value = assignedOnly;

                            using (SqlDataReader r = cmd.ExecuteReader())
                            {
                                while (r.Read())
                                {
                                    result.Add(new Role(r.GetGuid(0).ToString(), r.GetString(1), r.GetString(2)));
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Trace.WriteLine(ex.Message);
                }
                return result;
            }
            finally
            {
                if (IWTrace.IsExitEnabled) IWTrace.Exit(MethodBase.GetCurrentMethod(), DateTime.UtcNow, startTime);
            }
        }

        /// <summary>
        /// Same as GetRoles, but through GET_USER_DEFINED_ROLES.
        /// </summary>
        public List<Role> GetUserDefinedRoles(bool assignedOnly)
        {
            DateTime startTime = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled) IWTrace.Entry(MethodBase.GetCurrentMethod(), startTime);
            try
            {
                List<Role> result = new List<Role>();

                try
                {
                    using (SqlConnection cn = new SqlConnection(CONNECTION))
                    {
                        cn.Open();
                        using (SqlCommand cmd = new SqlCommand())
                        {
                            cmd.Connection = cn;
                            cmd.CommandType = CommandType.StoredProcedure;
                            cmd.CommandText = "GET_USER_DEFINED_ROLES";
                            cmd.Parameters.Add("@ASSIGNED_ONLY", SqlDbType.Bit);

                            cmd.Parameters["@ASSIGNED_ONLY"].Value = assignedOnly;

                            using (SqlDataReader r = cmd.ExecuteReader())
                            {
                                while (r.Read())
                                {
                                    result.Add(new Role(r.GetGuid(0).ToString(), r.GetString(1), r.GetString(2)));
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Trace.WriteLine(ex.Message);
                }
                return result;
            }
            finally
            {
                if (IWTrace.IsExitEnabled) IWTrace.Exit(MethodBase.GetCurrentMethod(), DateTime.UtcNow, startTime);
            }
        }

        /// <summary>
        /// Operations and tasks share one action store and differ only by the IS_GROUP flag. This
        /// method asks for IS_GROUP false and GetTasks for true, and AddOperation and AddTask set
        /// the flag the same way.
        /// </summary>
        public List<Operation> GetOperations()
        {
            DateTime startTime = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled) IWTrace.Entry(MethodBase.GetCurrentMethod(), startTime);
            try
            {
                List<Operation> result = new List<Operation>();

                try
                {
                    using (SqlConnection cn = new SqlConnection(CONNECTION))
                    {
                        cn.Open();
                        using (SqlCommand cmd = new SqlCommand())
                        {
                            cmd.Connection = cn;
                            cmd.CommandType = CommandType.StoredProcedure;
                            cmd.CommandText = "GET_ACTIONS";
                            cmd.Parameters.Add("@IS_GROUP", SqlDbType.Bit);

                            cmd.Parameters["@IS_GROUP"].Value = false;

                            using (SqlDataReader r = cmd.ExecuteReader())
                            {
                                while (r.Read())
                                {
                                    result.Add(new Operation(r.GetGuid(0).ToString(), r.GetString(1), r.GetString(2)));
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Trace.WriteLine(ex.Message);
                }
                return result;
            }
            finally
            {
                if (IWTrace.IsExitEnabled) IWTrace.Exit(MethodBase.GetCurrentMethod(), DateTime.UtcNow, startTime);
            }
        }

        /// <summary>
        /// GET_ACTIONS with IS_GROUP true returns the actions stored as groups, and each one is
        /// wrapped as a Task.
        /// </summary>
        public List<Task> GetTasks()
        {
            DateTime startTime = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled) IWTrace.Entry(MethodBase.GetCurrentMethod(), startTime);
            try
            {
                List<Task> result = new List<Task>();

                try
                {
                    using (SqlConnection cn = new SqlConnection(CONNECTION))
                    {
                        cn.Open();
                        using (SqlCommand cmd = new SqlCommand())
                        {
                            cmd.Connection = cn;
                            cmd.CommandType = CommandType.StoredProcedure;
                            cmd.CommandText = "GET_ACTIONS";
                            cmd.Parameters.Add("@IS_GROUP", SqlDbType.Bit);

                            cmd.Parameters["@IS_GROUP"].Value = true;

                            using (SqlDataReader r = cmd.ExecuteReader())
                            {
                                while (r.Read())
                                {
                                    result.Add(new Task(r.GetGuid(0).ToString(), r.GetString(1), r.GetString(2)));
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Trace.WriteLine(ex.Message);
                }
                return result;
            }
            finally
            {
                if (IWTrace.IsExitEnabled) IWTrace.Exit(MethodBase.GetCurrentMethod(), DateTime.UtcNow, startTime);
            }
        }

        /// <summary>
        /// Inserts a non-group action with a freshly generated id and announces it. On any failure,
        /// whether in the insert or the notification, the caller receives Guid.Empty's text instead
        /// of the id.
        /// </summary>
        public string AddOperation(string name, string description)
        {
            DateTime startTime = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled) IWTrace.Entry(MethodBase.GetCurrentMethod(), startTime);
            try
            {
                Guid id = Guid.NewGuid();
                try
                {
                    SqlParameter p1 = new SqlParameter("ID", SqlDbType.UniqueIdentifier);
                    p1.Value = id;

                    SqlParameter p2 = new SqlParameter("NAME", SqlDbType.NVarChar);
                    p2.Value = name;

                    SqlParameter p3 = new SqlParameter("DESCRIPTION", SqlDbType.NVarChar);
                    p3.Value = description;

                    SqlParameter p4 = new SqlParameter("IS_GROUP", SqlDbType.Bit);
                    p4.Value = false;

                    new DB().ExecuteNonQuery("INS_ACTION", new SqlParameter[] { p1, p2, p3, p4 });

                    // The notification is inside the try, so if it throws after a successful
                    // insert, the caller still gets Guid.Empty even though the row exists.
                    NotifyAddOperation(id.ToString(), name);
                }
                catch (Exception ex)
                {
                    Trace.WriteLine(ex.Message);
                    id = Guid.Empty;
                    // just ignore it - maybe it exists
                }
                return id.ToString();
            }
            finally
            {
                if (IWTrace.IsExitEnabled) IWTrace.Exit(MethodBase.GetCurrentMethod(), DateTime.UtcNow, startTime);
            }
        }

        /// <summary>
        /// Deletes an operation and announces it only after the delete succeeds. Every failure,
        /// including a malformed id, is logged and swallowed, so the void call gives the client no
        /// sign of failure.
        /// </summary>
        public void DeleteOperation(string id)
        {
            DateTime startTime = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled) IWTrace.Entry(MethodBase.GetCurrentMethod(), startTime);
            try
            {
                try
                {
                    SqlParameter p = new SqlParameter("ID", SqlDbType.UniqueIdentifier);
                    p.Value = new Guid(id);

                    new DB().ExecuteNonQuery("DEL_OPERATION", new SqlParameter[] { p });
                    NotifyDeleteOperation(id);
                }
                catch (Exception ex)
                {
                    Trace.WriteLine(ex.Message);
                }
            }
            finally
            {
                if (IWTrace.IsExitEnabled) IWTrace.Exit(MethodBase.GetCurrentMethod(), DateTime.UtcNow, startTime);
            }
        }

        /// <summary>
        /// Like AddOperation, but with IS_GROUP true, so the new action is a task that operations
        /// can later be added to through AssignOperations.
        /// </summary>
        public string AddTask(string name, string description)
        {
            DateTime startTime = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled) IWTrace.Entry(MethodBase.GetCurrentMethod(), startTime);
            try
            {
                Guid id = Guid.NewGuid();
                try
                {
                    SqlParameter p1 = new SqlParameter("ID", SqlDbType.UniqueIdentifier);
                    p1.Value = id;

                    SqlParameter p2 = new SqlParameter("NAME", SqlDbType.NVarChar);
                    p2.Value = name;

                    SqlParameter p3 = new SqlParameter("DESCRIPTION", SqlDbType.NVarChar);
                    p3.Value = description;

                    SqlParameter p4 = new SqlParameter("IS_GROUP", SqlDbType.Bit);
                    p4.Value = true;

                    new DB().ExecuteNonQuery("INS_ACTION", new SqlParameter[] { p1, p2, p3, p4 });

                    NotifyAddTask(id.ToString(), name);
                }
                catch (Exception ex)
                {
                    Trace.WriteLine(ex.Message);
                    id = Guid.Empty;
                    // there is no point in throwing an exception - just say that it cannot be done
                }
                return id.ToString();
            }
            finally
            {
                if (IWTrace.IsExitEnabled) IWTrace.Exit(MethodBase.GetCurrentMethod(), DateTime.UtcNow, startTime);
            }
        }

        /// <summary>
        /// Same pattern as DeleteOperation, using DEL_TASK and the task notification.
        /// </summary>
        public void DeleteTask(string id)
        {
            DateTime startTime = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled) IWTrace.Entry(MethodBase.GetCurrentMethod(), startTime);
            try
            {
                try
                {
                    SqlParameter p = new SqlParameter("ID", SqlDbType.UniqueIdentifier);
                    p.Value = new Guid(id);

                    new DB().ExecuteNonQuery("DEL_TASK", new SqlParameter[] { p });
                    NotifyDeleteTask(id);
                }
                catch (Exception ex)
                {
                    Trace.WriteLine(ex.Message);
                }
            }
            finally
            {
                if (IWTrace.IsExitEnabled) IWTrace.Exit(MethodBase.GetCurrentMethod(), DateTime.UtcNow, startTime);
            }
        }

        /// <summary>
        /// Adds each listed operation to a task by running INS_ACTION_GROUP once per operation on
        /// one open connection, then sends a single notification that lists all of them.
        /// </summary>
        public void AssignOperations(List<string> operationIds, string taskId)
        {
            DateTime startTime = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled) IWTrace.Entry(MethodBase.GetCurrentMethod(), startTime);
            try
            {
                try
                {
                    using (SqlConnection cn = new SqlConnection(CONNECTION))
                    {
                        cn.Open();
                        using (SqlCommand cmd = new SqlCommand())
                        {
                            cmd.Connection = cn;
                            cmd.CommandType = CommandType.StoredProcedure;
                            cmd.CommandText = "INS_ACTION_GROUP";
                            cmd.Parameters.Add("@GROUP_ID", SqlDbType.UniqueIdentifier);
                            cmd.Parameters.Add("@ACTION_ID", SqlDbType.UniqueIdentifier);

                            // GROUP_ID stays fixed for the whole loop and only ACTION_ID is reset
                            // before each execution, so one command object serves every item.
                            cmd.Parameters["@GROUP_ID"].Value = new Guid(taskId);

                            // The inserts share no transaction. If item 3 of 5 fails, items 1 and
                            // 2 stay inserted, the rest are skipped, the error is logged and no
                            // notification is sent. An empty list runs no insert but still sends a
                            // notification carrying only the task id.
                            for (int i = 0; i < operationIds.Count; i++)
                            {
                                cmd.Parameters["@ACTION_ID"].Value = new Guid(operationIds[i]);
                                cmd.ExecuteNonQuery();
                            }
                        }
                    }

                    // notify assign operations
                    NotifyAssignOperations(taskId, operationIds);
                }
                catch (Exception ex)
                {
                    Trace.WriteLine(ex.Message);
                }
            }
            finally
            {
                if (IWTrace.IsExitEnabled) IWTrace.Exit(MethodBase.GetCurrentMethod(), DateTime.UtcNow, startTime);
            }
        }

        /// <summary>
        /// Reverse of AssignOperations using DEL_ACTION_GROUP, with the same per-item execution,
        /// partial-failure behaviour and empty-list behaviour.
        /// </summary>
        public void DeassignOperations(List<string> operationIds, string taskId)
        {
            DateTime startTime = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled) IWTrace.Entry(MethodBase.GetCurrentMethod(), startTime);
            try
            {
                try
                {
                    using (SqlConnection cn = new SqlConnection(CONNECTION))
                    {
                        cn.Open();
                        using (SqlCommand cmd = new SqlCommand())
                        {
                            cmd.Connection = cn;
                            cmd.CommandType = CommandType.StoredProcedure;
                            cmd.CommandText = "DEL_ACTION_GROUP";
                            cmd.Parameters.Add("@GROUP_ID", SqlDbType.UniqueIdentifier);
                            cmd.Parameters.Add("@ACTION_ID", SqlDbType.UniqueIdentifier);

                            cmd.Parameters["@GROUP_ID"].Value = new Guid(taskId);

                            for (int i = 0; i < operationIds.Count; i++)
                            {
                                cmd.Parameters["@ACTION_ID"].Value = new Guid(operationIds[i]);
                                cmd.ExecuteNonQuery();
                            }
                        }
                    }

                    // notify deassign operations
                    NotifyDeassignOperations(taskId, operationIds);
                }
                catch (Exception ex)
                {
                    Trace.WriteLine(ex.Message);
                }
            }
            finally
            {
                if (IWTrace.IsExitEnabled) IWTrace.Exit(MethodBase.GetCurrentMethod(), DateTime.UtcNow, startTime);
            }
        }

        /// <summary>
        /// Reads the actions grouped under a task through GET_ACTION_GROUP_NEW. Every row is built
        /// as an Operation, without checking a group flag.
        /// </summary>
        public List<DefinitionBase> GetTaskDefinition(string taskId)
        {
            DateTime startTime = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled) IWTrace.Entry(MethodBase.GetCurrentMethod(), startTime);
            try
            {
                List<Operation> operations = new List<Operation>();

                try
                {
                    using (SqlConnection cn = new SqlConnection(CONNECTION))
                    {
                        cn.Open();
                        using (SqlCommand cmd = new SqlCommand())
                        {
                            cmd.Connection = cn;
                            cmd.CommandType = CommandType.StoredProcedure;
                            cmd.CommandText = "GET_ACTION_GROUP_NEW";
                            cmd.Parameters.Add("@GROUP_ID", SqlDbType.UniqueIdentifier);

                            cmd.Parameters["@GROUP_ID"].Value = new Guid(taskId);

                            using (SqlDataReader r = cmd.ExecuteReader())
                            {
                                while (r.Read())
                                {
                                    operations.Add(new Operation(r.GetGuid(0).ToString(), r.GetString(1), r.GetString(2)));
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Trace.WriteLine(ex.Message);
                }
                // A List<Operation> cannot be returned as a List<DefinitionBase> because generic
                // lists are invariant, so ConvertAll copies the references into a new list of the
                // base type.
                return operations.ConvertAll<DefinitionBase>(input => input);
            }

            finally
            {
                if (IWTrace.IsExitEnabled) IWTrace.Exit(MethodBase.GetCurrentMethod(), DateTime.UtcNow, startTime);
            }
        }

        /// <summary>
        /// Lists the actions held by a role, but only for the one resource root and extension fixed
        /// below, so permissions on other resources are not returned.
        /// </summary>
        public List<DefinitionBase> GetRoleDefinition(string roleId)
        {
            DateTime startTime = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled) IWTrace.Entry(MethodBase.GetCurrentMethod(), startTime);
            try
            {
                List<DefinitionBase> operations = new List<DefinitionBase>();

                try
                {
                    using (SqlConnection cn = new SqlConnection(CONNECTION))
                    {
                        cn.Open();
                        using (SqlCommand cmd = new SqlCommand())
                        {
                            cmd.Connection = cn;
                            cmd.CommandType = CommandType.StoredProcedure;
                            cmd.CommandText = "GET_ROLE_ACTIONS";
                            cmd.Parameters.Add("@ROLE_ID", SqlDbType.UniqueIdentifier);
                            cmd.Parameters.Add("@RESOURCE_ROOT", SqlDbType.NVarChar, 250);
                            cmd.Parameters.Add("@RESOURCE_EXTENSION", SqlDbType.NVarChar, 250);

                            cmd.Parameters["@ROLE_ID"].Value = new Guid(roleId);
                            cmd.Parameters["@RESOURCE_ROOT"].Value = "MinoTia";
                            cmd.Parameters["@RESOURCE_EXTENSION"].Value = "HM3Services";

                            // Column 3 is read as a bool: true builds a Task and false an
                            // Operation, matching the IS_GROUP flag set when actions are added.
                            using (SqlDataReader r = cmd.ExecuteReader())
                            {
                                while (r.Read())
                                {
                                    // here we need a type to determine if it is an operation or a task
                                    if (r.GetBoolean(3))
                                        operations.Add(new Task(r.GetGuid(0).ToString(), r.GetString(1), r.GetString(2)));
                                    else
                                        operations.Add(new Operation(r.GetGuid(0).ToString(), r.GetString(1), r.GetString(2)));
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Trace.WriteLine(ex.Message);
                }
                return operations;
            }
            finally
            {
                if (IWTrace.IsExitEnabled) IWTrace.Exit(MethodBase.GetCurrentMethod(), DateTime.UtcNow, startTime);
            }
        }

        /// <summary>
        /// Returns the actions present in the groups of every given id. It builds one SELECT that
        /// joins the ACTION_GROUP rows of the first id with one subquery per further id, so an
        /// action survives only if every join finds it.
        /// </summary>
        public List<DefinitionBase> GetRolesDefinitionIntersect(params string[] roleIds)
        {
            DateTime startTime = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled) IWTrace.Entry(MethodBase.GetCurrentMethod(), startTime);
            try
            {
                List<DefinitionBase> operations = new List<DefinitionBase>();
                // The db app setting names the database that the USE statement at the top of the
                // query text switches to.
                string db = ConfigurationManager.AppSettings["db"];

                // build command_text
                string selectText = @"USE " + db + @"
                          SELECT a.ACTION_ID, act.[NAME], act.[DESCRIPTION], act.IS_GROUP
	                      FROM [ACTION_GROUP] a
	                      INNER JOIN {1} 
                          INNER JOIN [ACTION] act ON a.ACTION_ID = act.ID 
                          WHERE GROUP_ID = {0}";
                // In selectText, {0} takes the first id's parameter for the WHERE clause and {1}
                // takes the join chain. In joinText, {0} takes a parameter name and {1} an alias
                // such as a0.
                string joinText = @"(SELECT ACTION_ID FROM ACTION_GROUP WHERE GROUP_ID = {0}) 
                            AS {1} ON a.ACTION_ID = {1}.ACTION_ID";
                // A single role is joined with itself, so its own actions come back; with more
                // roles the loop below replaces this text.
                string commandText = string.Format(selectText, "@ROLE0", string.Format(joinText, "@ROLE0", "a0"));

                // Trace for three ids: at i = 0, selectText gets WHERE GROUP_ID = @ROLE0 and a
                // join on @ROLE1 aliased a0, followed by a literal " INNER JOIN {0} " because 3 >
                // 2. String.Format does not re-read braces inside its arguments, so that {0}
                // survives as a placeholder. At i = 1 the text is formatted again, {0} becomes the
                // join on @ROLE2 aliased a1, and 3 > 3 is false, so no placeholder remains. With
                // two ids the loop stops after i = 0.
                for (int i = 0; i < roleIds.Length - 1; i++)
                    if (i == 0)
                        commandText = string.Format(selectText, "@ROLE" + i, string.Format(joinText, "@ROLE" + (i + 1), "a" + i) + (roleIds.Length > (i + 2) ? " INNER JOIN {0} " : ""));
                    else
                        commandText = string.Format(commandText, string.Format(joinText, "@ROLE" + (i + 1), "a" + i) + (roleIds.Length > (i + 2) ? " INNER JOIN {0} " : ""));

                try
                {
                    using (SqlConnection cn = new SqlConnection(CONNECTION))
                    {
                        cn.Open();
                        using (SqlCommand cmd = new SqlCommand())
                        {
                            cmd.Connection = cn;
                            cmd.CommandType = CommandType.Text;
                            cmd.CommandText = commandText;
                            // One parameter is added per id, named from @ROLE0 upward to match the
                            // text, with values added as strings through AddWithValue. With no ids
                            // the text still refers to @ROLE0 but no parameter exists, so
                            // execution fails and an empty list is returned.
                            for (int i = 0; i < roleIds.Length; i++)
                                cmd.Parameters.AddWithValue("@ROLE" + i, roleIds[i]);

                            using (SqlDataReader r = cmd.ExecuteReader())
                            {
                                while (r.Read())
                                {
                                    // here we need a type to determine if it is an operation or a task
                                    if (r.GetBoolean(3))
                                        operations.Add(new Task(r.GetGuid(0).ToString(), r.GetString(1), r.GetString(2)));
                                    else
                                        operations.Add(new Operation(r.GetGuid(0).ToString(), r.GetString(1), r.GetString(2)));
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any failure, including a SQL error from the built text, is logged, and the
                    // rows read so far are returned.
                    Trace.WriteLine(ex.Message);
                }
                return operations;
            }
            finally
            {
                if (IWTrace.IsExitEnabled) IWTrace.Exit(MethodBase.GetCurrentMethod(), DateTime.UtcNow, startTime);
            }
        }

        /// <summary>
        /// Looks a role up by exact name through DB&lt;Role&gt;.ReadOne. Any error is logged and
        /// treated as not found, so null covers both cases.
        /// </summary>
        public Role GetRoleByName(string name)
        {
            DateTime startTime = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled) IWTrace.Entry(MethodBase.GetCurrentMethod(), startTime);
            try
            {
                Role role = null;

                try
                {
                    SqlParameter p1 = new SqlParameter("Name", SqlDbType.NVarChar);
                    p1.Value = name;

                    role = new DB<Role>().ReadOne("GET_ROLE_BYNAME", new SqlParameter[] { p1 });
                }
                catch (Exception ex)
                {
                    Trace.WriteLine(ex.Message);
                }
                return role;

            }
            finally
            {
                if (IWTrace.IsExitEnabled) IWTrace.Exit(MethodBase.GetCurrentMethod(), DateTime.UtcNow, startTime);
            }
        }

        /// <summary>
        /// Same as GetRoleByName, except the id is handed to GET_ROLE_BYNAME_EXCLUDING_ID together
        /// with the name. An error and no match both give null.
        /// </summary>
        public Role GetRoleByNameExcludingId(string name, Guid id)
        {
            DateTime startTime = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled) IWTrace.Entry(MethodBase.GetCurrentMethod(), startTime);
            try
            {
                Role role = null;

                try
                {
                    SqlParameter p1 = new SqlParameter("Name", SqlDbType.NVarChar);
                    p1.Value = name;

                    SqlParameter p2 = new SqlParameter("ID", SqlDbType.UniqueIdentifier);
                    p2.Value = id;

                    role = new DB<Role>().ReadOne("GET_ROLE_BYNAME_EXCLUDING_ID", new SqlParameter[] { p1, p2 });
                }
                catch (Exception ex)
                {
                    Trace.WriteLine(ex.Message);
                }
                return role;

            }
            finally
            {
                if (IWTrace.IsExitEnabled) IWTrace.Exit(MethodBase.GetCurrentMethod(), DateTime.UtcNow, startTime);
            }
        }

        /// <summary>
        /// Task counterpart of GetRoleByName, with the same null result on error or no match.
        /// </summary>
        public Task GetTaskByName(string name)
        {
            DateTime startTime = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled) IWTrace.Entry(MethodBase.GetCurrentMethod(), startTime);
            try
            {
                Task task = null;

                try
                {
                    SqlParameter p1 = new SqlParameter("Name", SqlDbType.NVarChar);
                    p1.Value = name;

                    task = new DB<Task>().ReadOne("GET_TASK_BYNAME", new SqlParameter[] { p1 });
                }
                catch (Exception ex)
                {
                    Trace.WriteLine(ex.Message);
                }
                return task;
            }
            finally
            {
                if (IWTrace.IsExitEnabled) IWTrace.Exit(MethodBase.GetCurrentMethod(), DateTime.UtcNow, startTime);
            }
        }

        /// <summary>
        /// Task counterpart of GetRoleByNameExcludingId; the name and id both go to the procedure.
        /// </summary>
        public Task GetTaskByNameExcludingId(string name, Guid id)
        {
            DateTime startTime = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled) IWTrace.Entry(MethodBase.GetCurrentMethod(), startTime);
            try
            {
                Task task = null;

                try
                {
                    SqlParameter p1 = new SqlParameter("Name", SqlDbType.NVarChar);
                    p1.Value = name;

                    SqlParameter p2 = new SqlParameter("ID", SqlDbType.UniqueIdentifier);
                    p2.Value = id;

                    task = new DB<Task>().ReadOne("GET_TASK_BYNAME_EXCLUDING_ID", new SqlParameter[] { p1, p2 });
                }
                catch (Exception ex)
                {
                    Trace.WriteLine(ex.Message);
                }
                return task;
            }
            finally
            {
                if (IWTrace.IsExitEnabled) IWTrace.Exit(MethodBase.GetCurrentMethod(), DateTime.UtcNow, startTime);
            }
        }

        /// <summary>
        /// Unlike the other by-name lookups, this one reads through its own SqlCommand. When
        /// several rows come back, each replaces the previous one, so the last row wins; no row or
        /// an error gives null.
        /// </summary>
        public Operation GetOperationByName(string name)
        {
            DateTime startTime = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled) IWTrace.Entry(MethodBase.GetCurrentMethod(), startTime);
            try
            {
                Operation operation = null;

                try
                {
                    using (SqlConnection cn = new SqlConnection(CONNECTION))
                    {
                        cn.Open();
                        using (SqlCommand cmd = new SqlCommand())
                        {
                            cmd.Connection = cn;
                            cmd.CommandType = CommandType.StoredProcedure;
                            cmd.CommandText = "GET_OPERATION_BYNAME";
                            cmd.Parameters.Add("@NAME", SqlDbType.VarChar);

                            cmd.Parameters["@NAME"].Value = name;

                            using (SqlDataReader r = cmd.ExecuteReader())
                            {
                                while (r.Read())
                                {
                                    operation = new Operation(r.GetGuid(0).ToString(), r.GetString(1), r.GetString(2));
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Trace.WriteLine(ex.Message);
                }
                return operation;

            }
            finally
            {
                if (IWTrace.IsExitEnabled) IWTrace.Exit(MethodBase.GetCurrentMethod(), DateTime.UtcNow, startTime);
            }
        }

        /// <summary>
        /// Operation counterpart of GetRoleByNameExcludingId, read through
        /// DB&lt;Operation&gt;.ReadOne.
        /// </summary>
        public Operation GetOperationByNameExcludingId(string name, Guid id)
        {
            DateTime startTime = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled) IWTrace.Entry(MethodBase.GetCurrentMethod(), startTime);
            try
            {
                Operation operation = null;

                try
                {
                    SqlParameter p1 = new SqlParameter("Name", SqlDbType.NVarChar);
                    p1.Value = name;

                    SqlParameter p2 = new SqlParameter("ID", SqlDbType.UniqueIdentifier);
                    p2.Value = id;

                    operation = new DB<Operation>().ReadOne("GET_OPERATION_BYNAME_EXCLUDING_ID", new SqlParameter[] { p1, p2 });
                }
                catch (Exception ex)
                {
                    Trace.WriteLine(ex.Message);
                }
                return operation;

            }
            finally
            {
                if (IWTrace.IsExitEnabled) IWTrace.Exit(MethodBase.GetCurrentMethod(), DateTime.UtcNow, startTime);
            }
        }

        /// <summary>
        /// Returns the actions linked to a resource type, each built as a Task or an Operation from
        /// the bool in column 3. Unlike most readers here, it rethrows after logging, so a failure
        /// reaches the caller instead of producing a partial list.
        /// </summary>
        public List<DefinitionBase> GetPermissionsByResourceType(string resourceType)
        {
            DateTime startTime = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled) IWTrace.Entry(MethodBase.GetCurrentMethod(), startTime);
            try
            {
                List<DefinitionBase> permissions = new List<DefinitionBase>();

                try
                {
                    using (SqlConnection cn = new SqlConnection(CONNECTION))
                    {
                        cn.Open();
                        using (SqlCommand cmd = new SqlCommand())
                        {
                            cmd.Connection = cn;
                            cmd.CommandType = CommandType.StoredProcedure;
                            cmd.CommandText = "GET_ACTIONS_BY_RESOURCE_TYPE";
                            // With a null or empty type, @RESOURCE_TYPE is not sent at all, and
                            // the procedure's default applies. NotifySyncronizeAllSubscribers
                            // relies on this to get every action.
                            if (!string.IsNullOrEmpty(resourceType))
                            {
                                cmd.Parameters.Add("@RESOURCE_TYPE", SqlDbType.NVarChar, 250);
                                cmd.Parameters["@RESOURCE_TYPE"].Value = resourceType;
                            }

                            using (SqlDataReader r = cmd.ExecuteReader())
                            {
                                while (r.Read())
                                {
                                    // here we need a type to determine if it is an operation or a task
                                    if (r.GetBoolean(3))
                                        permissions.Add(new Task(r.GetGuid(0).ToString(), r.GetString(1), r.GetString(2)));
                                    else
                                        permissions.Add(new Operation(r.GetGuid(0).ToString(), r.GetString(1), r.GetString(2)));
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Trace.WriteLine(ex.Message);
                    throw;
                }
                return permissions;
            }
            finally
            {
                if (IWTrace.IsExitEnabled) IWTrace.Exit(MethodBase.GetCurrentMethod(), DateTime.UtcNow, startTime);
            }
        }

        /// <summary>
        /// Returns, for one resource, each role that holds permissions on it, with the ids of those
        /// permissions gathered into the role's Permissions list.
        /// </summary>
        public List<Role> GetPolicy(string resourceId)
        {
            DateTime startTime = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled) IWTrace.Entry(MethodBase.GetCurrentMethod(), startTime);
            try
            {
                // parse resourceId to match with duplicate columns in the sql
                // we'll build roles and then permissions
                Dictionary<Guid,Role> dict = new Dictionary<Guid, Role>();

                try
                {
                    using (SqlConnection cn = new SqlConnection(CONNECTION))
                    {
                        cn.Open();
                        // The id must have three parts, root|extension|type. With fewer parts, the
                        // missing index throws, and the exception is logged and rethrown below.
                        string[] resId = resourceId.Split('|');
                        using (SqlCommand cmd = new SqlCommand())
                        {
                            cmd.Connection = cn;

                            cmd.CommandType = CommandType.StoredProcedure;
                            cmd.CommandText = "GET_RESOURCE_POLICIES";
                            cmd.Parameters.Add("@RESOURCE_ROOT", SqlDbType.NVarChar, 250);
                            cmd.Parameters.Add("@RESOURCE_EXTENSION", SqlDbType.NVarChar, 250);
                            cmd.Parameters.Add("@RESOURCE_TYPE", SqlDbType.NVarChar, 250);

                            cmd.Parameters["@RESOURCE_ROOT"].Value = resId[0];
                            cmd.Parameters["@RESOURCE_EXTENSION"].Value = resId[1];
                            cmd.Parameters["@RESOURCE_TYPE"].Value = resId[2];

                            using (SqlDataReader r = cmd.ExecuteReader())
                            {
                                while (r.Read())
                                {
                                    // Rows whose column 4 is not NULL are skipped; GetPolicyId
                                    // applies the same filter.
                                    if (!r.IsDBNull(4))
                                        continue;

                                    // Rows are grouped by the role guid in column 1. The first row
                                    // for a role creates it with the name from column 2 and an
                                    // empty description, and every row adds its column 3 guid.
                                    // Example: rows (R1, Admin, P1), (R1, Admin, P2), (R2, Ops,
                                    // P1) give Admin with [P1, P2] and Ops with [P1].
                                    Guid roleGuid = r.GetGuid(1);
                                    if (!dict.ContainsKey(roleGuid))
                                    {
                                        Role role = new Role(roleGuid.ToString(), r.GetString(2), "");
                                        dict.Add(roleGuid, role);
                                    }
                                    dict[roleGuid].Permissions.Add(r.GetGuid(3).ToString());
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Trace.WriteLine(ex.Message);
                    throw;
                }
                
                // Roles come back in Dictionary enumeration order, which the type does not
                // guarantee.
                return new List<Role>(dict.Values);
            }
            finally
            {
                if (IWTrace.IsExitEnabled) IWTrace.Exit(MethodBase.GetCurrentMethod(), DateTime.UtcNow, startTime);
            }
        }

        /// <summary>
        /// Same grouping as GetPolicy, but for many resources at once. The whole resourceIds string
        /// goes to GET_RESOURCE_POLICIES_BULK in one parameter, and rows are grouped first by
        /// resource, then by role within each resource.
        /// </summary>
        public List<Role_Resource> GetBulkPolicies(string resourceIds)
        {
            DateTime startTime = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled) IWTrace.Entry(MethodBase.GetCurrentMethod(), startTime);
            try
            {
                // parse resourceId to match with duplicate columns in the sql
                // we'll build roles and then permissions
                Dictionary<string, Role_Resource> dict = new Dictionary<string, Role_Resource>();

                try
                {
                    using (SqlConnection cn = new SqlConnection(CONNECTION))
                    {
                        cn.Open();
                        using (SqlCommand cmd = new SqlCommand())
                        {
                            cmd.Connection = cn;
                            cmd.CommandType = CommandType.StoredProcedure;
                            cmd.CommandText = "GET_RESOURCE_POLICIES_BULK";
                            // The parameter size is set to the length of the input, so the full
                            // string is sent. A null input throws here and is logged and rethrown
                            // by the catch below.
                            cmd.Parameters.Add("@ROOT_EXTENSION_TYPES", SqlDbType.NVarChar, resourceIds.Length);

                            cmd.Parameters["@ROOT_EXTENSION_TYPES"].Value = resourceIds;

                            using (SqlDataReader r = cmd.ExecuteReader())
                            {
                                while (r.Read())
                                {
                                    if (!r.IsDBNull(4))
                                        continue;

                                    Guid roleGuid = r.GetGuid(1);
                                    // identified by RESOURCE_ROOT+EXTENSION
                                    string root = r.GetString(6);
                                    string extension = r.GetString(7);

                                    // Resources are keyed by root and extension joined with
                                    // nothing between them, e.g. "Root" and "Orders" give
                                    // "RootOrders"; the type column is not part of the key.
                                    if (!dict.ContainsKey(root + extension))
                                    {
                                        Role_Resource rr = new Role_Resource(root, extension);
                                        dict.Add(root + extension, rr);
                                    }

                                    Role_Resource roleResource = dict[root + extension];
                                    // A role is found in the resource's list by comparing guids, a
                                    // linear scan for each row. A role seen on two resources
                                    // becomes two separate Role objects.
                                    Role role = roleResource.RoleList.Find(delegate(Role existing) { return new Guid(existing.Id) == roleGuid; });
                                    if (role == null)
                                    {
                                        role = new Role(roleGuid.ToString(), r.GetString(2), "");
                                        roleResource.RoleList.Add(role);
                                    }
                                    role.Permissions.Add(r.GetGuid(3).ToString());
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Trace.WriteLine(ex.Message);
                    throw;
                }

                return new List<Role_Resource>(dict.Values);
            }
            finally
            {
                if (IWTrace.IsExitEnabled) IWTrace.Exit(MethodBase.GetCurrentMethod(), DateTime.UtcNow, startTime);
            }
        }

        /// <summary>
        /// Holds one row of GET_RESOURCES, so NotifySyncronizeAllSubscribers can rebuild the
        /// root|extension|type id that GetPolicy expects.
        /// </summary>
        internal class Resource
        {
            string _root;
            string _extension;
            string _type;

            public string Type
            {
                get { return _type; }
                set { _type = value; }
            }

            public string Extension
            {
                get { return _extension; }
                set { _extension = value; }
            }

            public string Root
            {
                get { return _root; }
                set { _root = value; }
            }

            public Resource(string root, string extension, string type)
            {
                _root = root;
                _extension = extension;
                _type = type;
            }
        }

        /// <summary>
        /// Stores a resource from a root|extension id plus a separate type. Any third part of the
        /// id is ignored in favour of resourceType. There is no catch, so a one-part id or a
        /// database error reaches the client.
        /// </summary>
        public void InsertResource(string resource, string resourceType)
        {
            DateTime startTime = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled) IWTrace.Entry(MethodBase.GetCurrentMethod(), startTime);
            try
            {
                using (SqlConnection cn = new SqlConnection(CONNECTION))
                {
                    cn.Open();
                    using (SqlCommand cmd = new SqlCommand())
                    {
                        string[] resId = resource.Split('|');

                        cmd.Connection = cn;
                        cmd.CommandType = CommandType.StoredProcedure;
                        cmd.CommandText = "INS_RESOURCE";
                        cmd.Parameters.Add("@RESOURCE_ROOT", SqlDbType.NVarChar, 250);
                        cmd.Parameters.Add("@RESOURCE_EXTENSION", SqlDbType.NVarChar, 250);
                        cmd.Parameters.Add("@RESOURCE_TYPE", SqlDbType.NVarChar, 250);

                        cmd.Parameters["@RESOURCE_ROOT"].Value = resId[0];
                        cmd.Parameters["@RESOURCE_EXTENSION"].Value = resId[1];
                        cmd.Parameters["@RESOURCE_TYPE"].Value = resourceType;

                        cmd.ExecuteNonQuery();
                    }
                }
            }
            finally
            {
                if (IWTrace.IsExitEnabled) IWTrace.Exit(MethodBase.GetCurrentMethod(), DateTime.UtcNow, startTime);
            }
        }

        /// <summary>
        /// Lists the users of a role. A row rejected by the User constructor is logged and skipped
        /// so the other rows are kept, while a database error propagates to the caller.
        /// </summary>
        public List<User> GetRoleUsers(Guid roleId)
        {
            DateTime startTime = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled) IWTrace.Entry(MethodBase.GetCurrentMethod(), startTime);
            try
            {
                List<User> result = new List<User>();

                using (SqlConnection cn = new SqlConnection(CONNECTION))
                {
                    cn.Open();
                    using (SqlCommand cmd = new SqlCommand())
                    {
                        cmd.Connection = cn;
                        cmd.CommandType = CommandType.StoredProcedure;
                        cmd.CommandText = "GET_ROLE_USERS";
                        cmd.Parameters.Add("@ROLE_ID", SqlDbType.UniqueIdentifier);

                        cmd.Parameters["@ROLE_ID"].Value = roleId;

                        using (SqlDataReader r = cmd.ExecuteReader())
                        {
                            while (r.Read())
                            {
                                string pkSid = r.GetString(0);
                                // Column 1 is read as an Int32 and passed to User unchanged, and
                                // the constructor's last argument is always false here.
                                int type = r.GetInt32(1);
                                string name = r.GetString(2);
                                try
                                {
                                    result.Add(new User(pkSid, type, name, false));
                                }
                                catch (Exception ex)
                                {
                                    Trace.WriteLine(ex.Message);
                                }
                            }
                        }
                    }
                }
                return result;
            }
            finally
            {
                if (IWTrace.IsExitEnabled) IWTrace.Exit(MethodBase.GetCurrentMethod(), DateTime.UtcNow, startTime);
            }
        }

        /// <summary>
        /// Reads every entity type. The integer id in column 0 becomes a string for EntityType, and
        /// an error returns the rows read so far.
        /// </summary>
        public List<EntityType> GetEntityTypes()
        {
            DateTime startTime = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled) IWTrace.Entry(MethodBase.GetCurrentMethod(), startTime);
            try
            {
                List<EntityType> result = new List<EntityType>();

                try
                {
                    using (SqlConnection cn = new SqlConnection(CONNECTION))
                    {
                        cn.Open();
                        using (SqlCommand cmd = new SqlCommand())
                        {
                            cmd.Connection = cn;
                            cmd.CommandType = CommandType.StoredProcedure;
                            cmd.CommandText = "GET_ENTITY_TYPES";

                            using (SqlDataReader r = cmd.ExecuteReader())
                            {
                                while (r.Read())
                                {
                                    result.Add(new EntityType(r.GetInt32(0).ToString(), r.GetString(1), r.GetString(2)));
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Trace.WriteLine(ex.Message);
                }
                return result;
            }
            finally
            {
                if (IWTrace.IsExitEnabled) IWTrace.Exit(MethodBase.GetCurrentMethod(), DateTime.UtcNow, startTime);
            }
        }

        /// <summary>
        /// Returns the entity types linked to one action. A malformed actionId throws inside the
        /// try and gives an empty list.
        /// </summary>
        public List<EntityType> GetActionEntityTypes(string actionId)
        {
            DateTime startTime = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled) IWTrace.Entry(MethodBase.GetCurrentMethod(), startTime);
            try
            {
                List<EntityType> result = new List<EntityType>();

                try
                {
                    using (SqlConnection cn = new SqlConnection(CONNECTION))
                    {
                        cn.Open();
                        using (SqlCommand cmd = new SqlCommand())
                        {
                            cmd.Connection = cn;
                            cmd.CommandType = CommandType.StoredProcedure;
                            cmd.CommandText = "GET_ACTION_ENTITY_TYPES";
                            cmd.Parameters.Add("@ACTION_ID", SqlDbType.UniqueIdentifier);

                            cmd.Parameters["@ACTION_ID"].Value = new Guid(actionId);

                            using (SqlDataReader r = cmd.ExecuteReader())
                            {
                                while (r.Read())
                                {
                                    result.Add(new EntityType(r.GetInt32(0).ToString(), r.GetString(1), r.GetString(2)));
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Trace.WriteLine(ex.Message);
                }
                return result;
            }
            finally
            {
                if (IWTrace.IsExitEnabled) IWTrace.Exit(MethodBase.GetCurrentMethod(), DateTime.UtcNow, startTime);
            }
        }

        /// <summary>
        /// Links an entity type to an action. entityTypeId must parse as an int and actionId as a
        /// guid; any parse or database failure is only logged, and no notification is sent for this
        /// link.
        /// </summary>
        public void AddActionEntityType(string entityTypeId, string actionId)
        {
            DateTime startTime = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled) IWTrace.Entry(MethodBase.GetCurrentMethod(), startTime);
            try
            {
                try
                {
                    SqlParameter p1 = new SqlParameter("ENTITY_TYPE_ID", SqlDbType.Int);
                    p1.Value = int.Parse(entityTypeId);

                    SqlParameter p2 = new SqlParameter("ACTION_ID", SqlDbType.UniqueIdentifier);
                    p2.Value = new Guid(actionId);

                    new DB().ExecuteNonQuery("INS_ACTION_ENTITY_TYPE", new SqlParameter[] { p1, p2 });
                }
                catch (Exception ex)
                {
                    Trace.WriteLine(ex.Message);
                }
            }

            finally
            {
                if (IWTrace.IsExitEnabled) IWTrace.Exit(MethodBase.GetCurrentMethod(), DateTime.UtcNow, startTime);
            }
        }

        /// <summary>
        /// Removes a link made by AddActionEntityType, with the same parsing and the same silent
        /// failure.
        /// </summary>
        public void DeleteActionEntityType(string entityTypeId, string actionId)
        {
            DateTime startTime = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled) IWTrace.Entry(MethodBase.GetCurrentMethod(), startTime);
            try
            {
                try
                {
                    SqlParameter p1 = new SqlParameter("ENTITY_TYPE_ID", SqlDbType.Int);
                    p1.Value = int.Parse(entityTypeId);

                    SqlParameter p2 = new SqlParameter("ACTION_ID", SqlDbType.UniqueIdentifier);
                    p2.Value = new Guid(actionId);

                    new DB().ExecuteNonQuery("DEL_ACTION_ENTITY_TYPE", new SqlParameter[] { p1, p2 });
                }
                catch (Exception ex)
                {
                    Trace.WriteLine(ex.Message);
                }
            }
            finally
            {
                if (IWTrace.IsExitEnabled) IWTrace.Exit(MethodBase.GetCurrentMethod(), DateTime.UtcNow, startTime);
            }
        }

        /// <summary>
        /// Public entry point that replays the whole store to the listed subscriptions; all the
        /// work is done in NotifySyncronizeAllSubscribers.
        /// </summary>
        public void SyncronizeAllSubscribers(List<string> subscriptionIds)
        {
            DateTime startTime = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled) IWTrace.Entry(MethodBase.GetCurrentMethod(), startTime);
            try
            {
                NotifySyncronizeAllSubscribers(subscriptionIds);
            }
            finally
            {
                if (IWTrace.IsExitEnabled) IWTrace.Exit(MethodBase.GetCurrentMethod(), DateTime.UtcNow, startTime);
            }
        }

        /// <summary>
        /// Lists the current event subscriptions by mapping each entry held by the subscription
        /// manager to the service's Subscription contract.
        /// </summary>
        public List<Subscription> GetSubscriptions()
        {
            DateTime startTime = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled) IWTrace.Entry(MethodBase.GetCurrentMethod(), startTime);
            try
            {
                SubscriptionManagerService ms = CommonSubscriptionManager.Manager(ConfigurationManager.GetCurrentServiceConfiguration());
                // The manager is cast to the in-memory storage variant; if the configuration
                // yields a manager with another storage type, the cast throws
                // InvalidCastException.
                List<MinoTia.WSEventing.Common.Subscription> l = ((SubscriptionManagerService<MemoryStorageAdapter>)ms).ListSubscriptions();
                List<Subscription> r = new List<Subscription>();
                foreach (MinoTia.WSEventing.Common.Subscription element in l)
                {
                    // Fields are taken in this order: manager endpoint, topic, delivery mode,
                    // notify-to address, expiry and manager identifier.
                    Subscription e = new Subscription(element.Manager.EndpointAddress.Uri.ToString(),
                                                      element.SubscriptionTopic,
                                                      element.Delivery.DeliveryMode,
                                                      element.Delivery.NotifyTo.Uri.ToString(),
                                                      element.Expires,
                                                      element.Manager.Identifier.Value.ToString());
                    r.Add(e);
                }
                return r;
            }
            finally
            {
                if (IWTrace.IsExitEnabled) IWTrace.Exit(MethodBase.GetCurrentMethod(), DateTime.UtcNow, startTime);
            }
        }

        /// <summary>
        /// Finds the id of the policy that joins a resource and an action, or returns null when
        /// there is none.
        /// </summary>
        private string GetPolicyId(string resourceId, string actionId)
        {
            DateTime startTime = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled) IWTrace.Entry(MethodBase.GetCurrentMethod(), startTime);
            try
            {
                string resourceRoot = ConfigurationManager.AppSettings["DefaultResourceRoot"];
                string[] resId = resourceId.Split('|');
                // A one-part id means the resource lives under the configured DefaultResourceRoot:
                // "Orders" gives root from the setting and extension "Orders", while "Root|Orders"
                // splits directly.
                string resRoot = resId.Length == 1 ? resourceRoot : resId[0];
                string resExt = resId.Length == 1 ? resId[0] : resId[1];

                using (SqlConnection cn = new SqlConnection(CONNECTION))
                {
                    cn.Open();
                    using (SqlCommand cmd = new SqlCommand())
                    {
                        cmd.Connection = cn;
                        cmd.CommandType = CommandType.StoredProcedure;
                        cmd.CommandText = "GET_POLICY_BY_ID";
                        cmd.Parameters.Add("@RESOURCE_ROOT", SqlDbType.NVarChar, 250);
                        cmd.Parameters.Add("@RESOURCE_EXTENSION", SqlDbType.NVarChar, 250);
                        // The action is sent as text of up to 250 characters, so GET_POLICY_BY_ID
                        // receives the string as given; CreatePolicy sends it as a guid instead.
                        cmd.Parameters.Add("@ACTION_ID", SqlDbType.NVarChar, 250);

                        cmd.Parameters["@RESOURCE_ROOT"].Value = resRoot;
                        cmd.Parameters["@RESOURCE_EXTENSION"].Value = resExt;
                        cmd.Parameters["@ACTION_ID"].Value = actionId;

                        using (SqlDataReader r = cmd.ExecuteReader())
                        {
                            while (r.Read())
                            {
                                // Rows with a non-NULL column 4 are passed over; the first row
                                // with NULL there supplies the policy id from column 0.
                                if (!r.IsDBNull(4))
                                    continue;
                                return r.GetGuid(0).ToString();
                            }
                        }
                    }
                }
                return null;
            }
            finally
            {
                if (IWTrace.IsExitEnabled) IWTrace.Exit(MethodBase.GetCurrentMethod(), DateTime.UtcNow, startTime);
            }
        }

        /// <summary>
        /// Inserts a policy for the resource and action with an id generated here and returns that
        /// id, so GrantPermission can link it to a role without reading it back.
        /// </summary>
        private Guid CreatePolicy(string resourceId, string actionId)
        {
            DateTime startTime = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled) IWTrace.Entry(MethodBase.GetCurrentMethod(), startTime);
            try
            {
                Guid id = Guid.NewGuid();
                string resourceRoot = ConfigurationManager.AppSettings["DefaultResourceRoot"];
                string[] resId = resourceId.Split('|');
                string resRoot = resId.Length == 1 ? resourceRoot : resId[0];
                string resExt = resId.Length == 1 ? resId[0] : resId[1];

                using (SqlConnection cn = new SqlConnection(CONNECTION))
                {
                    cn.Open();
                    using (SqlCommand cmd = new SqlCommand())
                    {
                        cmd.Connection = cn;
                        cmd.CommandType = CommandType.StoredProcedure;
                        cmd.CommandText = "INS_POLICY";
                        cmd.Parameters.Add("@ID", SqlDbType.UniqueIdentifier);
                        cmd.Parameters.Add("@RESOURCE_ROOT", SqlDbType.NVarChar, 250);
                        cmd.Parameters.Add("@RESOURCE_EXTENSION", SqlDbType.NVarChar, 250);
                        cmd.Parameters.Add("@ACTION_ID", SqlDbType.UniqueIdentifier);

                        cmd.Parameters["@ID"].Value = id;
                        cmd.Parameters["@RESOURCE_ROOT"].Value = resRoot;
                        cmd.Parameters["@RESOURCE_EXTENSION"].Value = resExt;
                        // actionId must parse as a guid. Otherwise FormatException is thrown
                        // before the insert, and GrantPermission fails without a policy being
                        // created.
                        cmd.Parameters["@ACTION_ID"].Value = new Guid(actionId);

                        cmd.ExecuteNonQuery();
                    }
                }
                return id;
            }
            finally
            {
                if (IWTrace.IsExitEnabled) IWTrace.Exit(MethodBase.GetCurrentMethod(), DateTime.UtcNow, startTime);
            }
        }

        /// <summary>
        /// Removes every permission stored for a resource, given by root and extension, and then
        /// announces the clearing. Errors, including a one-part id, are logged and swallowed.
        /// </summary>
        public void ClearPermissionsForResource(string resourceID)
        {
            DateTime startTime = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled) IWTrace.Entry(MethodBase.GetCurrentMethod(), startTime);
            try
            {
                string[] resId = resourceID.Split('|');
                try
                {
                    using (SqlConnection cn = new SqlConnection(CONNECTION))
                    {
                        cn.Open();
                        using (SqlCommand cmd = new SqlCommand())
                        {
                            cmd.Connection = cn;
                            cmd.CommandType = CommandType.StoredProcedure;
                            cmd.CommandText = "CLEAR_PERMISSIONS_FOR_RESOURCE";
                            cmd.Parameters.Add("@RESOURCE_ROOT", SqlDbType.NVarChar, 250);
                            cmd.Parameters.Add("@RESOURCE_EXTENSION", SqlDbType.NVarChar, 250);

                            cmd.Parameters["@RESOURCE_ROOT"].Value = resId[0];
                            cmd.Parameters["@RESOURCE_EXTENSION"].Value = resId[1];

                            cmd.ExecuteNonQuery();
                        }
                    }

                    // The notice is sent only after the procedure succeeds.
                    NotifyClearPermissionsForResource(resId[0], resId[1]);
                }
                catch (Exception ex)
                {
                    Trace.WriteLine(ex.Message);
                }
            }
            finally
            {
                if (IWTrace.IsExitEnabled) IWTrace.Exit(MethodBase.GetCurrentMethod(), DateTime.UtcNow, startTime);
            }
        }

        /// <summary>
        /// Runs the batch delete on a new thread and waits for it with Join, so the call stays
        /// synchronous for the client. The service configuration is read here on the calling thread
        /// and handed to the worker, which uses that object for its notifications.
        /// </summary>
        public void DeletePermissionsForResourcesAndOperations(List<string> resourceIDs, List<string> roleGUIDs, List<string> actionGUIDs)
        {
            DateTime startTime = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled) IWTrace.Entry(MethodBase.GetCurrentMethod(), startTime);
            try
            {
                System.Configuration.Configuration config = ConfigurationManager.GetCurrentServiceConfiguration();
                Thread worker = new Thread(new ParameterizedThreadStart(DeletePermissionsForResourcesAndOperations));
                worker.Start(new object[] { resourceIDs, roleGUIDs, actionGUIDs, config });
                // Join blocks until the worker ends. Errors inside each item are caught on the
                // worker, so they do not reach this method.
                worker.Join();
            }
            finally
            {
                if (IWTrace.IsExitEnabled) IWTrace.Exit(MethodBase.GetCurrentMethod(), DateTime.UtcNow, startTime);
            }
        }

        /// <summary>
        /// Thread entry point for the batch delete. It unpacks the four-element array built by the
        /// public overload and deletes one item at a time.
        /// </summary>
        private void DeletePermissionsForResourcesAndOperations(object data)
        {
            DateTime startTime = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled) IWTrace.Entry(MethodBase.GetCurrentMethod(), startTime);
            try
            {
                object[] args = data as object[];
                // An argument of any other shape is ignored, without a trace message.
                if (args == null || args.Length != 4)
                    return;

                List<string> resourceIDs = args[0] as List<string>;
                List<string> roleGUIDs = args[1] as List<string>;
                List<string> actionGUIDs = args[2] as List<string>;
                System.Configuration.Configuration config = args[3] as System.Configuration.Configuration;

                // The lists are parallel: entry i of each list forms one (resource, role, action)
                // triple. If a list is missing or their lengths differ, nothing is deleted at all,
                // rather than pairing the wrong entries.
                if (resourceIDs == null || roleGUIDs == null || actionGUIDs == null ||
                    resourceIDs.Count != roleGUIDs.Count || resourceIDs.Count != actionGUIDs.Count)
                    return;

                // Each item calls the object overload directly on this same worker thread, not the
                // public overload, so no further threads are started; the object[] argument is
                // what selects that overload.
                for (int i = 0; i < resourceIDs.Count; i++)
                    DeletePermissionForResourceAndOperation(new object[] { resourceIDs[i], roleGUIDs[i], actionGUIDs[i], config });
            }
            finally
            {
                if (IWTrace.IsExitEnabled) IWTrace.Exit(MethodBase.GetCurrentMethod(), DateTime.UtcNow, startTime);
            }
        }

        /// <summary>
        /// Single-item form of the delete, with the same thread hand-off and configuration capture
        /// as the batch method.
        /// </summary>
        public void DeletePermissionForResourceAndOperation(string resourceID, string roleGUID, string actionGUID)
        {
            DateTime startTime = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled) IWTrace.Entry(MethodBase.GetCurrentMethod(), startTime);
            try
            {
                System.Configuration.Configuration config = ConfigurationManager.GetCurrentServiceConfiguration();
                Thread worker = new Thread(new ParameterizedThreadStart(DeletePermissionForResourceAndOperation));
                worker.Start(new object[] { resourceID, roleGUID, actionGUID, config });
                worker.Join();
            }
            finally
            {
                if (IWTrace.IsExitEnabled) IWTrace.Exit(MethodBase.GetCurrentMethod(), DateTime.UtcNow, startTime);
            }
        }

        /// <summary>
        /// Performs one delete on the worker thread. The resource id is split into root, extension
        /// and any type, DEL_RESOURCE_POLICIES runs through ExecuteCommand, and the notification is
        /// sent with the configuration passed in.
        /// </summary>
        private void DeletePermissionForResourceAndOperation(object data)
        {
            DateTime startTime = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled) IWTrace.Entry(MethodBase.GetCurrentMethod(), startTime);
            try
            {
                object[] args = data as object[];
                if (args == null || args.Length != 4)
                    return;

                System.Configuration.Configuration config = args[3] as System.Configuration.Configuration;

                try
                {
                    // ToString is called on each slot, so a null slot throws
                    // NullReferenceException, which the catch below logs.
                    string resourceID = args[0].ToString();
                    string roleGUID = args[1].ToString();
                    string actionGUID = args[2].ToString();
                    string[] resId = resourceID.Split('|');

                    using (SqlConnection cn = new SqlConnection(CONNECTION))
                    {
                        cn.Open();
                        ExecuteCommand(cn, resId, roleGUID, actionGUID, "DEL_RESOURCE_POLICIES");
                    }

                    // The notice is sent only after the procedure returns. A failure anywhere in
                    // this try skips the notice and is only logged, so the caller sees no error.
                    NotifyDeletePermissionForResourceAndOperation(resId[0], resId[1], roleGUID, actionGUID, config);
                }
                catch (Exception ex)
                {
                    Trace.WriteLine(ex.Message);
                }
            }
            finally
            {
                if (IWTrace.IsExitEnabled) IWTrace.Exit(MethodBase.GetCurrentMethod(), DateTime.UtcNow, startTime);
            }
        }

        /// <summary>
        /// Insert counterpart of the batch delete, with the same thread hand-off, Join and
        /// configuration capture.
        /// </summary>
        public void InsertPermissionsForResourcesAndOperations(List<string> resourceIDs, List<string> roleGUIDs, List<string> actionGUIDs)
        {
            DateTime startTime = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled) IWTrace.Entry(MethodBase.GetCurrentMethod(), startTime);
            try
            {
                System.Configuration.Configuration config = ConfigurationManager.GetCurrentServiceConfiguration();
                Thread worker = new Thread(new ParameterizedThreadStart(InsertPermissionsForResourcesAndOperations));
                worker.Start(new object[] { resourceIDs, roleGUIDs, actionGUIDs, config });
                worker.Join();
            }
            finally
            {
                if (IWTrace.IsExitEnabled) IWTrace.Exit(MethodBase.GetCurrentMethod(), DateTime.UtcNow, startTime);
            }
        }

        /// <summary>
        /// Unpacks the insert batch; the argument layout and the checks are the same as in the
        /// delete batch.
        /// </summary>
        private void InsertPermissionsForResourcesAndOperations(object data)
        {
            DateTime startTime = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled) IWTrace.Entry(MethodBase.GetCurrentMethod(), startTime);
            try
            {
                object[] args = data as object[];
                if (args == null || args.Length != 4)
                    return;

                List<string> resourceIDs = args[0] as List<string>;
                List<string> roleGUIDs = args[1] as List<string>;
                List<string> actionGUIDs = args[2] as List<string>;
                System.Configuration.Configuration config = args[3] as System.Configuration.Configuration;

                // The lists are parallel, so index i picks one (resource, role, action) triple. A
                // missing list or a length mismatch skips the whole batch.
                if (resourceIDs == null || roleGUIDs == null || actionGUIDs == null ||
                    resourceIDs.Count != roleGUIDs.Count || resourceIDs.Count != actionGUIDs.Count)
                    return;

                // Calls the object overload on this same thread for each triple.
                for (int i = 0; i < resourceIDs.Count; i++)
                    InsertPermissionForResourceAndOperation(new object[] { resourceIDs[i], roleGUIDs[i], actionGUIDs[i], config });
            }
            finally
            {
                if (IWTrace.IsExitEnabled) IWTrace.Exit(MethodBase.GetCurrentMethod(), DateTime.UtcNow, startTime);
            }
        }

        /// <summary>
        /// Single-item insert, run on its own thread with the configuration captured here.
        /// </summary>
        public void InsertPermissionForResourceAndOperation(string resourceID, string roleGUID, string actionGUID)
        {
            DateTime startTime = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled) IWTrace.Entry(MethodBase.GetCurrentMethod(), startTime);
            try
            {
                System.Configuration.Configuration config = ConfigurationManager.GetCurrentServiceConfiguration();
                Thread worker = new Thread(new ParameterizedThreadStart(InsertPermissionForResourceAndOperation));
                worker.Start(new object[] { resourceID, roleGUID, actionGUID, config });
                worker.Join();
            }
            finally
            {
                if (IWTrace.IsExitEnabled) IWTrace.Exit(MethodBase.GetCurrentMethod(), DateTime.UtcNow, startTime);
            }
        }

        /// <summary>
        /// Performs one insert through INS_RESOURCE_POLICIES and announces it; failures are logged
        /// and swallowed, as in the delete.
        /// </summary>
        private void InsertPermissionForResourceAndOperation(object data)
        {
            DateTime startTime = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled) IWTrace.Entry(MethodBase.GetCurrentMethod(), startTime);
            try
            {
                object[] args = data as object[];
                if (args == null || args.Length != 4)
                    return;

                System.Configuration.Configuration config = args[3] as System.Configuration.Configuration;

                try
                {
                    string resourceID = args[0].ToString();
                    string roleGUID = args[1].ToString();
                    string actionGUID = args[2].ToString();
                    string[] resId = resourceID.Split('|');

                    using (SqlConnection cn = new SqlConnection(CONNECTION))
                    {
                        cn.Open();
                        ExecuteCommand(cn, resId, roleGUID, actionGUID, "INS_RESOURCE_POLICIES");
                    }

                    NotifyInsertPermissionForResourceAndOperation(resId[0], resId[1], roleGUID, actionGUID, config);
                }
                catch (Exception ex)
                {
                    Trace.WriteLine(ex.Message);
                }
            }
            finally
            {
                if (IWTrace.IsExitEnabled) IWTrace.Exit(MethodBase.GetCurrentMethod(), DateTime.UtcNow, startTime);
            }
        }

        /// <summary>
        /// Runs one of the resource-policy procedures on an already open connection owned by the
        /// caller; this method does not close the connection.
        /// </summary>
        private void ExecuteCommand(SqlConnection cn, string[] resId, string roleGUID, string actionGUID, string commandText)
        {
            DateTime startTime = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled) IWTrace.Entry(MethodBase.GetCurrentMethod(), startTime);
            try
            {
                using (SqlCommand cmd = new SqlCommand())
                {
                    cmd.Connection = cn;
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.CommandText = commandText;
                    cmd.Parameters.Add("@RESOURCE_ROOT", SqlDbType.NVarChar, 250);
                    cmd.Parameters.Add("@RESOURCE_EXTENSION", SqlDbType.NVarChar, 250);
                    // @RESOURCE_TYPE is sent only when the id has a third part: "Root|Orders"
                    // sends no type, and "Root|Orders|Type" sends "Type". A one-part id fails at
                    // resId[1].
                    if (resId.Length > 2)
                        cmd.Parameters.Add("@RESOURCE_TYPE", SqlDbType.NVarChar, 250);
                    // Role and action ids are sent as text rather than as guids, so this class
                    // does not parse them.
                    cmd.Parameters.Add("@ROLE_ID", SqlDbType.NVarChar, 250);
                    cmd.Parameters.Add("@ACTION_ID", SqlDbType.NVarChar, 250);

                    cmd.Parameters["@RESOURCE_ROOT"].Value = resId[0];
                    cmd.Parameters["@RESOURCE_EXTENSION"].Value = resId[1];
                    if (resId.Length > 2)
                        cmd.Parameters["@RESOURCE_TYPE"].Value = resId[2];
                    cmd.Parameters["@ROLE_ID"].Value = roleGUID;
                    cmd.Parameters["@ACTION_ID"].Value = actionGUID;

                    cmd.ExecuteNonQuery();
                }
            }
            finally
            {
                if (IWTrace.IsExitEnabled) IWTrace.Exit(MethodBase.GetCurrentMethod(), DateTime.UtcNow, startTime);
            }
        }

        /// <summary>
        /// Forces Cache to reload. The claim helpers below load it only when Cache.IsLoaded is
        /// false.
        /// </summary>
        public void RefreshCache()
        {
            DateTime startTime = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled) IWTrace.Entry(MethodBase.GetCurrentMethod(), startTime);
            try
            {
                Cache.LoadCache();
            }
            finally
            {
                if (IWTrace.IsExitEnabled) IWTrace.Exit(MethodBase.GetCurrentMethod(), DateTime.UtcNow, startTime);
            }
        }

        #endregion

        #region Additional PAP Methods - Only relevant for HM

        /// <summary>
        /// Claim types that the methods below look for in the caller's WCF authorization context;
        /// matching is by exact string equality.
        /// </summary>
        private static readonly string CurrentDomainClaimType = "urn:minotia:security:authorization/CurrentDomain";
        private static readonly string UserNameClaimType = "urn:oasis:names:tc:SAML:2.0:nameid-format:WindowsDomainQualifiedName/UserName";
        private static readonly string PKsClaimType = "urn:minotia:security:authorization/PKs";
        private static readonly string SuperUserClaimType = "urn:minotia:security:authorization/SuperUser";
        /// <summary>
        /// Name of the operation whose permission SetCurrentDomain moves from the old domain's
        /// resource to the new one.
        /// </summary>
        private static readonly string PERM_CURRENT_DOMAIN = "HM, CurrentDomain";
        // the below collection caches groups which are frequently used and are prone to be called from different user sessions (usually by the admin side)
        private static Dictionary<string, UserGroup> UserGroups = new Dictionary<string, UserGroup>(StringComparer.InvariantCultureIgnoreCase);
        // the ReadWriteLock supports multiple threads reading the cache while it's being updated
        private static ReaderWriterLockSlim _syncLock = new ReaderWriterLockSlim();

        /// <summary>
        /// Translates the caller's full account name into its SID string. Any failure, such as an
        /// unresolvable name or a null name, is logged and rethrown.
        /// </summary>
        internal string UserSID
        {
            get
            {
                DateTime startTime = DateTime.UtcNow;
                if (IWTrace.IsEntryEnabled) IWTrace.Entry(MethodBase.GetCurrentMethod(), startTime);
                try
                {
                    return new NTAccount(FullUserName).Translate(typeof(SecurityIdentifier)).Value;
                }
                catch (Exception e)
                {
                    Trace.WriteLine(e);
                    throw e;
                }
                finally
                {
                    if (IWTrace.IsExitEnabled) IWTrace.Exit(MethodBase.GetCurrentMethod(), DateTime.UtcNow, startTime);
                }
            }
        }

        private string FullUserName
        {
            get
            {
                DateTime startTime = DateTime.UtcNow;
                if (IWTrace.IsEntryEnabled) IWTrace.Entry(MethodBase.GetCurrentMethod(), startTime);
                try
                {
                    // Cache.Domains is read below, so the cache is loaded first when it is not
                    // loaded yet.
                    if (!Cache.IsLoaded)
                        Cache.LoadCache();
                    string userName = null;
                    ClaimSet claimSet = GetContextClaimSet(UserNameClaimType);
                    if (claimSet == null)
                        return userName;
                    // Only the first claim set that holds this claim type is searched, and within
                    // it the first matching claim wins.
                    foreach (Claim claim in claimSet)
                    {
                        if (claim.ClaimType == UserNameClaimType)
                        {
                            userName = claim.Resource.ToString();
                            return GetRoleFullName(userName.ToLower(), Cache.Domains);
                        }
                    }
                    return userName;
                }
                finally
                {
                    if (IWTrace.IsExitEnabled) IWTrace.Exit(MethodBase.GetCurrentMethod(), DateTime.UtcNow, startTime);
                }
            }
        }

        private static string GetRoleFullName(string roleName, List<string> domains)
        {
            DateTime startTime = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled) IWTrace.Entry(MethodBase.GetCurrentMethod(), startTime);
            try
            {
                string fullName = string.Empty;
                // separator is -1 when there is no backslash and 0 when the name starts with one.
                int separator = roleName.IndexOf("\\");
                if (separator > 0)
                {
                    string domainName = roleName.Substring(0, separator);
                    if (domains.Count > 0)
                    {
                        foreach (string domain in domains)
                            if (domain.IndexOf(domainName, StringComparison.InvariantCultureIgnoreCase) >= 0)
                            {
                                fullName = roleName;
                                break;
                            }
                    }
                }

                // With separator -1, Substring(0) keeps the whole name; with separator 0, it drops
                // the leading backslash.
                if (string.IsNullOrEmpty(fullName) && separator <= 0)
                    fullName = Environment.MachineName + "\\" + roleName.Substring(separator + 1);
                else
                    fullName = roleName;
                return fullName;
            }
            finally
            {
                if (IWTrace.IsExitEnabled) IWTrace.Exit(MethodBase.GetCurrentMethod(), DateTime.UtcNow, startTime);
            }
        }

        /// <summary>
        /// Changes the current domain in PDP role mappings, while maintaining mappings for built-in roles.
        /// </summary>
        /// <param name="newDomain">String representing the new domain.</param>
        public void SetCurrentDomain(string newDomain)
        {
            // Moves the caller's permission on the PERM_CURRENT_DOMAIN operation from the domain
            // in the caller's claim to newDomain, using a role named after the caller and creating
            // that role when none exists. The new resource id repeats the domain: "corp" gives
            // "corp|corp".
            DateTime startTime = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled) IWTrace.Entry(MethodBase.GetCurrentMethod(), startTime);
            try
            {
                // make sure cache is loaded:
                if (!Cache.IsLoaded)
                    Cache.LoadCache();
                // The old domain comes from the caller's claim, not from the database. Without
                // such a claim it is null, and the delete below targets the id "|".
                string oldDomain = GetCurrentDomain();
                // we cannot set a resource root and extension independently
                string resId = newDomain + "|" + newDomain;
                string roleId = null;
                string permId = null;

                string roleName = FullUserName;
                // GetOperationByName returns null on error or no match, so a missing operation
                // makes .Id throw here, and the whole call fails before anything changes.
                permId = GetOperationByName(PERM_CURRENT_DOMAIN).Id;

                string userSid = UserSID;
                // The caller's roles are fetched for a User built from the caller's SID; a role
                // whose name equals the caller's full account name is taken as the caller's own
                // role.
                List<Role> userRoles = GetUserRoles(new User(userSid, 0, "",false));
                Role userRole = null;
                foreach (Role r in userRoles)
                    if (r.Name == roleName)
                    {
                        userRole = r;
                        break;
                    }

                if (userRole != null) // also according to provisions the id is correct
                {
                    // With an existing role, the permission for the old domain is removed from it
                    // and the one for the new domain is added.
                    roleId = userRole.Id;
                    // The delete logs and swallows its own errors on the worker thread, so this
                    // empty catch only guards the thread hand-off itself.
                    try
                    {
                        // delete "old" domain policy
                        DeletePermissionForResourceAndOperation(oldDomain + "|" + oldDomain, roleId, permId);
                    }
                    catch
                    {
                    }

                    InsertPermissionForResourceAndOperation(resId, roleId, permId);
                }
                else // no user role provided
                {
                    // get alternative role
                    Role roleByName = GetRoleByName(roleName);

                    // No usable role with that name exists, so one is created, named after the
                    // caller with description "Built-in", and the UserId of the MappedRole built
                    // here is assigned to it.
                    if (roleByName == null || string.IsNullOrEmpty(roleByName.Id))
                    {
                        // create role, since it's non-existent here
                        string id = Guid.NewGuid().ToString();
                        userRole = new MappedRole(id, roleName, "Built-in", userSid, roleName, false);
                        // The id returned by AddRole replaces the one generated just above;
                        // AddRole stores only the name and description.
                        userRole.Id = AddRole(userRole.Name, userRole.Description);
                        roleId = userRole.Id;

                        try
                        {
                            // An assignment failure is swallowed, so the role can exist without
                            // that member while the domain permission is still moved onto it.
                            AssignUser(((MappedRole)userRole).UserId, userRole.Id);
                        }
                        catch
                        {
                        }
                    }
                    else // a role with that name already exists
                    {
                        // An existing role with the caller's name is reused without checking who
                        // its members are.
                        roleId = roleByName.Id;
                        userRole = roleByName;
                    }

                    try
                    {
                        // delete "old" domain policy
                        DeletePermissionForResourceAndOperation(oldDomain + "|" + oldDomain, roleId, permId);
                    }
                    catch
                    {
                    }
                    InsertPermissionForResourceAndOperation(resId, userRole.Id, permId);
                }
            }
            finally
            {
                if (IWTrace.IsExitEnabled) IWTrace.Exit(MethodBase.GetCurrentMethod(), DateTime.UtcNow, startTime);
            }
        }

        /// <summary>
        /// Returns the value of the first current-domain claim in any claim set of the call, or
        /// null when none carries one. It dereferences OperationContext.Current without a null
        /// check, so it must run inside a WCF operation that has a security context.
        /// </summary>
        public string GetCurrentDomain()
        {
            DateTime startTime = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled) IWTrace.Entry(MethodBase.GetCurrentMethod(), startTime);
            try
            {
                // iterate through all claim sets to find claims we are interested in
                AuthorizationContext auth = OperationContext.Current.ServiceSecurityContext.AuthorizationContext;
                foreach (ClaimSet claimSet in auth.ClaimSets)
                {
                    // iterate through the claimset to pick those you're interested in
                    foreach (Claim claim in claimSet)
                        if (claim.ClaimType == CurrentDomainClaimType)
                            return claim.Resource.ToString();
                }
                return null;
            }
            finally
            {
                if (IWTrace.IsExitEnabled) IWTrace.Exit(MethodBase.GetCurrentMethod(), DateTime.UtcNow, startTime);
            }
        }

        /// <summary>
        /// Returns true as soon as any claim of the super-user type is present, without looking at
        /// the claim's value. It has the same OperationContext precondition as GetCurrentDomain.
        /// </summary>
        public bool GetCallerIsSuperUser()
        {
            DateTime startTime = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled) IWTrace.Entry(MethodBase.GetCurrentMethod(), startTime);
            try
            {
                // iterate through all claim sets to find claims we are interested in
                AuthorizationContext auth = OperationContext.Current.ServiceSecurityContext.AuthorizationContext;
                foreach (ClaimSet claimSet in auth.ClaimSets)
                {
                    // iterate through the claimset to pick those you're interested in
                    foreach (Claim claim in claimSet)
                        if (claim.ClaimType == SuperUserClaimType)
                            return true;
                }
                return false;
            }
            finally
            {
                if (IWTrace.IsExitEnabled) IWTrace.Exit(MethodBase.GetCurrentMethod(), DateTime.UtcNow, startTime);
            }
        }

        /// <summary>
        /// Receives a user role name identifying a user PARENT GROUP and returns its pkSID.
        /// </summary>
        /// <remarks>
        /// This method is intended to be used accross domains / forests and may not throw an exception if domain is not reachable.
        /// </remarks>
        /// <param name="userRoleName">String representing domain user role name (domain\role)</param>
        /// <returns>The pkSID that identifies the user groups at user login or an empty string if it does not exist.</returns>
        public string GetUserGroupId(string userRoleName)
        {
            // Resolution goes through NTAccount.Translate, so Windows resolves the name against
            // reachable domains and the local machine. On failure, the initial value of pkSid is
            // returned.
            DateTime startTime = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled) IWTrace.Entry(MethodBase.GetCurrentMethod(), startTime);
            try
            {

                string pkSid = "";
                try
                {
                    NTAccount userGroup = new NTAccount(userRoleName);
                    SecurityIdentifier groupSid = (SecurityIdentifier)userGroup.Translate(typeof(SecurityIdentifier));
                    pkSid = groupSid.Value;
                }
                catch (Exception ex)
                {
                    // we don't have to do anything with a non-existent domain so silently log exception and return
                    Trace.WriteLine(ex);
                }

                return pkSid;
            }
            finally
            {
                if (IWTrace.IsExitEnabled) IWTrace.Exit(MethodBase.GetCurrentMethod(), DateTime.UtcNow, startTime);
            }
        }
        #region Users Management

        /// <summary>
        /// Changes user password.
        /// </summary>
        /// <param name="domainname">The geven user domain.</param>
        /// <param name="username">The given user name.</param>
        /// <param name="oldpassword">The old password.</param>
        /// <param name="newpassword">The new password.</param>
        public void ChangeUserPassword(string domainname, string username, string oldpassword, string newpassword)
        {
            DateTime startTime = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled) IWTrace.Entry(MethodBase.GetCurrentMethod(), startTime);
            try
            {

                try
                {
                    string machineName;
                    machineName = System.Environment.MachineName;
                    DirectoryEntry directoryEntryWithPassword;


                    // Only an exactly empty domain name selects the machine; a null name goes to
                    // the other branch.
                    if (domainname == "") directoryEntryWithPassword = new DirectoryEntry(string.Format("WinNT://{0}/{1}", machineName, username));
                    else directoryEntryWithPassword = new DirectoryEntry(string.Format("WinNT://{0}/{1}", domainname, username));

                    // The using block disposes the entry after the call, whether the call succeeds
                    // or throws.
                    using (directoryEntryWithPassword)
                        directoryEntryWithPassword.Invoke("ChangePassword", new object[] { oldpassword, newpassword });
                }
                catch (Exception e)
                {
                    // extract exceptions here and throw specific custom exceptions which can be caught in the service

                    // get the real exception
                    Exception realEx = e.InnerException != null ? e.InnerException : e;

                    // if it's a COM exception
                    if (realEx is System.Runtime.InteropServices.ExternalException)
                    {
                        // map it in it's right place
                        System.Runtime.InteropServices.ExternalException uex = (System.Runtime.InteropServices.ExternalException)realEx;
                        // Invoke reports errors wrapped in another exception, so the inner
                        // exception, when present, is the one examined. A COM-level error is
                        // turned into a typed fault by its ErrorCode, and any code not listed
                        // becomes UnknownErrorException.
                        int errCode = uex.ErrorCode;
                        // http://msdn.microsoft.com/en-us/library/ms167758(VS.80).aspx
                        // ADS_ERRORs
                        switch (errCode)
                        {
                            // Each listed code maps to one fault type that the client can catch by
                            // its detail type; codes are matched by exact value only.
                            case -2147022651:
                                throw new FaultException<PasswordPolicyException>(new PasswordPolicyException());

                            // “The network path specified is invalid.”
                            case -2147024843:
                                throw new FaultException<NetworkPathNotFoundException>(new NetworkPathNotFoundException());

                            // The password is incorrect.
                            case -2147024810:
                                throw new FaultException<IncorrectPasswordException>(new IncorrectPasswordException());

                            // “The object could not be found or does not exist.”
                            case -2147022676:
                                throw new FaultException<GroupNameNotFoundException>(new GroupNameNotFoundException());

                            // This code and the default case both produce UnknownErrorException
                            // without a message.
                            case -2147463168:
                                throw new FaultException<UnknownErrorException>(new UnknownErrorException());

                            default:
                                throw new FaultException<UnknownErrorException>(new UnknownErrorException());
                        }
                    }
                    // more info at:http://support.microsoft.com/kb/304297
                    else if (e != null && e.InnerException != null && e.InnerException is UnauthorizedAccessException) throw new FaultException<UserCannotChangePasswordException>(new UserCannotChangePasswordException());
                    else
                        throw new FaultException<UnknownErrorException>(new UnknownErrorException(e.Message));
                }
            }
            finally
            {
                if (IWTrace.IsExitEnabled) IWTrace.Exit(MethodBase.GetCurrentMethod(), DateTime.UtcNow, startTime);
            }
        }

        /// <summary>
        /// Sets the role's assign flag to true through UPD_ROLE_ASSIGN. This flag belongs to the
        /// role itself and links no users; AssignUser is what links users.
        /// </summary>
        public void AssignRole(Guid roleId)
        {
            DateTime startTime = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled) IWTrace.Entry(MethodBase.GetCurrentMethod(), startTime);
            try
            {
                AssignDeassignRole(roleId, true);
            }
            finally
            {
                if (IWTrace.IsExitEnabled) IWTrace.Exit(MethodBase.GetCurrentMethod(), DateTime.UtcNow, startTime);
            }
        }


        /// <summary>
        /// Sets the same flag to false through the shared body.
        /// </summary>
        public void DeassignRole(Guid roleId)
        {
            DateTime startTime = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled) IWTrace.Entry(MethodBase.GetCurrentMethod(), startTime);
            try
            {
                AssignDeassignRole(roleId, false);
            }
            finally
            {
                if (IWTrace.IsExitEnabled) IWTrace.Exit(MethodBase.GetCurrentMethod(), DateTime.UtcNow, startTime);
            }
        }

        /// <summary>
        /// Shared body of AssignRole and DeassignRole. It has no catch, so a database error reaches
        /// the client.
        /// </summary>
        private void AssignDeassignRole(Guid roleId, bool assign)
        {
            DateTime startTime = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled) IWTrace.Entry(MethodBase.GetCurrentMethod(), startTime);
            try
            {
                using (SqlConnection cn = new SqlConnection(CONNECTION))
                {
                    cn.Open();
                    using (SqlCommand cmd = new SqlCommand())
                    {
                        cmd.Connection = cn;
                        cmd.CommandType = CommandType.StoredProcedure;
                        cmd.CommandText = "UPD_ROLE_ASSIGN";
                        cmd.Parameters.Add("@ID", SqlDbType.UniqueIdentifier);
                        cmd.Parameters.Add("@ASSIGN", SqlDbType.Bit);

                        cmd.Parameters["@ID"].Value = roleId;
                        cmd.Parameters["@ASSIGN"].Value = assign;

                        cmd.ExecuteNonQuery();
                    }
                }
            }
            finally
            {
                if (IWTrace.IsExitEnabled) IWTrace.Exit(MethodBase.GetCurrentMethod(), DateTime.UtcNow, startTime);
            }
        }

        #endregion

        /// <summary>
        /// Returns the available domains to the current user.
        /// </summary>
        /// <returns>List of available domain names.</returns>
        public List<string> GetAvailableDomains()
        {
            // The caller's PK claims are joined into one comma-separated string, so values A and B
            // give "A,B". That string goes to GET_AVAILABLE_DOMAINS as up to 8000 characters, and
            // the domain names are read from column 0.
            DateTime startTime = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled) IWTrace.Entry(MethodBase.GetCurrentMethod(), startTime);
            try
            {
                string user = FullUserName;
                List<string> r = new List<string>();
                // Without a resolvable user name an empty list is returned, and no database call
                // is made.
                if (string.IsNullOrEmpty(user))
                    return r;

                try
                {
                    string pks = GetContextString(GetContextClaimSet(PKsClaimType), PKsClaimType);
                    using (SqlConnection cn = new SqlConnection(CONNECTION))
                    {
                        cn.Open();
                        using (SqlCommand cmd = new SqlCommand())
                        {
                            cmd.Connection = cn;
                            cmd.CommandType = CommandType.StoredProcedure;
                            cmd.CommandText = "GET_AVAILABLE_DOMAINS";
                            cmd.Parameters.Add("@SIDS", SqlDbType.VarChar, 8000);

                            cmd.Parameters["@SIDS"].Value = pks;

                            using (SqlDataReader reader = cmd.ExecuteReader())
                            {
                                while (reader.Read())
                                {
                                    r.Add(reader.GetString(0));
                                }
                            }
                        }
                    }
                    return r;
                }
                catch (Exception ex)
                {
                    // Any failure yields a new empty list, and the rows already read are
                    // discarded.
                    Trace.WriteLine(ex);
                    return new List<string>();
                }
            }
            finally
            {
                if (IWTrace.IsExitEnabled) IWTrace.Exit(MethodBase.GetCurrentMethod(), DateTime.UtcNow, startTime);
            }
        }

        /// <summary>
        /// Returns the available domains to the given user.
        /// </summary>
        /// <returns>List of available domain names.</returns>
        public List<string> GetAvailableDomainsForUser(String userId)
        {
            // Same idea for an explicit SID string instead of the caller's claims: an empty id
            // returns an empty list at once, and any error also returns an empty list.
            DateTime startTime = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled) IWTrace.Entry(MethodBase.GetCurrentMethod(), startTime);
            try
            {
                List<string> r = new List<string>();
                if (string.IsNullOrEmpty(userId))
                    return r;

                try
                {
                    using (SqlConnection cn = new SqlConnection(CONNECTION))
                    {
                        cn.Open();
                        using (SqlCommand cmd = new SqlCommand())
                        {
                            cmd.Connection = cn;
                            cmd.CommandType = CommandType.StoredProcedure;
                            cmd.CommandText = "GET_AVAILABLE_DOMAINS_BY_SID";
                            cmd.Parameters.Add("@SID", SqlDbType.VarChar, 250);

                            cmd.Parameters["@SID"].Value = userId;

                            using (SqlDataReader reader = cmd.ExecuteReader())
                            {
                                while (reader.Read())
                                {
                                    r.Add(reader.GetString(0));
                                }
                            }
                        }
                    }
                    return r;
                }
                catch (Exception ex)
                {
                    Trace.WriteLine(ex);
                    return new List<string>();
                }
            }
            finally
            {
                if (IWTrace.IsExitEnabled) IWTrace.Exit(MethodBase.GetCurrentMethod(), DateTime.UtcNow, startTime);
            }
        }


        /// <summary>
        /// Returns USER roles belonging to the user with the SIDs found in the current authorization context.
        /// </summary>
        /// <returns>List of user roles.</returns>
        public List<string> GetAllUserRoles()
        {
            // The PK claim values, joined with commas, go to GET_USER_ROLES as one NVarChar of up
            // to 4000 characters, and role names are read from column 0. The user-name check
            // guards the call, as in GetAvailableDomains.
            DateTime startTime = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled) IWTrace.Entry(MethodBase.GetCurrentMethod(), startTime);
            try
            {
                // get claim PKs from the current authorization context
                string user = FullUserName;
                List<string> r = new List<string>();
                if (string.IsNullOrEmpty(user))
                    return r;

                try
                {
                    string pks = GetContextString(GetContextClaimSet(PKsClaimType), PKsClaimType);
                    using (SqlConnection cn = new SqlConnection(CONNECTION))
                    {
                        cn.Open();
                        using (SqlCommand cmd = new SqlCommand())
                        {
                            cmd.Connection = cn;
                            cmd.CommandType = CommandType.StoredProcedure;
                            cmd.CommandText = "GET_USER_ROLES";
                            cmd.Parameters.Add("@USER_GROUPS", SqlDbType.NVarChar, 4000);

                            cmd.Parameters["@USER_GROUPS"].Value = pks;

                            using (SqlDataReader reader = cmd.ExecuteReader())
                            {
                                while (reader.Read()) r.Add(reader.GetString(0));
                            }
                        }
                    }
                    return r;
                }
                catch (Exception ex)
                {
                    Trace.WriteLine(ex);
                    return new List<string>();
                }
            }
            finally
            {
                if (IWTrace.IsExitEnabled) IWTrace.Exit(MethodBase.GetCurrentMethod(), DateTime.UtcNow, startTime);
            }
        }

        /// <summary>
        /// Returns the first claim set of the current call that holds at least one claim of the
        /// given type. Outside an operation, without a security context, or with no match, it
        /// returns null.
        /// </summary>
        private static ClaimSet GetContextClaimSet(string claimType)
        {
            DateTime startTime = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled) IWTrace.Entry(MethodBase.GetCurrentMethod(), startTime);
            try
            {
                ClaimSet result = null;
                if (OperationContext.Current == null || OperationContext.Current.ServiceSecurityContext == null)
                    return result;
                foreach (ClaimSet set in OperationContext.Current.ServiceSecurityContext.AuthorizationContext.ClaimSets)
                {
                    // The inner break leaves only the claim loop, so the check after it is needed
                    // to stop scanning further sets.
                    foreach (Claim c in set)
                        if (c.ClaimType == claimType)
                        {
                            result = set;
                            break;
                        }
                    if (result != null)
                        break;
                }
                return result;
            }
            finally
            {
                if (IWTrace.IsExitEnabled) IWTrace.Exit(MethodBase.GetCurrentMethod(), DateTime.UtcNow, startTime);
            }
        }

        /// <summary>
        /// Joins the values of every claim of the type in the set with commas, so claims X, Y and Z
        /// give "X,Y,Z". A null set gives null, and a set without such claims gives an empty
        /// string.
        /// </summary>
        private static string GetContextString(ClaimSet claimSet, string claimType)
        {
            DateTime startTime = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled) IWTrace.Entry(MethodBase.GetCurrentMethod(), startTime);
            try
            {
                if (claimSet == null)
                    return null;
                StringBuilder r = new StringBuilder();
                foreach (Claim c in claimSet)
                    if (c.ClaimType == claimType)
                    {
                        // A comma goes before every value except the first, so no leading or
                        // trailing separator appears.
                        if (r.Length > 0)
                            r.Append(",");
                        r.Append(c.Resource);
                    }
                return r.ToString();
            }
            finally
            {
                if (IWTrace.IsExitEnabled) IWTrace.Exit(MethodBase.GetCurrentMethod(), DateTime.UtcNow, startTime);
            }
        }

        /// <summary>
        /// Returns the domains of the current forest.
        /// </summary>
        /// <returns>List of domain names.</returns>
        public List<string> GetDomains()
        {
            // Lists the domain names of the current Active Directory forest. When the forest
            // cannot be read or lists none, the current user's domain name, lowercased, is added,
            // so the list is never empty.
            DateTime startTime = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled) IWTrace.Entry(MethodBase.GetCurrentMethod(), startTime);
            try
            {
                List<string> domains = new List<string>();
                try
                {
                    Forest forest = Forest.GetCurrentForest();
                    DomainCollection myDomainCollection = forest.Domains;

                    foreach (Domain objdomain in myDomainCollection)
                        domains.Add(objdomain.Name);
                }
                // a domain that can't be reached must not break permissions resolution
                catch { }

                if (domains.Count == 0)
                    domains.Add(Environment.UserDomainName.ToLower());

                return domains;
            }
            finally
            {
                if (IWTrace.IsExitEnabled) IWTrace.Exit(MethodBase.GetCurrentMethod(), DateTime.UtcNow, startTime);
            }
        }

        /// <summary>
        /// Returns user by it's SId... this is used mostly to identify removable users
        /// </summary>
        /// <param name="userSid">The user unique identifier</param>
        /// <returns>UserGroup class instance.</returns>
        public UserGroup GetUserBySid(string userSid)
        {
            // Finds a user or group by SID in the forest's global catalog and falls back to the
            // local machine's accounts when the catalog has no match; it returns null when neither
            // has the SID.
            DateTime startTime = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled) IWTrace.Entry(MethodBase.GetCurrentMethod(), startTime);
            try
            {
                UserGroup userOrGroup = null;
                Forest myforest = Forest.GetCurrentForest();
                GlobalCatalog gc = myforest.FindGlobalCatalog();
                using (DirectorySearcher ds = gc.GetDirectorySearcher())
                {
                    // The SID is escaped so that characters with meaning in an LDAP filter are
                    // matched literally.
                    ds.Filter = "(objectSid=" + EscapeLdapFilterValue(userSid) + ")";
                    ds.PropertiesToLoad.Add("displayName");
                    ds.PropertiesToLoad.Add("samaccountname");
                    ds.PropertiesToLoad.Add("distinguishedname");
                    ds.PropertiesToLoad.Add("objectcategory");
                    SearchResult result = ds.FindOne();
                    if (result == null)
                    {
                        // local user or group
                        PrincipalContext pc = new PrincipalContext(ContextType.Machine);
                        // On the machine, a user is tried first and then a group, each identified
                        // by SID; the principal found is disposed after its data is copied into
                        // the UserGroup.
                        UserPrincipal user = UserPrincipal.FindByIdentity(pc, IdentityType.Sid, userSid);
                        if (user == null)
                        {
                            GroupPrincipal group = GroupPrincipal.FindByIdentity(pc, IdentityType.Sid, userSid);
                            if (group != null)
                            {
                                userOrGroup = new UserGroup(group.Sid.ToString(), group.SamAccountName, true, group.DisplayName,
                                                            Environment.MachineName);
                                group.Dispose();
                            }
                        }
                        else
                        {
                            userOrGroup = new UserGroup(user.Sid.ToString(), user.SamAccountName, false, user.DisplayName,
                                                        Environment.MachineName);
                            user.Dispose();
                        }
                        pc.Dispose();
                    }
                    else
                    {
                        string fullname = (string)result.Properties["distinguishedname"][0];
                        StringBuilder sb = new StringBuilder();
                        // The domain is rebuilt from the DC= parts of the distinguished name:
                        // "CN=user1,OU=Staff,DC=corp,DC=example,DC=com" yields "corp.example.com"
                        // once the trailing dot is removed.
                        foreach (string splfull in fullname.Split(','))
                        {
                            if (splfull.StartsWith("DC="))
                            {
                                sb.Append(splfull.Replace("DC=", string.Empty));
                                sb.Append(".");
                            }
                        }

                        if (sb.Length > 0)
                            sb = sb.Remove(sb.Length - 1, 1);

                        bool isGroupObject = true;
                        // An object category that starts with CN=Person is treated as a user; any
                        // other category counts as a group.
                        if (result.Properties["objectcategory"][0].ToString().StartsWith("CN=Person"))
                            isGroupObject = false;

                        string displayName = string.Empty;
                        if (result.Properties["displayName"] != null &&result.Properties["displayName"].Count > 0)
                            displayName = (string)result.Properties["displayName"][0];

                        // The SID passed in is reused as the id rather than read from the result,
                        // and displayName falls back to an empty string when the attribute is
                        // absent.
                        userOrGroup = new UserGroup(userSid, (string)result.Properties["samaccountname"][0],
                                                    isGroupObject, displayName, sb.ToString());
                        result = null;
                    }
                }
                // The catalog and forest objects are disposed explicitly once the search is done.
                gc.Dispose();
                myforest.Dispose();
                return userOrGroup;
            }
            finally
            {
                if (IWTrace.IsExitEnabled) IWTrace.Exit(MethodBase.GetCurrentMethod(), DateTime.UtcNow, startTime);
            }
        }

        /// <summary>
        /// Returns the user identified by the given username.
        /// </summary>
        /// <param name="userName">The user FULLUSERNAME unique identifier - SAMAccountname</param>
        /// <returns>UserGroup class instance</returns>
        public UserGroup GetUserByUserName(string userName)
        {
            // Resolves a user or group name, with or without a DOMAIN\ prefix: first from the
            // shared UserGroups cache, then from the local machine or the global catalog. Any
            // object found is cached.
            DateTime startTime = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled) IWTrace.Entry(MethodBase.GetCurrentMethod(), startTime);
            try
            {
            // look up the cache first
            _syncLock.EnterReadLock();
            // The cache check holds only a read lock, so many sessions can look up at once. The
            // lock is released before any directory call, so two callers that miss the same name
            // may both search and both write.
            try
            {
                if (UserGroups.ContainsKey(userName))
                    return UserGroups[userName];
            }
            finally
            {
                _syncLock.ExitReadLock();
            }

            UserGroup userOrGroup = null;
            // A prefix equal to the machine name selects a local lookup on the bare name. Any
            // other prefix is stripped, and the bare name is searched in the forest and then on
            // the machine.
            if (userName.IndexOf("\\") > 0)
            {
                // comes from provisions and identifies local group/user
                if (userName.Substring(0, userName.IndexOf("\\")).Equals(Environment.MachineName, StringComparison.InvariantCultureIgnoreCase))
                {
                    // this will strip down the forest name which is not used in local query
                    // making it generic and allowing concatenation of multiple forests groups in browsers without modyfing code much
                    userName = userName.Substring(userName.IndexOf("\\") + 1);
                    PrincipalContext pc = new PrincipalContext(ContextType.Machine);
                    UserPrincipal user = UserPrincipal.FindByIdentity(pc, IdentityType.SamAccountName, userName);
                    // A user is tried first, then a group. If neither exists on the machine, null
                    // is returned at once, without trying the forest and without caching anything.
                    if (user == null)
                    {
                        GroupPrincipal group = GroupPrincipal.FindByIdentity(pc, IdentityType.SamAccountName, userName);
                        if (group != null)
                        {
                            userOrGroup = new UserGroup(group.Sid.ToString(), group.SamAccountName, true, group.DisplayName, Environment.MachineName);
                            group.Dispose();
                        }
                        else
                        {
                            pc.Dispose();
                            return null;
                        }
                    }
                    else
                    {
                        userOrGroup = new UserGroup(user.Sid.ToString(), user.SamAccountName, false, user.DisplayName, Environment.MachineName);
                        user.Dispose();
                    }
                    pc.Dispose();
                }
                else
                    userName = userName.Substring(userName.IndexOf("\\") + 1);
            }

            // A local hit is stored under the bare name rather than the prefixed input, and it is
            // returned without consulting the forest.
            if (userOrGroup != null)
            {
                _syncLock.EnterWriteLock();
                try
                {
                    // The indexer is used instead of Add, so a second thread storing the same key
                    // overwrites the entry instead of throwing.
                    UserGroups[userName] = userOrGroup;
                }
                finally
                {
                    _syncLock.ExitWriteLock();
                }
                return userOrGroup;
            }

            Forest myforest = Forest.GetCurrentForest();
            GlobalCatalog gc = myforest.FindGlobalCatalog();
            using (DirectorySearcher ds = gc.GetDirectorySearcher())
            {
                // The filter matches an object whose class and category are user or group and
                // whose SAM account name exactly equals the escaped name.
                ds.Filter = "(&(|(objectClass=user)(objectClass=group))(|(objectCategory=group)(objectCategory=user)) (SamAccountName=" + EscapeLdapFilterValue(userName) + "))";
                ds.PropertiesToLoad.Add("displayName");
                ds.PropertiesToLoad.Add("samaccountname");
                ds.PropertiesToLoad.Add("distinguishedname");
                ds.PropertiesToLoad.Add("objectcategory");
                ds.PropertiesToLoad.Add("objectsid");
                SearchResult result = ds.FindOne();
                if (result == null)
                {
                    // local user or group
                    PrincipalContext pc = new PrincipalContext(ContextType.Machine);
                    UserPrincipal user = UserPrincipal.FindByIdentity(pc, IdentityType.SamAccountName, userName);
                    if (user == null)
                    {
                        GroupPrincipal group = GroupPrincipal.FindByIdentity(pc, IdentityType.SamAccountName, userName);
                        if (group != null)
                        {
                            userOrGroup = new UserGroup(group.Sid.ToString(), group.SamAccountName, true, group.DisplayName, Environment.MachineName);
                            group.Dispose();
                        }
                    }
                    else
                    {
                        userOrGroup = new UserGroup(user.Sid.ToString(), user.SamAccountName, false, user.DisplayName, Environment.MachineName);
                        user.Dispose();
                    }
                    pc.Dispose();
                }
                else
                {
                    string fullname = (string)result.Properties["distinguishedname"][0];
                    StringBuilder sb = new StringBuilder();
                    foreach (string splfull in fullname.Split(','))
                    {
                        if (splfull.StartsWith("DC="))
                        {
                            sb.Append(splfull.Replace("DC=", string.Empty));
                            sb.Append(".");
                        }
                    }

                    if (sb.Length > 0)
                        sb = sb.Remove(sb.Length - 1, 1);

                    bool isGroupObject = true;
                    if (result.Properties["objectcategory"][0].ToString().StartsWith("CN=Person"))
                        isGroupObject = false;

                    // objectsid comes back as a byte array and is converted to the usual string
                    // form of a SID, reading from offset 0.
                    string sid = new SecurityIdentifier((byte[])result.Properties["objectsid"][0], 0).ToString();
                    string displayName = string.Empty;
                    if (result.Properties["displayName"] != null && result.Properties["displayName"].Count > 0)
                        displayName = (string)result.Properties["displayName"][0];
                    userOrGroup = new UserGroup(sid, (string)result.Properties["samaccountname"][0],
                                                isGroupObject, displayName, sb.ToString());
                    result = null;
                }
            }
            gc.Dispose();
            myforest.Dispose();

            // Only a found object is cached, so a miss is looked up again on the next call.
            if (userOrGroup != null)
            {
                _syncLock.EnterWriteLock();
                try
                {
                    UserGroups[userName] = userOrGroup;
                }
                finally
                {
                    _syncLock.ExitWriteLock();
                }
            }

            return userOrGroup;
            }
            finally
            {
                if (IWTrace.IsExitEnabled) IWTrace.Exit(MethodBase.GetCurrentMethod(), DateTime.UtcNow, startTime);
            }
        }

        /// <summary>
        /// Searches the users with attributes that satisfies the given filter.
        /// </summary>
        /// <param name="domain">The domain to be queryied.</param>
        /// <param name="searchText">The filter.</param>
        /// <returns>List of GroupUser class instances.</returns>
        public List<UserGroup> SearchUsers(string domain, string searchText)
        {
            // Takes one of two paths. For the machine name or "local", it enumerates all local
            // users and groups and keeps those whose name contains searchText, ignoring case. For
            // a domain, it runs an LDAP prefix search on the SAM account name.
            DateTime startTime = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled) IWTrace.Entry(MethodBase.GetCurrentMethod(), startTime);
            try
            {
                List<UserGroup> users = new List<UserGroup>();
                if (domain.Equals(Environment.MachineName, StringComparison.InvariantCultureIgnoreCase) || domain.Equals("local", StringComparison.InvariantCultureIgnoreCase)) // if local machine
                {
                    PrincipalContext pc = new PrincipalContext(ContextType.Machine);
                    UserPrincipal user = new UserPrincipal(pc);
                    using (PrincipalSearcher ps = new PrincipalSearcher())
                    {
                        ps.QueryFilter = user;
                        using (PrincipalSearchResult<System.DirectoryServices.AccountManagement.Principal> r = ps.FindAll())
                        {
                            foreach (System.DirectoryServices.AccountManagement.Principal p in r)
                            {
                                // Users are matched on SamAccountName and groups, further down, on
                                // Name; both tests are case-insensitive contains checks, so "adm"
                                // matches "LocalAdmins".
                                if (p.SamAccountName.IndexOf(searchText, StringComparison.InvariantCultureIgnoreCase) >= 0)
                                    users.Add(new UserGroup(p.Sid.ToString(), p.SamAccountName, false,
                                                            p.Name, Environment.MachineName));
                            }
                        }
                    }
                    GroupPrincipal group = new GroupPrincipal(pc);
                    using (PrincipalSearcher ps = new PrincipalSearcher())
                    {
                        ps.QueryFilter = group;
                        using (PrincipalSearchResult<System.DirectoryServices.AccountManagement.Principal> r = ps.FindAll())
                        {
                            foreach (System.DirectoryServices.AccountManagement.Principal p in r)
                            {
                                if (p.Name.IndexOf(searchText, StringComparison.InvariantCultureIgnoreCase) >= 0)
                                    users.Add(new UserGroup(p.Sid.ToString(), p.SamAccountName, true,
                                                            p.Name, Environment.MachineName));
                            }
                        }
                    }

                    user.Dispose();
                    group.Dispose();
                    pc.Dispose();
                    return users;
                }

                StringBuilder dc = new StringBuilder();
                // The DNS name becomes an LDAP base: "corp.example.com" gives
                // "DC=corp,DC=example,DC=com" once the trailing comma is removed below.
                foreach (string domainpart in domain.Split('.'))
                {
                    dc.Append("DC=");
                    dc.Append(domainpart);
                    dc.Append(",");
                }

                if (dc.Length > 0)
                    dc.Remove(dc.Length - 1, 1);

                DirectoryEntry entry = new DirectoryEntry("LDAP://" + dc);
                using (DirectorySearcher ds = new DirectorySearcher(entry))
                {
                    // The escaped text is followed by an unescaped *, which makes this a prefix
                    // match: "jo" finds every account whose SAM name starts with jo.
                    ds.Filter = "(&(|(objectClass=user)(objectClass=group))(|(objectCategory=group)(objectCategory=user)) (SamAccountName=" + EscapeLdapFilterValue(searchText) + "*))";
                    ds.PropertiesToLoad.Add("displayName");
                    ds.PropertiesToLoad.Add("samaccountname");
                    ds.PropertiesToLoad.Add("distinguishedname");
                    ds.PropertiesToLoad.Add("objectcategory");
                    ds.PropertiesToLoad.Add("objectsid");
                    SearchResultCollection result = ds.FindAll();
                    foreach (SearchResult r in result)
                    {
                        bool isGroupObject = true;
                        if (r.Properties["objectcategory"][0].ToString().StartsWith("CN=Person"))
                            isGroupObject = false;
                        string sid = new SecurityIdentifier((byte[])r.Properties["objectsid"][0], 0).ToString();
                        string displayName = string.Empty;
                        if (r.Properties["displayName"] != null && r.Properties["displayName"].Count > 0)
                            displayName = (string)r.Properties["displayName"][0];

                        // Results carry the domain string as it was passed in, not a domain
                        // derived from the distinguished name as in GetUserBySid.
                        users.Add(new UserGroup(sid, (string)r.Properties["samaccountname"][0], isGroupObject,
                                                displayName, domain));
                    }
                    result.Dispose();
                    result = null;
                }
                entry.Dispose();
                return users;
            }
            catch (Exception ex)
            {
                // Any error on either path is logged and yields an empty list.
                Trace.WriteLine(ex);
                return new List<UserGroup>();
            }
            finally
            {
                if (IWTrace.IsExitEnabled) IWTrace.Exit(MethodBase.GetCurrentMethod(), DateTime.UtcNow, startTime);
            }
        }

        /// <summary>
        /// Get a list of user accounts that belong to groups in the group principal list received as parameter.
        /// </summary>
        /// <param name="groups">The GROUP identities.</param>
        /// <returns>List of GroupUser class instances.</returns>
        public List<UserGroup> GetUsersForGroups(List<UserGroup> groups)
        {
            // Expands each group, nested groups included, into its member principals and returns
            // each member once, deduplicated by SID.
            DateTime startTime = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled) IWTrace.Entry(MethodBase.GetCurrentMethod(), startTime);
            try
            {
                List<UserGroup> users = new List<UserGroup>();

                PrincipalContext principalContext = null;
                GroupPrincipal groupPrincipal = null;
                PrincipalSearchResult<System.DirectoryServices.AccountManagement.Principal> principalSearchResult = null;
                string machineName = Environment.MachineName;
                UserGroup ug = null;

                foreach (UserGroup group in groups)
                {

                    // Each group is resolved against the machine or its own domain, using the
                    // group's Name as the SAM name. Lookup errors make the group be skipped.
                    if (group.Domain.Equals(machineName, StringComparison.InvariantCultureIgnoreCase) ||
                        group.Domain.Equals("local", StringComparison.InvariantCultureIgnoreCase))
                        principalContext = new PrincipalContext(ContextType.Machine);
                    else
                        principalContext = new PrincipalContext(ContextType.Domain, group.Domain);

                    try
                    {
                        // Lookup errors and unknown groups both leave groupPrincipal null, so such
                        // a group contributes no members.
                        groupPrincipal = GroupPrincipal.FindByIdentity(principalContext,
                                                                           IdentityType.SamAccountName, group.Name);
                    }

                    catch
                    {
                        groupPrincipal = null;
                    }

                    if (groupPrincipal != null)
                    {
                        // GetMembers(true) walks nested groups recursively; each member is added
                        // with the group's domain and flagged as a non-group.
                        principalSearchResult = groupPrincipal.GetMembers(true);

                        foreach (System.DirectoryServices.AccountManagement.Principal principal in principalSearchResult)
                        {
                            // A linear search of the list built so far keeps each SID once: a user
                            // who appears in two expanded groups is added only for the first.
                            ug = users.Where(a => a.ID.Equals(principal.Sid.ToString())).FirstOrDefault();
                            if (ug==null) users.Add(new UserGroup(principal.Sid.ToString(), principal.SamAccountName, false,
                                                                            principal.Name, group.Domain));
                        }
                    }
                    if (principalSearchResult != null) principalSearchResult.Dispose();

                    if (groupPrincipal!=null) groupPrincipal.Dispose();
                    if (principalContext != null) principalContext.Dispose();
                }

                return users;
            }
            finally
            {
                if (IWTrace.IsExitEnabled) IWTrace.Exit(MethodBase.GetCurrentMethod(), DateTime.UtcNow, startTime);
            }
        }

        /// <summary>
        /// Escapes the five characters that have meaning in an LDAP search filter as a backslash
        /// plus two hex digits, so "a*b(c)" becomes "a\2ab\28c\29". Other characters pass through
        /// unchanged, and null returns null.
        /// </summary>
        private static string EscapeLdapFilterValue(string value)
        {
            if (value == null)
                return value;
            StringBuilder sb = new StringBuilder();
            foreach (char c in value)
            {
                switch (c)
                {
                    // The backslash itself is escaped as well, since a bare one would start an
                    // escape sequence in the filter.
                    case '\\': sb.Append("\\5c"); break;
                    case '*': sb.Append("\\2a"); break;
                    case '(': sb.Append("\\28"); break;
                    case ')': sb.Append("\\29"); break;
                    case '\0': sb.Append("\\00"); break;
                    default: sb.Append(c); break;
                }
            }
            return sb.ToString();
        }
        #endregion
        #region Private Helpers

        /// <summary>
        /// Short overloads such as this one pass null obligations, so no obligations element is
        /// attached. NotifySyncronizeAllSubscribers calls the three-argument overloads with its own
        /// obligations.
        /// </summary>
        private void NotifyAddRole(string id, string name)
        {
            DateTime startTime = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled) IWTrace.Entry(MethodBase.GetCurrentMethod(), startTime);
            try
            {

                NotifyAddRole(id, name, null);
            }
            finally
            {
                if (IWTrace.IsExitEnabled) IWTrace.Exit(MethodBase.GetCurrentMethod(), DateTime.UtcNow, startTime);
            }
        }

        private void NotifyAddRole(string id, string name, ObligationReadWriteCollection obligationsElem)
        {
            DateTime startTime = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled) IWTrace.Entry(MethodBase.GetCurrentMethod(), startTime);
            try
            {
                // Every notifier builds its message the same way: PolicyHelper makes an element
                // named after the change and carrying name/value pairs, any obligations are
                // attached, the element is wrapped in a policy document, and the document is sent
                // with the current service configuration.
                PolicyElementReadWrite p = PolicyHelper.CreatePolicySubject("AddRole", 4, "roleId", id, "roleName", name);
                if (obligationsElem != null)
                    p = PolicyHelper.AddObligations(p, obligationsElem);
                PolicyDocumentReadWrite doc = PolicyHelper.CreatePolicyDocument(p);
                AuthorizationNotificationSender.Notify(doc, ConfigurationManager.GetCurrentServiceConfiguration());
            }
            finally
            {
                if (IWTrace.IsExitEnabled) IWTrace.Exit(MethodBase.GetCurrentMethod(), DateTime.UtcNow, startTime);
            }
        }

        private void NotifyDeleteRole(string id)
        {
            DateTime startTime = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled) IWTrace.Entry(MethodBase.GetCurrentMethod(), startTime);
            try
            {
                // A deletion carries only the id.
                PolicyElementReadWrite p = PolicyHelper.CreatePolicySubject("DeleteRole", 2, "roleId", id);
                PolicyDocumentReadWrite doc = PolicyHelper.CreatePolicyDocument(p);
                AuthorizationNotificationSender.Notify(doc, ConfigurationManager.GetCurrentServiceConfiguration());
            }
            finally
            {
                if (IWTrace.IsExitEnabled) IWTrace.Exit(MethodBase.GetCurrentMethod(), DateTime.UtcNow, startTime);
            }
        }

        private void NotifyUpdateRole(string id, string name)
        {
            DateTime startTime = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled) IWTrace.Entry(MethodBase.GetCurrentMethod(), startTime);
            try
            {
                PolicyElementReadWrite p = PolicyHelper.CreatePolicySubject("UpdateRole", 4, "roleId", id, "roleName", name);
                PolicyDocumentReadWrite doc = PolicyHelper.CreatePolicyDocument(p);
                AuthorizationNotificationSender.Notify(doc, ConfigurationManager.GetCurrentServiceConfiguration());
            }
            finally
            {
                if (IWTrace.IsExitEnabled) IWTrace.Exit(MethodBase.GetCurrentMethod(), DateTime.UtcNow, startTime);
            }
        }

        private void NotifyAddTask(string id, string name)
        {
            DateTime startTime = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled) IWTrace.Entry(MethodBase.GetCurrentMethod(), startTime);
            try
            {
                NotifyAddTask(id, name, null);
            }
            finally
            {
                if (IWTrace.IsExitEnabled) IWTrace.Exit(MethodBase.GetCurrentMethod(), DateTime.UtcNow, startTime);
            }
        }

        private void NotifyAddTask(string id, string name, ObligationReadWriteCollection obligationsElem)
        {
            DateTime startTime = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled) IWTrace.Entry(MethodBase.GetCurrentMethod(), startTime);
            try
            {
                // Task and operation changes are built as policy actions, while role and user
                // changes are built as policy subjects.
                PolicyElementReadWrite p = PolicyHelper.CreatePolicyAction("AddTask", 4, "taskId", id, "taskName", name);
                if (obligationsElem != null)
                    p = PolicyHelper.AddObligations(p, obligationsElem);
                PolicyDocumentReadWrite doc = PolicyHelper.CreatePolicyDocument(p);
                AuthorizationNotificationSender.Notify(doc, ConfigurationManager.GetCurrentServiceConfiguration());
            }
            finally
            {
                if (IWTrace.IsExitEnabled) IWTrace.Exit(MethodBase.GetCurrentMethod(), DateTime.UtcNow, startTime);
            }
        }

        private void NotifyDeleteTask(string id)
        {
            DateTime startTime = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled) IWTrace.Entry(MethodBase.GetCurrentMethod(), startTime);
            try
            {
                PolicyElementReadWrite p = PolicyHelper.CreatePolicyAction("DeleteTask", 2, "taskId", id);
                PolicyDocumentReadWrite doc = PolicyHelper.CreatePolicyDocument(p);
                AuthorizationNotificationSender.Notify(doc, ConfigurationManager.GetCurrentServiceConfiguration());
            }
            finally
            {
                if (IWTrace.IsExitEnabled) IWTrace.Exit(MethodBase.GetCurrentMethod(), DateTime.UtcNow, startTime);
            }
        }

        private void NotifyUpdateTask(string id, string name)
        {
            DateTime startTime = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled) IWTrace.Entry(MethodBase.GetCurrentMethod(), startTime);
            try
            {
                PolicyElementReadWrite p = PolicyHelper.CreatePolicyAction("UpdateTask", 4, "taskId", id, "taskName", name);
                PolicyDocumentReadWrite doc = PolicyHelper.CreatePolicyDocument(p);
                AuthorizationNotificationSender.Notify(doc, ConfigurationManager.GetCurrentServiceConfiguration());
            }
            finally
            {
                if (IWTrace.IsExitEnabled) IWTrace.Exit(MethodBase.GetCurrentMethod(), DateTime.UtcNow, startTime);
            }
        }

        private void NotifyAddOperation(string id, string name)
        {
            DateTime startTime = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled) IWTrace.Entry(MethodBase.GetCurrentMethod(), startTime);
            try
            {
                NotifyAddOperation(id, name, null);
            }
            finally
            {
                if (IWTrace.IsExitEnabled) IWTrace.Exit(MethodBase.GetCurrentMethod(), DateTime.UtcNow, startTime);
            }
        }

        private void NotifyAddOperation(string id, string name, ObligationReadWriteCollection obligationsElem)
        {
            DateTime startTime = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled) IWTrace.Entry(MethodBase.GetCurrentMethod(), startTime);
            try
            {
                PolicyElementReadWrite p = PolicyHelper.CreatePolicyAction("AddOperation", 4, "operationId", id, "operationName", name);
                if (obligationsElem != null)
                    p = PolicyHelper.AddObligations(p, obligationsElem);
                PolicyDocumentReadWrite doc = PolicyHelper.CreatePolicyDocument(p);
                AuthorizationNotificationSender.Notify(doc, ConfigurationManager.GetCurrentServiceConfiguration());
            }
            finally
            {
                if (IWTrace.IsExitEnabled) IWTrace.Exit(MethodBase.GetCurrentMethod(), DateTime.UtcNow, startTime);
            }
        }

        private void NotifyDeleteOperation(string id)
        {
            DateTime startTime = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled) IWTrace.Entry(MethodBase.GetCurrentMethod(), startTime);
            try
            {
                PolicyElementReadWrite p = PolicyHelper.CreatePolicyAction("DeleteOperation", 2, "operationId", id);
                PolicyDocumentReadWrite doc = PolicyHelper.CreatePolicyDocument(p);
                AuthorizationNotificationSender.Notify(doc, ConfigurationManager.GetCurrentServiceConfiguration());
            }
            finally
            {
                if (IWTrace.IsExitEnabled) IWTrace.Exit(MethodBase.GetCurrentMethod(), DateTime.UtcNow, startTime);
            }
        }

        private void NotifyUpdateOperation(string id, string name)
        {
            DateTime startTime = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled) IWTrace.Entry(MethodBase.GetCurrentMethod(), startTime);
            try
            {
                PolicyElementReadWrite p = PolicyHelper.CreatePolicyAction("UpdateOperation", 4, "operationId", id, "operationName", name);
                PolicyDocumentReadWrite doc = PolicyHelper.CreatePolicyDocument(p);
                AuthorizationNotificationSender.Notify(doc, ConfigurationManager.GetCurrentServiceConfiguration());
            }
            finally
            {
                if (IWTrace.IsExitEnabled) IWTrace.Exit(MethodBase.GetCurrentMethod(), DateTime.UtcNow, startTime);
            }
        }

        private void NotifyAssignOperations(string taskId, List<string> operationIds)
        {
            DateTime startTime = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled) IWTrace.Entry(MethodBase.GetCurrentMethod(), startTime);
            try
            {
                NotifyAssignOperations(taskId, operationIds, null);
            }
            finally
            {
                if (IWTrace.IsExitEnabled) IWTrace.Exit(MethodBase.GetCurrentMethod(), DateTime.UtcNow, startTime);
            }
        }

        private void NotifyAssignOperations(string taskId, List<string> operationIds, ObligationReadWriteCollection obligationsElem)
        {
            DateTime startTime = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled) IWTrace.Entry(MethodBase.GetCurrentMethod(), startTime);
            try
            {
                // Attributes are laid out as name/value pairs: task T with operations A and B
                // gives ["taskId", T, "operationId", A, "operationId", B], an array of 2 + 2 × 2 =
                // 6 entries.
                string[] attrs = new string[2 + operationIds.Count * 2];
                attrs[0] = "taskId";
                attrs[1] = taskId;
                for (int i = 0; i < operationIds.Count; i++)
                {
                    attrs[i * 2 + 2] = "operationId";
                    attrs[i * 2 + 3] = operationIds[i];
                }
                PolicyElementReadWrite p = PolicyHelper.CreatePolicyAction("AssignOperations", 2, attrs);
                if (obligationsElem != null)
                    p = PolicyHelper.AddObligations(p, obligationsElem);
                PolicyDocumentReadWrite doc = PolicyHelper.CreatePolicyDocument(p);
                AuthorizationNotificationSender.Notify(doc, ConfigurationManager.GetCurrentServiceConfiguration());
            }
            finally
            {
                if (IWTrace.IsExitEnabled) IWTrace.Exit(MethodBase.GetCurrentMethod(), DateTime.UtcNow, startTime);
            }
        }

        private void NotifyDeassignOperations(string taskId, List<string> operationIds)
        {
            DateTime startTime = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled) IWTrace.Entry(MethodBase.GetCurrentMethod(), startTime);
            try
            {
                // Same pair layout as NotifyAssignOperations; an empty list leaves only the task
                // pair.
                string[] attrs = new string[2 + operationIds.Count * 2];
                attrs[0] = "taskId";
                attrs[1] = taskId;
                for (int i = 0; i < operationIds.Count; i++)
                {
                    attrs[i * 2 + 2] = "operationId";
                    attrs[i * 2 + 3] = operationIds[i];
                }
                PolicyElementReadWrite p = PolicyHelper.CreatePolicyAction("DeassignOperations", 2, attrs);
                PolicyDocumentReadWrite doc = PolicyHelper.CreatePolicyDocument(p);
                AuthorizationNotificationSender.Notify(doc, ConfigurationManager.GetCurrentServiceConfiguration());
            }
            finally
            {
                if (IWTrace.IsExitEnabled) IWTrace.Exit(MethodBase.GetCurrentMethod(), DateTime.UtcNow, startTime);
            }
        }

        private void NotifyGrantPermission(string resourceId, string roleId, string actionId)
        {
            DateTime startTime = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled) IWTrace.Entry(MethodBase.GetCurrentMethod(), startTime);
            try
            {
                NotifyGrantPermission(resourceId, roleId, actionId, null);
            }
            finally
            {
                if (IWTrace.IsExitEnabled) IWTrace.Exit(MethodBase.GetCurrentMethod(), DateTime.UtcNow, startTime);
            }
        }
        /// <summary>
        /// The resource, subject and action pairs go to CreatePolicyResSubAct as three arrays, and
        /// the resource id is split with the same one-part default root as GetPolicyId.
        /// </summary>
        private void NotifyGrantPermission(string resourceId, string roleId, string actionId, ObligationReadWriteCollection obligationsElem)
        {
            DateTime startTime = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled) IWTrace.Entry(MethodBase.GetCurrentMethod(), startTime);
            try
            {
                string resourceRoot = ConfigurationManager.AppSettings["DefaultResourceRoot"];
                string[] resId = resourceId.Split('|');
                // Example: "Orders" notifies root = DefaultResourceRoot and extension "Orders".
                string resRoot = resId.Length == 1 ? resourceRoot : resId[0];
                string resExt = resId.Length == 1 ? resId[0] : resId[1];
                PolicyElementReadWrite p = PolicyHelper.CreatePolicyResSubAct("GrantPermission", 4, new string[] { "resourceRoot", resRoot, "resourceExtension", resExt }, 2, new string[] { "roleId", roleId }, 2, new string[] { "actionId", actionId });
                if (obligationsElem != null)
                    p = PolicyHelper.AddObligations(p, obligationsElem);
                PolicyDocumentReadWrite doc = PolicyHelper.CreatePolicyDocument(p);
                AuthorizationNotificationSender.Notify(doc, ConfigurationManager.GetCurrentServiceConfiguration());
            }
            finally
            {
                if (IWTrace.IsExitEnabled) IWTrace.Exit(MethodBase.GetCurrentMethod(), DateTime.UtcNow, startTime);
            }
        }

        /// <summary>
        /// Same shape as the grant notice, except that the action pair is named actionName and
        /// carries the name that RevokePermission received.
        /// </summary>
        private void NotifyRevokePermission(string resourceId, string roleId, string actionName)
        {
            DateTime startTime = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled) IWTrace.Entry(MethodBase.GetCurrentMethod(), startTime);
            try
            {
                string resourceRoot = ConfigurationManager.AppSettings["DefaultResourceRoot"];
                string[] resId = resourceId.Split('|');
                string resRoot = resId.Length == 1 ? resourceRoot : resId[0];
                string resExt = resId.Length == 1 ? resId[0] : resId[1];
                PolicyElementReadWrite p = PolicyHelper.CreatePolicyResSubAct("RevokePermission", 4, new string[] { "resourceRoot", resRoot, "resourceExtension", resExt }, 2, new string[] { "roleId", roleId }, 2, new string[] { "actionName", actionName });
                PolicyDocumentReadWrite doc = PolicyHelper.CreatePolicyDocument(p);
                AuthorizationNotificationSender.Notify(doc, ConfigurationManager.GetCurrentServiceConfiguration());
            }
            finally
            {
                if (IWTrace.IsExitEnabled) IWTrace.Exit(MethodBase.GetCurrentMethod(), DateTime.UtcNow, startTime);
            }
        }

        /// <summary>
        /// These permission notifiers take the configuration as an argument because they run on the
        /// worker threads started by the public insert and delete methods.
        /// </summary>
        private void NotifyInsertPermissionForResourceAndOperation(string resourceRoot, string resourceExtension, string roleId, string actionId, Configuration config)
        {
            DateTime startTime = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled) IWTrace.Entry(MethodBase.GetCurrentMethod(), startTime);
            try
            {
                NotifyInsertPermissionForResourceAndOperation(resourceRoot, resourceExtension, roleId, actionId, null, config);
            }
            finally
            {
                if (IWTrace.IsExitEnabled) IWTrace.Exit(MethodBase.GetCurrentMethod(), DateTime.UtcNow, startTime);
            }
        }

        private void NotifyInsertPermissionForResourceAndOperation(string resourceRoot, string resourceExtension, string roleId, string actionId, ObligationReadWriteCollection obligationsElem, Configuration config)
        {
            DateTime startTime = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled) IWTrace.Entry(MethodBase.GetCurrentMethod(), startTime);
            try
            {
                PolicyElementReadWrite p = PolicyHelper.CreatePolicyResSubAct("InsertPermissionForResourceAndOperation", 4, new string[] { "resourceRoot", resourceRoot, "resourceExtension", resourceExtension }, 2, new string[] { "roleId", roleId }, 2, new string[] { "actionId", actionId });
                if (obligationsElem != null)
                    p = PolicyHelper.AddObligations(p, obligationsElem);
                PolicyDocumentReadWrite doc = PolicyHelper.CreatePolicyDocument(p);
                // Sent with the configuration passed in rather than the current service
                // configuration.
                AuthorizationNotificationSender.Notify(doc, config);
            }
            finally
            {
                if (IWTrace.IsExitEnabled) IWTrace.Exit(MethodBase.GetCurrentMethod(), DateTime.UtcNow, startTime);
            }
        }

        private void NotifyDeletePermissionForResourceAndOperation(string resourceRoot, string resourceExtension, string roleId, string actionId, Configuration config)
        {
            DateTime startTime = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled) IWTrace.Entry(MethodBase.GetCurrentMethod(), startTime);
            try
            {
                PolicyElementReadWrite p = PolicyHelper.CreatePolicyResSubAct("DeletePermissionForResourceAndOperation", 4, new string[] { "resourceRoot", resourceRoot, "resourceExtension", resourceExtension }, 2, new string[] { "roleId", roleId }, 2, new string[] { "actionId", actionId });
                PolicyDocumentReadWrite doc = PolicyHelper.CreatePolicyDocument(p);
                AuthorizationNotificationSender.Notify(doc, config);
            }
            finally
            {
                if (IWTrace.IsExitEnabled) IWTrace.Exit(MethodBase.GetCurrentMethod(), DateTime.UtcNow, startTime);
            }
        }

        /// <summary>
        /// Clearing targets a resource only, so just the root and extension pairs are sent.
        /// </summary>
        private void NotifyClearPermissionsForResource(string resourceRoot, string resourceExtension)
        {
            DateTime startTime = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled) IWTrace.Entry(MethodBase.GetCurrentMethod(), startTime);
            try
            {
                PolicyElementReadWrite p = PolicyHelper.CreatePolicyResource("ClearPermissionsForResource", 4, "resourceRoot", resourceRoot, "resourceExtension", resourceExtension);
                PolicyDocumentReadWrite doc = PolicyHelper.CreatePolicyDocument(p);
                AuthorizationNotificationSender.Notify(doc, ConfigurationManager.GetCurrentServiceConfiguration());
            }
            finally
            {
                if (IWTrace.IsExitEnabled) IWTrace.Exit(MethodBase.GetCurrentMethod(), DateTime.UtcNow, startTime);
            }
        }

        private void NotifyAssignUser(string userId, string roleId)
        {
            DateTime startTime = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled) IWTrace.Entry(MethodBase.GetCurrentMethod(), startTime);
            try
            {
                NotifyAssignUser(userId, roleId, null);
            }
            finally
            {
                if (IWTrace.IsExitEnabled) IWTrace.Exit(MethodBase.GetCurrentMethod(), DateTime.UtcNow, startTime);
            }
        }

        private void NotifyAssignUser(string userId, string roleId, ObligationReadWriteCollection obligationsElem)
        {
            DateTime startTime = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled) IWTrace.Entry(MethodBase.GetCurrentMethod(), startTime);
            try
            {
                PolicyElementReadWrite p = PolicyHelper.CreatePolicySubject("AssignUser", 4, "userId", userId, "roleId", roleId);
                if (obligationsElem != null)
                    p = PolicyHelper.AddObligations(p, obligationsElem);
                PolicyDocumentReadWrite doc = PolicyHelper.CreatePolicyDocument(p);
                AuthorizationNotificationSender.Notify(doc, ConfigurationManager.GetCurrentServiceConfiguration());
            }
            finally
            {
                if (IWTrace.IsExitEnabled) IWTrace.Exit(MethodBase.GetCurrentMethod(), DateTime.UtcNow, startTime);
            }
        }

        /// <summary>
        /// Deassignment is announced without obligations, since no overload here takes them.
        /// </summary>
        private void NotifyDeassignUser(string userId, string roleId)
        {
            DateTime startTime = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled) IWTrace.Entry(MethodBase.GetCurrentMethod(), startTime);
            try
            {
                PolicyElementReadWrite p = PolicyHelper.CreatePolicySubject("DeassignUser", 4, "userId", userId, "roleId", roleId);
                PolicyDocumentReadWrite doc = PolicyHelper.CreatePolicyDocument(p);
                AuthorizationNotificationSender.Notify(doc, ConfigurationManager.GetCurrentServiceConfiguration());
            }
            finally
            {
                if (IWTrace.IsExitEnabled) IWTrace.Exit(MethodBase.GetCurrentMethod(), DateTime.UtcNow, startTime);
            }
        }

        /// <summary>
        /// Replays the store to the given subscriptions as a series of notifications that all carry
        /// the same obligations. The order is: ClearAll first, then every operation and task, the
        /// operations of each task, every role with its users, and finally every permission on
        /// every resource.
        /// </summary>
        private void NotifySyncronizeAllSubscribers(List<string> subscriptionIds)
        {
            DateTime startTime = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled) IWTrace.Entry(MethodBase.GetCurrentMethod(), startTime);
            try
            {
                Stopwatch sw = new Stopwatch();
                sw.Start();

                PolicyElementReadWrite p = PolicyHelper.CreatePolicySubject("ClearAll", 2, "", "");
                // The obligations name each subscription id as an endpoint attribute, built by
                // BuildObligationAttrArray, so one element can be attached to every notice that
                // follows.
                ObligationReadWriteCollection obligationsElem = PolicyHelper.CreateObligations("urn:minotia.ro:security:authorization:obligation:notifyto", default(Effect), 2, BuildObligationAttrArray(subscriptionIds));
                p = PolicyHelper.AddObligations(p, obligationsElem);
                PolicyDocumentReadWrite doc = PolicyHelper.CreatePolicyDocument(p);
                AuthorizationNotificationSender.Notify(doc, ConfigurationManager.GetCurrentServiceConfiguration());

                // An empty type omits the @RESOURCE_TYPE parameter, so every action is returned.
                // This read rethrows on failure, which aborts the sync after ClearAll has already
                // gone out.
                List<DefinitionBase> permissions = GetPermissionsByResourceType("");
                List<Role> roles = GetRoles(false);

                List<string> permissionIds = new List<string>();
                List<string> taskIds = new List<string>();
                // Operations and tasks are announced before any assignment that refers to them,
                // and their ids are collected to filter the later steps.
                foreach (DefinitionBase element in permissions)
                {
                    if (element is Operation)
                    {
                        NotifyAddOperation(element.Id, element.Name, obligationsElem);
                        permissionIds.Add(element.Id);
                    }
                    else if (element is Task)
                    {
                        NotifyAddTask(element.Id, element.Name, obligationsElem);
                        taskIds.Add(element.Id);
                    }
                }

                foreach (string taskId in taskIds)
                {
                    List<string> operationIds = new List<string>();
                    // Only members that are operations and were announced above are listed, so
                    // each AssignOperations notice refers only to ids already sent in this run.
                    List<DefinitionBase> operations = GetTaskDefinition(taskId);
                    foreach (DefinitionBase item in operations)
                        if (item is Operation && permissionIds.Contains(item.Id))
                            operationIds.Add(item.Id);
                    NotifyAssignOperations(taskId, operationIds, obligationsElem);
                }

                foreach (Role role in roles)
                {
                    NotifyAddRole(role.Id, role.Name, obligationsElem);
                    // Users are read per role, and GetRoleUsers lets database errors through,
                    // which would stop the sync at this role.
                    List<User> members = GetRoleUsers(new Guid(role.Id));
                    foreach (User user in members)
                        NotifyAssignUser(user.PkSid.ToString(), role.Id, obligationsElem);
                }

                // a policy is composed from resource + operation + role
                // get the resources
                List<Resource> resources = GetResources();

                // Each resource's policies are read with a three-part id because GetPolicy
                // requires the type.
                foreach (Resource resource in resources)
                {
                    List<Role> rolePolicies = GetPolicy(resource.Root + "|" + resource.Extension + "|" + resource.Type);
                    foreach (Role rolePolicy in rolePolicies)
                        for (int i = 0; i < rolePolicy.Permissions.Count; i++)
                        {
                            // check to see if this permission is part of the active registered permissions
                            // though someone may have inserted some permissions directly in the SQL database
                            // we need only permissions that we know about
                            if (permissionIds.Contains(rolePolicy.Permissions[i]) || taskIds.Contains(rolePolicy.Permissions[i]))
                                NotifyInsertPermissionForResourceAndOperation(resource.Root, resource.Extension, rolePolicy.Id, rolePolicy.Permissions[i], obligationsElem, ConfigurationManager.GetCurrentServiceConfiguration());
                        }
                }

                // The elapsed time is written with Debug.WriteLine, so it appears only in builds
                // that define DEBUG.
                sw.Stop();

                Debug.WriteLine(string.Format("NotifySyncronizeAllSubscribers: {0} ", sw.Elapsed));
            }
            finally
            {
                if (IWTrace.IsExitEnabled) IWTrace.Exit(MethodBase.GetCurrentMethod(), DateTime.UtcNow, startTime);
            }
        }

        /// <summary>
        /// Pairs a fixed endpoint-id attribute name with each subscription id: ids S1 and S2 give
        /// [name, S1, name, S2], an array twice the length of the list. An empty list gives an
        /// empty array.
        /// </summary>
        private string[] BuildObligationAttrArray(List<string> subscriptionIds)
        {
            DateTime startTime = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled) IWTrace.Entry(MethodBase.GetCurrentMethod(), startTime);
            try
            {
                string[] attrs = new string[subscriptionIds.Count * 2];
                for (int i = 0; i < subscriptionIds.Count; i++)
                {
                    attrs[i * 2] = "urn:minotia.ro:security:authorization:endpointid";
                    attrs[i * 2 + 1] = subscriptionIds[i];
                }
                return attrs;
            }
            finally
            {
                if (IWTrace.IsExitEnabled) IWTrace.Exit(MethodBase.GetCurrentMethod(), DateTime.UtcNow, startTime);
            }
        }

        /// <summary>
        /// Reads every stored resource for the resync. Columns 1 to 3 are taken as root, extension
        /// and type, and column 0 is not used.
        /// </summary>
        private List<Resource> GetResources()
        {
            DateTime startTime = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled) IWTrace.Entry(MethodBase.GetCurrentMethod(), startTime);
            try
            {
                List<Resource> r = new List<Resource>();

                try
                {
                    using (SqlConnection cn = new SqlConnection(CONNECTION))
                    {
                        cn.Open();
                        using (SqlCommand cmd = new SqlCommand())
                        {
                            cmd.Connection = cn;
                            cmd.CommandType = CommandType.StoredProcedure;
                            cmd.CommandText = "GET_RESOURCES";

                            using (SqlDataReader reader = cmd.ExecuteReader())
                            {
                                // GetValue(...).ToString() does not throw on a NULL column the way
                                // GetString would, so such a row still becomes a Resource.
                                while (reader.Read())
                                    r.Add(new Resource(reader.GetValue(1).ToString(),
                                                       reader.GetValue(2).ToString(),
                                                       reader.GetValue(3).ToString()));
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Trace.WriteLine(ex.Message);
                    // A failed read returns the resources read so far, so the synchronization
                    // still ends.
                    return r;
                }
                return r;
            }
            finally
            {
                if (IWTrace.IsExitEnabled) IWTrace.Exit(MethodBase.GetCurrentMethod(), DateTime.UtcNow, startTime);
            }
        }
        #endregion
    }
}
