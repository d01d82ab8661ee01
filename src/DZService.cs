/*
 * Exposes a WCF service that runs named stored procedures against the database named by the
 * ECONNET connection string, returning DataSets, compressed XML text or integer results. Each data
 * operation builds a fresh DatabaseProcess, opens it, makes one or more calls on it, then closes
 * and disposes it in a finally block. On failure, ExWork walks the exception chain and fills
 * instance fields. The catch block reads them to choose between a FaultException carrying a user
 * message for recognised SQL errors and a wrapped plain exception. The Trace overloads forward to
 * their plain counterparts and ignore TraceInfo.
 */
using GARTAREX.Library;
using GST.Business;
using System;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Activation;
using System.Text;
using System.Web;

namespace Service
{
	/// <summary>
	/// PerCall gives every request its own instance, so the error fields set by ExWork belong to a
	/// single call; IncludeExceptionDetailInFaults lets the wrapped plain exceptions reach clients
	/// with their details.
	/// </summary>
	[ServiceBehavior(InstanceContextMode = InstanceContextMode.PerCall, IncludeExceptionDetailInFaults = true)]
	[AspNetCompatibilityRequirements(RequirementsMode = AspNetCompatibilityRequirementsMode.Allowed)]
	public class DZService : GST_Bcc_Service

	{
		/// <summary>
		/// These fields are written by ExWork and read by the catch block right after it; an empty
		/// UserStr selects the plain-exception path.
		/// </summary>
		private StringBuilder strMessage;
		private string UserStr;
		private int ErrNumber;

		/// <summary>
		/// Resets the error fields, then walks the inner-exception chain, collecting messages into
		/// strMessage until a recognised SQL error number sets a user message in UserStr and stops
		/// the walk.
		/// </summary>
		private void ExWork(Exception ed)
		{
			strMessage = new StringBuilder("");
			UserStr = string.Empty;
			ErrNumber = 0;
			strMessage.Append(ed.Message);

			// Ends when the chain has no more inner exceptions or when one of the recognised SQL
			// numbers breaks out.
			while (true)
			{
				if (ed.InnerException != null)
				{
					ed = ed.InnerException;

					try
					{
						// GetBaseException returns the innermost exception, so the number tested
						// comes from the end of the chain; when that exception is not a
						// SqlException the cast throws and the catch below records the cast
						// failure instead.
						SqlException se = (SqlException)ed.GetBaseException();

						// 2627 is SQL Server's unique-key violation and the only case that also
						// records ErrNumber.
						if (se.Number == 2627)
						{
							UserStr = "중복된 데이터를 입력 할 수 없습니다. 중복된 자료를 확인해 주십시요.";
							ErrNumber = se.Number;
							break;
						}
						else if (se.Number == 3725 || se.Number == 3726)
						{
							// Numbers 3725 and 3726 share one constraint message and leave
							// ErrNumber at 0.
							UserStr = "제약조건이 있는 데이터 입니다. 참조된 자료를 확인해 주십시요.";
							break;
						}
						else if (se.Number == 515)
						{
							// 515 is SQL Server's cannot-insert-NULL error.
							UserStr = "빈 값을 입력 할 수 없습니다. 입력자료를 확인해 주십시요.";
							break;
						}
						else
							strMessage.Append("\r\n" + ed.Message);
					}
					catch (Exception e2)
					{
						// A non-SQL cause lands here, so its cast message is appended and the loop
						// continues to the next inner exception.
						strMessage.Append("\r\n" + e2.Message);
					}
				}
				else
					break;
			}
		}

