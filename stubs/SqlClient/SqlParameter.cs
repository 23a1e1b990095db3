// Stand-in for System.Data.SqlClient.SqlParameter (SQL Server): a name and a value, handed to
// MySqlConnector by SqlCommand. The declared type is not needed there: MySqlConnector sends the
// value by its own type.

namespace System.Data.SqlClient
{
	/// <summary>
	/// A named parameter of a command; the name may carry a leading @.
	/// </summary>
	public sealed class SqlParameter
	{
		internal readonly string ParameterName;

		public SqlParameter(string parameterName, SqlDbType dbType)
		{
			ParameterName = parameterName;
		}

		public object Value { get; set; }
	}
}
