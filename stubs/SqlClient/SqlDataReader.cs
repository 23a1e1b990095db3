// Stand-in for System.Data.SqlClient.SqlDataReader (SQL Server): the rows of a MySqlConnector
// reader (which passes over a leading statement without rows, such as USE, by itself).
using MySqlConnector;

namespace System.Data.SqlClient
{
	/// <summary>
	/// Reads the rows of a command's result forward, one at a time.
	/// </summary>
	public sealed class SqlDataReader : IDisposable
	{
		private readonly MySqlDataReader inner;

		internal SqlDataReader(MySqlDataReader reader)
		{
			inner = reader;
		}

		public int FieldCount
		{
			get { return inner.FieldCount; }
		}

		public bool Read()
		{
			return inner.Read();
		}

		public string GetName(int i)
		{
			return inner.GetName(i);
		}

		public object GetValue(int i)
		{
			return inner.GetValue(i);
		}

		public bool IsDBNull(int i)
		{
			return inner.IsDBNull(i);
		}

		public Guid GetGuid(int i)
		{
			return inner.GetGuid(i);
		}

		public string GetString(int i)
		{
			return inner.GetString(i);
		}

		public bool GetBoolean(int i)
		{
			return inner.GetBoolean(i);
		}

		public int GetInt32(int i)
		{
			return inner.GetInt32(i);
		}

		public void Dispose()
		{
			inner.Dispose();
		}
	}
}