		[OperationBehavior(TransactionScopeRequired = false)]
		public override string SelectDataCompression(string spName, string parameter)
		{
			try
			{
				System.Data.DataSet dataset = new System.Data.DataSet();


				Trace.TraceInformation("SelectData Service called!!.");

				DatabaseProcess _db = new DatabaseProcess();

				_db.SystemCode = ConnectionString;
				_db.DBCommandTimeOut = 10000;

				try
				{
					_db.ConnectionOpen();
					_db.SelectData(dataset, string.Empty, spName, parameter);

					using (MemoryStream stream = new MemoryStream())
					{
						// leaveOpen is true so closing the compressor flushes the final deflate
						// block without closing the MemoryStream that is read afterwards.
						DeflateStream compressor = new DeflateStream(stream, CompressionMode.Compress, true);

						dataset.WriteXml(compressor, XmlWriteMode.WriteSchema);
						// Must come before ToArray; without it the last compressed block is never
						// written and the output is truncated.
						compressor.Close();
						stream.Seek(0, SeekOrigin.Begin);

						// The deflated XML, including schema so a client can rebuild typed tables,
						// is sent as Base64 text.
						return Convert.ToBase64String(stream.ToArray());
					}
				}
				finally
				{
					// Runs on success and failure alike, so the connection is released before the
					// outer catch handles the error.
					_db.ConnectionClose();
					_db.Dispose();
				}

			}
			catch (Exception ee)
			{
				ExWork(ee);

				UnexpectedServiceFault MyFault = new UnexpectedServiceFault();
				// Only errors recognised by ExWork become typed faults with a user message;
				// everything else becomes a generic exception wrapping the original.
				if (UserStr == string.Empty)
				{
					Trace.TraceInformation("SelectDataCompression 서비스호출중 에러가 발생하였습니다.");
					throw new Exception("SelectDataCompression 서비스호출중 에러가 발생하였습니다.[Service]", ee);
				}
				else
				{
					MyFault.ErrorMessage = UserStr;
					throw new FaultException<UnexpectedServiceFault>(MyFault, "An unexpected error occurred inside the DZService.");
				}
			}
		}

		/// <summary>
		/// traceInfo is not used; the call goes straight to the private table-named variant.
		/// </summary>
		public override string SelectDataCompressionWithTableTrace(string tableName, string spName, string parameter, TraceInfo traceInfo)
		{
			return SelectDataCompressionWithTable(tableName, spName, parameter);
		}

		[OperationBehavior(TransactionScopeRequired = false)]
		private string SelectDataCompressionWithTable(string tableName, string spName, string parameter)
		{
			try
			{
				System.Data.DataSet dataset = new System.Data.DataSet();


				Trace.TraceInformation("SelectData Service called!!.");

				DatabaseProcess _db = new DatabaseProcess();

				_db.SystemCode = ConnectionString;
				_db.DBCommandTimeOut = 10000;

				try
				{
					_db.ConnectionOpen();
					// Unlike SelectDataCompression, the result is loaded under the caller's table
					// name instead of an empty one.
					_db.SelectData(dataset, tableName, spName, parameter);

					using (MemoryStream stream = new MemoryStream())
					{
						DeflateStream compressor = new DeflateStream(stream, CompressionMode.Compress, true);

						dataset.WriteXml(compressor, XmlWriteMode.WriteSchema);
						compressor.Close();
						stream.Seek(0, SeekOrigin.Begin);

						// InsertLineBreaks breaks the Base64 output every 76 characters, so
						// clients must tolerate embedded line breaks.
						return Convert.ToBase64String(stream.ToArray(), Base64FormattingOptions.InsertLineBreaks);
					}
				}
				finally
				{
					_db.ConnectionClose();
					_db.Dispose();
				}

			}
			catch (Exception ee)
			{
				ExWork(ee);

				UnexpectedServiceFault MyFault = new UnexpectedServiceFault();
				if (UserStr == string.Empty)
				{
					Trace.TraceInformation("SelectDataCompression 서비스호출중 에러가 발생하였습니다.");
					throw new Exception("SelectDataCompression 서비스호출중 에러가 발생하였습니다.[Service]", ee);
				}
				else
				{
					MyFault.ErrorMessage = UserStr;
					throw new FaultException<UnexpectedServiceFault>(MyFault, "An unexpected error occurred inside the DZService.");
				}
			}
		}

