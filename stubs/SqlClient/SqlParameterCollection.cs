// Stand-in for System.Data.SqlClient.SqlParameterCollection (SQL Server): the parameters of a
// SqlCommand, found by the name they were added with.
using System.Collections.Generic;

namespace System.Data.SqlClient
{
	/// <summary>
	/// The parameters of a command, in the order they were added.
	/// </summary>
	public sealed class SqlParameterCollection
	{
		internal readonly List<SqlParameter> Items = new List<SqlParameter>();

		public SqlParameter this[string parameterName]
		{
			get
			{
				SqlParameter p = Items.Find(delegate(SqlParameter x) { return x.ParameterName == parameterName; });
				if (p == null)
					throw new IndexOutOfRangeException(string.Format("An SqlParameter with ParameterName '{0}' is not contained by this SqlParameterCollection.", parameterName));
				return p;
			}
		}

		public SqlParameter Add(string parameterName, SqlDbType sqlDbType)
		{
			SqlParameter p = new SqlParameter(parameterName, sqlDbType);
			Items.Add(p);
			return p;
		}

		/// <summary>
		/// The size is SQL Server's column size; MariaDB takes the value as it is.
		/// </summary>
		public SqlParameter Add(string parameterName, SqlDbType sqlDbType, int size)
		{
			return Add(parameterName, sqlDbType);
		}

		public SqlParameter AddWithValue(string parameterName, object value)
		{
			SqlParameter p = Add(parameterName, SqlDbType.Variant);
			p.Value = value;
			return p;
		}

		public void AddRange(SqlParameter[] values)
		{
			Items.AddRange(values);
		}

		public void Clear()
		{
			Items.Clear();
		}
	}
}
