using System;
using System.Data;
using System.Data.SqlClient;
using System.IO;

namespace GARTAREX.Library
{
	public delegate void SetParametersEventHandler(SqlCommand command, SetParametersEventArgs e);

	public class SetParametersEventArgs : EventArgs
	{
	}

	public class DatabaseProcess : IDisposable
	{
		private SqlConnection connection;

		public string SystemCode { get; set; }
		public int DBCommandTimeOut { get; set; } = 30;
		public event SetParametersEventHandler SetParameters;

		public void ConnectionOpen()
		{
			connection = new SqlConnection(SystemCode);
			connection.Open();
		}

		public void ConnectionClose()
		{
			connection?.Close();
		}

		public void Dispose()
		{
			connection?.Dispose();
		}

		public int SelectData(DataSet dataset, string tableName, string spName, string parameter)
		{
			using (SqlDataAdapter adapter = new SqlDataAdapter(Command(spName, FirstRow(Read(parameter)), false)))
				return Try(spName, () => tableName == string.Empty ? adapter.Fill(dataset) : adapter.Fill(dataset, tableName));
		}

		public int Execute(string spName, string parameter)
		{
			return Run(spName, FirstRow(Read(parameter)), false);
		}

		public int ExecuteOut(string spName, ref string parameter)
		{
			DataSet values = Read(parameter);
			int affected = Run(spName, FirstRow(values), true);
			parameter = Write(values);
			return affected;
		}

		public int SaveData(string insertSP, string deleteSP, string updateSP, string parameter)
		{
			return Save(insertSP, deleteSP, updateSP, Read(parameter), false);
		}

		public int SaveDataOut(string insertSP, string deleteSP, string updateSP, ref string parameter)
		{
			DataSet values = Read(parameter);
			int count = Save(insertSP, deleteSP, updateSP, values, true);
			parameter = Write(values);
			return count;
		}

		private int Save(string insertSP, string deleteSP, string updateSP, DataSet values, bool output)
		{
			int count = 0;
			foreach (DataTable table in values.Tables)
				foreach (DataRow row in table.Rows)
				{
					if (row.RowState == DataRowState.Added)
						Run(insertSP, row, output);
					else if (row.RowState == DataRowState.Modified)
						Run(updateSP, row, output);
					else if (row.RowState == DataRowState.Deleted)
						Run(deleteSP, row, output);
					else
						continue;
					count++;
				}
			return count;
		}

		private int Run(string spName, DataRow row, bool output)
		{
			SqlCommand command = Command(spName, row, output);
			int affected = Try(spName, command.ExecuteNonQuery);
			if (output && row != null && row.RowState != DataRowState.Deleted)
				foreach (SqlParameter p in command.Parameters)
					row[p.ParameterName.Substring(1)] = p.Value;
			return affected;
		}

		private SqlCommand Command(string spName, DataRow row, bool output)
		{
			SqlCommand command = new SqlCommand(spName, connection);
			command.CommandType = CommandType.StoredProcedure;
			command.CommandTimeout = DBCommandTimeOut;
			if (row != null)
				foreach (DataColumn column in row.Table.Columns)
				{
					SqlParameter p = command.Parameters.AddWithValue("@" + column.ColumnName, row[column, row.RowState == DataRowState.Deleted ? DataRowVersion.Original : DataRowVersion.Current]);
					if (output)
					{
						p.Direction = ParameterDirection.InputOutput;
						p.Size = -1;
					}
				}
			SetParameters?.Invoke(command, new SetParametersEventArgs());
			return command;
		}

		private static int Try(string spName, Func<int> run)
		{
			try
			{
				return run();
			}
			catch (Exception ex)
			{
				throw new Exception(spName + " 실행중 에러가 발생하였습니다.", ex);
			}
		}

		private static DataSet Read(string parameter)
		{
			DataSet values = new DataSet();
			if (!string.IsNullOrEmpty(parameter))
				values.ReadXml(new StringReader(parameter));
			return values;
		}

		private static DataRow FirstRow(DataSet values)
		{
			return values.Tables.Count > 0 && values.Tables[0].Rows.Count > 0 ? values.Tables[0].Rows[0] : null;
		}

		private static string Write(DataSet values)
		{
			StringWriter writer = new StringWriter();
			values.WriteXml(writer, XmlWriteMode.WriteSchema);
			return writer.ToString();
		}
	}
}