		[OperationBehavior(TransactionScopeRequired = false)]
		public override int SelectData(ref System.Data.DataSet dataset, string tableName, string spName, string parameter)
		{
			try
			{
				DatabaseProcess _db = new DatabaseProcess();

				_db.SystemCode = ConnectionString;
				_db.DBCommandTimeOut = 10000;

				try
				{
					_db.ConnectionOpen();
					// The DataSet passed by ref is filled in place, and the count returned is
					// whatever DatabaseProcess.SelectData reports.
					return _db.SelectData(dataset, tableName, spName, parameter);
				}
				finally
				{
					_db.ConnectionClose();
					_db.Dispose();
				}

			}
			catch (Exception ee)
			{
				ExWork(ee);

				UnexpectedServiceFault MyFault = new UnexpectedServiceFault();
				if (UserStr == string.Empty)
					throw new Exception("SelectData 서비스호출중 에러가 발생하였습니다.[Service]", ee);
				else
				{
					MyFault.ErrorMessage = UserStr;
					throw new FaultException<UnexpectedServiceFault>(MyFault, "An unexpected error occurred inside the DZService.");
				}
			}
		}

		/// <summary>
		/// With a required transaction scope, an exception thrown out of this method rolls back any
		/// work done by the stored procedures.
		/// </summary>
		[OperationBehavior(TransactionScopeRequired = true)]
		public override int SaveData(string insertSP, string deleteSP, string updateSP, string parameter)
		{
			try
			{
				DatabaseProcess _db = new DatabaseProcess();

				_db.SystemCode = ConnectionString;
				// Attaches a handler that leaves the command unchanged before the save runs.
				_db.SetParameters += _db_SetParameters;

				try
				{
					_db.ConnectionOpen();
					return _db.SaveData(insertSP, deleteSP, updateSP, parameter);
				}
				finally
				{
					_db.ConnectionClose();
					_db.Dispose();
				}
			}
			catch (Exception ee)
			{
				ExWork(ee);

				UnexpectedServiceFault MyFault = new UnexpectedServiceFault();
				if (UserStr == string.Empty)
					throw new Exception("자료 저장간 오류가 발생했습니다![SaveData]", ee);
				else
				{
					MyFault.ErrorMessage = UserStr;
					throw new FaultException<UnexpectedServiceFault>(MyFault, "An unexpected error occurred inside the DZService.");
				}
			}
		}

		/// <summary>
		/// Has an empty body, so commands reach the database with only the parameters
		/// DatabaseProcess builds itself.
		/// </summary>
		void _db_SetParameters(SqlCommand command, SetParametersEventArgs e)
		{
		}

		[OperationBehavior(TransactionScopeRequired = false)]
		public override int SelectDatas(ref System.Data.DataSet dataset, string tableName, string[] sp, string[] parameter)
		{
			try
			{
				DatabaseProcess _db = new DatabaseProcess();

				_db.SystemCode = ConnectionString;

				try
				{
					_db.ConnectionOpen();
					// sp and parameter are parallel arrays; if parameter is shorter, the index
					// error is caught and wrapped like any other failure.
					for (int i = 0; i <= sp.Length - 1; i++)
					{
						_db.SelectData(dataset, tableName, sp[i], parameter[i]);
					}

					// Counts every table in the DataSet, including any present before the call; an
					// empty sp array returns that existing count.
					return dataset.Tables.Count;
				}
				finally
				{
					_db.ConnectionClose();
					_db.Dispose();
				}
			}
			catch (Exception ee)
			{
				ExWork(ee);

				UnexpectedServiceFault MyFault = new UnexpectedServiceFault();
				if (UserStr == string.Empty)
					throw new Exception("SelectDatas 서비스호출중 에러가 발생하였습니다.[Service]", ee);
				else
				{
					MyFault.ErrorMessage = UserStr;
					throw new FaultException<UnexpectedServiceFault>(MyFault, "An unexpected error occurred inside the DZService.");
				}
			}
		}

