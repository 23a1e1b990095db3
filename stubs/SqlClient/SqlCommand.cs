// Stand-in for System.Data.SqlClient.SqlCommand (SQL Server) over MySqlConnector. A stored
// procedure gets DBNull for each parameter it declares that the caller left out, where SQL Server
// would apply the parameter's default (the procedures write that default as COALESCE(param, x)).
using MySqlConnector;

namespace System.Data.SqlClient
{
	/// <summary>
	/// A SQL text or stored procedure call with its parameters, run on a SqlConnection.
	/// </summary>
	public sealed class SqlCommand : IDisposable
	{
		private readonly MySqlCommand inner = new MySqlCommand();
		private readonly SqlParameterCollection parameters = new SqlParameterCollection();

		public SqlConnection Connection { get; set; }

		public CommandType CommandType { get; set; }

		public string CommandText { get; set; }

		public SqlParameterCollection Parameters
		{
			get { return parameters; }
		}

		public int ExecuteNonQuery()
		{
			return Prepare().ExecuteNonQuery();
		}

		public object ExecuteScalar()
		{
			return Prepare().ExecuteScalar();
		}

		public SqlDataReader ExecuteReader()
		{
			return new SqlDataReader(Prepare().ExecuteReader());
		}

		/// <summary>
		/// Copies text, type, connection and parameters onto the MySqlConnector command. For a
		/// stored procedure the parameter list is the one the procedure declares, each taking the
		/// value given under its name (with or without @, in any case) or DBNull.
		/// </summary>
		private MySqlCommand Prepare()
		{
			inner.Connection = Connection.Inner;
			inner.CommandType = CommandType;
			inner.CommandText = CommandText;
			inner.Parameters.Clear();
			if (CommandType == CommandType.StoredProcedure)
			{
				MySqlCommandBuilder.DeriveParameters(inner);
				foreach (MySqlParameter declared in inner.Parameters)
				{
					SqlParameter given = parameters.Items.Find(delegate(SqlParameter p) { return string.Equals(Bare(p.ParameterName), Bare(declared.ParameterName), StringComparison.OrdinalIgnoreCase); });
					declared.Value = given == null || given.Value == null ? DBNull.Value : given.Value;
				}
			}
			else
			{
				foreach (SqlParameter p in parameters.Items)
					inner.Parameters.AddWithValue(p.ParameterName, p.Value == null ? DBNull.Value : p.Value);
			}
			return inner;
		}

		private static string Bare(string name)
		{
			return name.TrimStart('@');
		}

		public void Dispose()
		{
			inner.Dispose();
		}
	}
}
