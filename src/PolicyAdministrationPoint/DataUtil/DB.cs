using System;
using System.Data;
using System.Data.SqlClient;
using System.Reflection;
using Minotia.Configuration;
using MinoTia.Tracing;

namespace MinoTia.Security.Authorization.DataUtil
{
    /// <summary>
    /// Runs a stored procedure with the given parameters on the "Authorization" connection string
    /// of the service that handles the current call.
    /// </summary>
    public class DB
    {
        private const string CONNECTION_NAME = "Authorization";

        /// <summary>
        /// Runs the procedure for its effect.
        /// </summary>
        public void ExecuteNonQuery(string procedure, SqlParameter[] parameters)
        {
            DateTime startTime = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled) IWTrace.Entry(MethodBase.GetCurrentMethod(), startTime);
            try
            {
                using (SqlConnection cn = new SqlConnection(ConnectionString))
                {
                    cn.Open();
                    using (SqlCommand cmd = CreateCommand(cn, procedure, parameters))
                        cmd.ExecuteNonQuery();
                }
            }
            finally
            {
                if (IWTrace.IsExitEnabled) IWTrace.Exit(MethodBase.GetCurrentMethod(), DateTime.UtcNow, startTime);
            }
        }

        /// <summary>
        /// Runs the procedure and returns the first column of its first row, or null when it
        /// returns no row.
        /// </summary>
        public object ExecuteScalar(string procedure, SqlParameter[] parameters)
        {
            DateTime startTime = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled) IWTrace.Entry(MethodBase.GetCurrentMethod(), startTime);
            try
            {
                using (SqlConnection cn = new SqlConnection(ConnectionString))
                {
                    cn.Open();
                    using (SqlCommand cmd = CreateCommand(cn, procedure, parameters))
                        return cmd.ExecuteScalar();
                }
            }
            finally
            {
                if (IWTrace.IsExitEnabled) IWTrace.Exit(MethodBase.GetCurrentMethod(), DateTime.UtcNow, startTime);
            }
        }

        /// <summary>
        /// The connection string named "Authorization" in the current service's configuration.
        /// </summary>
        protected static string ConnectionString
        {
            get { return ConfigurationManager.GetCurrentServiceConfiguration().ConnectionStrings.ConnectionStrings[CONNECTION_NAME].ConnectionString; }
        }

        /// <summary>
        /// A stored procedure call on the open connection, with the given parameters.
        /// </summary>
        protected static SqlCommand CreateCommand(SqlConnection cn, string procedure, SqlParameter[] parameters)
        {
            SqlCommand cmd = new SqlCommand();
            cmd.Connection = cn;
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.CommandText = procedure;
            cmd.Parameters.AddRange(parameters);
            return cmd;
        }
    }

    /// <summary>
    /// Reads the result of a stored procedure into objects of type T.
    /// </summary>
    public class DB<T> : DB where T : new()
    {
        /// <summary>
        /// The procedure's first row as a new T, each column set on the writable property of the
        /// same name (case ignored; a Guid goes onto a string property as its string form, and a
        /// NULL or a column without such a property is passed over), or null (the default of T)
        /// when there is no row.
        /// </summary>
        public T ReadOne(string procedure, SqlParameter[] parameters)
        {
            DateTime startTime = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled) IWTrace.Entry(MethodBase.GetCurrentMethod(), startTime);
            try
            {
                using (SqlConnection cn = new SqlConnection(ConnectionString))
                {
                    cn.Open();
                    using (SqlCommand cmd = CreateCommand(cn, procedure, parameters))
                    using (SqlDataReader r = cmd.ExecuteReader())
                    {
                        if (!r.Read())
                            return default(T);

                        T item = new T();
                        for (int i = 0; i < r.FieldCount; i++)
                        {
                            PropertyInfo p = typeof(T).GetProperty(r.GetName(i), BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
                            object value = r.GetValue(i);
                            if (p == null || !p.CanWrite || value == DBNull.Value)
                                continue;
                            if (value is Guid && p.PropertyType == typeof(string))
                                value = value.ToString();
                            p.SetValue(item, value, null);
                        }
                        return item;
                    }
                }
            }
            finally
            {
                if (IWTrace.IsExitEnabled) IWTrace.Exit(MethodBase.GetCurrentMethod(), DateTime.UtcNow, startTime);
            }
        }
    }
}