		[OperationBehavior(TransactionScopeRequired = true)]
		public override int SaveDatas(SaveDataParameterType[] saveDataParameterType)
		{
			// Created outside the try, so a failure while constructing it or reading
			// ConnectionString skips ExWork and propagates unwrapped.
			DatabaseProcess _db = new DatabaseProcess();
			_db.SystemCode = ConnectionString;

			try
			{
				_db.SetParameters += _db_SetParameters;

				try
				{
					_db.ConnectionOpen();
					// All items run on one connection inside one transaction scope, so a failure
					// on any item rolls back the earlier ones too.
					for (int i = 0; i < saveDataParameterType.Length; i++)
					{
						_db.SaveData(saveDataParameterType[i].InsertSP, saveDataParameterType[i].DeleteSP, saveDataParameterType[i].UpdateSP, saveDataParameterType[i].XmlParameter);
					}

					// Returns the number of items processed, not affected rows; an empty array
					// returns 0.
					return saveDataParameterType.Length;
				}
				finally
				{
					_db.ConnectionClose();
					_db.Dispose();
				}
			}
			catch (Exception ee)
			{
				ExWork(ee);

				UnexpectedServiceFault MyFault = new UnexpectedServiceFault();
				if (UserStr == string.Empty)
					throw new Exception("자료 저장간 오류가 발생했습니다![SaveDatas]", ee);
				else
				{
					MyFault.ErrorMessage = UserStr;
					throw new FaultException<UnexpectedServiceFault>(MyFault, "An unexpected error occurred inside the DZService.");
				}
			}
		}

		[OperationBehavior(TransactionScopeRequired = true)]
		public override int Execute(string ExecuteSP, string parameter)
		{
			DatabaseProcess _db = new DatabaseProcess();
			_db.SystemCode = ConnectionString;

			try
			{

				try
				{
					_db.ConnectionOpen();
					return _db.Execute(ExecuteSP, parameter);
				}
				finally
				{
					_db.ConnectionClose();
					_db.Dispose();
				}
			}
			catch (Exception ee)
			{
				ExWork(ee);

				UnexpectedServiceFault MyFault = new UnexpectedServiceFault();
				if (UserStr == string.Empty)
					throw new Exception("자료 저장간 오류가 발생했습니다![Execute]", ee);
				else
				{
					MyFault.ErrorMessage = UserStr;
					throw new FaultException<UnexpectedServiceFault>(MyFault, "An unexpected error occurred inside the DZService.");
				}
			}
		}

		[OperationBehavior(TransactionScopeRequired = true)]
		public override int ExecuteOut(string ExecuteSP, ref string parameter)
		{
			DatabaseProcess _db = new DatabaseProcess();
			_db.SystemCode = ConnectionString;

			try
			{

				try
				{
					_db.ConnectionOpen();
					// Whatever DatabaseProcess writes back into parameter reaches the caller
					// through the ref argument.
					return _db.ExecuteOut(ExecuteSP, ref parameter);
				}
				finally
				{
					_db.ConnectionClose();
					_db.Dispose();
				}
			}
			catch (Exception ee)
			{
				ExWork(ee);

				UnexpectedServiceFault MyFault = new UnexpectedServiceFault();
				if (UserStr == string.Empty)
					throw new Exception("자료 저장간 오류가 발생했습니다![ExecuteOut]", ee);
				else
				{
					MyFault.ErrorMessage = UserStr;
					throw new FaultException<UnexpectedServiceFault>(MyFault, "An unexpected error occurred inside the DZService.");
				}
			}
		}

