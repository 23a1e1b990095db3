// Stand-in for System.Data.SqlClient.SqlConnection (SQL Server): a MySqlConnector connection to the
// MariaDB that stands in for the server (stubs/Database/start-mariadb.sh).
using MySqlConnector;

namespace System.Data.SqlClient
{
	/// <summary>
	/// An open connection to the database named by a MySqlConnector connection string.
	/// </summary>
	public sealed class SqlConnection : IDisposable
	{
		internal readonly MySqlConnection Inner;

		public SqlConnection(string connectionString)
		{
			Inner = new MySqlConnection(connectionString);
		}

		public void Open()
		{
			Inner.Open();
		}

		public void Dispose()
		{
			Inner.Dispose();
		}
	}
}