		[OperationBehavior(TransactionScopeRequired = true)]
		public override int SaveDataOut(string insertSP, string deleteSP, string updateSP, ref string parameter)
		{
			DatabaseProcess _db = new DatabaseProcess();
			_db.SystemCode = ConnectionString;

			try
			{

				try
				{
					_db.ConnectionOpen();
					return _db.SaveDataOut(insertSP, deleteSP, updateSP, ref parameter);
				}
				finally
				{
					_db.ConnectionClose();
					_db.Dispose();
				}
			}
			catch (Exception ee)
			{
				ExWork(ee);

				UnexpectedServiceFault MyFault = new UnexpectedServiceFault();
				if (UserStr == string.Empty)
					throw new Exception("자료 저장간 오류가 발생했습니다![SaveDataOut]", ee);
				else
				{
					MyFault.ErrorMessage = UserStr;
					throw new FaultException<UnexpectedServiceFault>(MyFault, "An unexpected error occurred inside the DZService.");
				}
			}
		}

		[OperationBehavior(TransactionScopeRequired = true)]
		public override int SaveDataTrace(string insertSP, string deleteSP, string updateSP, string parameter, TraceInfo traceInfo)
		{
			return SaveData(insertSP, deleteSP, updateSP, parameter);
		}

		[OperationBehavior(TransactionScopeRequired = false)]
		public override int SelectDatasTrace(ref System.Data.DataSet dataset, string tableName, string[] sp, string[] parameter, TraceInfo traceInfo)
		{
			return SelectDatas(ref dataset, tableName, sp, parameter);
		}

		[OperationBehavior(TransactionScopeRequired = true)]
		public override int SaveDatasTrace(SaveDataParameterType[] saveDataParameterType, TraceInfo traceInfo)
		{
			return SaveDatas(saveDataParameterType);
		}

		[OperationBehavior(TransactionScopeRequired = true)]
		public override int ExecuteTrace(string ExecuteSP, string parameter, TraceInfo traceInfo)
		{
			return Execute(ExecuteSP, parameter);
		}

		[OperationBehavior(TransactionScopeRequired = true)]
		public override int ExecuteOutTrace(string ExecuteSP, ref string parameter, TraceInfo traceInfo)
		{
			return ExecuteOut(ExecuteSP, ref parameter);
		}

		[OperationBehavior(TransactionScopeRequired = true)]
		public override int SaveDataOutTrace(string insertSP, string deleteSP, string updateSP, ref string parameter, TraceInfo traceInfo)
		{
			return SaveDataOut(insertSP, deleteSP, updateSP, ref parameter);
		}

		[OperationBehavior(TransactionScopeRequired = false)]
		public override int SelectDataTrace(ref System.Data.DataSet dataset, string tableName, string spName, string parameter, TraceInfo traceInfo)
		{

			return SelectData(ref dataset, tableName, spName, parameter);
		}

		[OperationBehavior(TransactionScopeRequired = false)]
		public override string SelectDataCompressionTrace(string spName, string parameter, TraceInfo traceInfo)
		{
			return SelectDataCompression(spName, parameter);
		}

		/// <summary>
		/// Expects Base64 text whose first four bytes hold the decompressed length, read with the
		/// machine's byte order, followed by GZip data; the result is decoded as UTF-8.
		/// </summary>
		public string Decompress(string compressedText)
		{
			byte[] gzBuffer = Convert.FromBase64String(compressedText);
			using (MemoryStream ms = new MemoryStream())
			{
				// For example, a prefix decoding to 1000 allocates a 1000-byte buffer, and only
				// the bytes after the prefix are copied into the stream.
				int msgLength = BitConverter.ToInt32(gzBuffer, 0);
				ms.Write(gzBuffer, 4, gzBuffer.Length - 4);

				byte[] buffer = new byte[msgLength];

				// Rewinds after writing so the GZipStream reads from the start of the compressed
				// data.
				ms.Position = 0;

				using (GZipStream zip = new GZipStream(ms, CompressionMode.Decompress))
				{
					zip.Read(buffer, 0, buffer.Length);
				}

				return Encoding.UTF8.GetString(buffer);
			}
		}

		/// <summary>
		/// Evaluated once per instance; if the ECONNET entry is absent, the indexer yields null and
		/// ToString throws during construction.
		/// </summary>
		private string ConnectionString = ConfigurationManager.ConnectionStrings["ECONNET"].ToString();
	}
}
