using System.Data;
using System.Runtime.Serialization;
using System.ServiceModel;

namespace GST.Business
{
	[ServiceContract]
	public interface IGST_Bcc_Service
	{
		[OperationContract, FaultContract(typeof(UnexpectedServiceFault))]
		string SelectDataCompression(string spName, string parameter);
		[OperationContract, FaultContract(typeof(UnexpectedServiceFault))]
		string SelectDataCompressionTrace(string spName, string parameter, TraceInfo traceInfo);
		[OperationContract, FaultContract(typeof(UnexpectedServiceFault))]
		string SelectDataCompressionWithTableTrace(string tableName, string spName, string parameter, TraceInfo traceInfo);
		[OperationContract, FaultContract(typeof(UnexpectedServiceFault))]
		int SelectData(ref DataSet dataset, string tableName, string spName, string parameter);
		[OperationContract, FaultContract(typeof(UnexpectedServiceFault))]
		int SelectDataTrace(ref DataSet dataset, string tableName, string spName, string parameter, TraceInfo traceInfo);
		[OperationContract, FaultContract(typeof(UnexpectedServiceFault))]
		int SelectDatas(ref DataSet dataset, string tableName, string[] sp, string[] parameter);
		[OperationContract, FaultContract(typeof(UnexpectedServiceFault))]
		int SelectDatasTrace(ref DataSet dataset, string tableName, string[] sp, string[] parameter, TraceInfo traceInfo);
		[OperationContract, FaultContract(typeof(UnexpectedServiceFault))]
		int SaveData(string insertSP, string deleteSP, string updateSP, string parameter);
		[OperationContract, FaultContract(typeof(UnexpectedServiceFault))]
		int SaveDataTrace(string insertSP, string deleteSP, string updateSP, string parameter, TraceInfo traceInfo);
		[OperationContract, FaultContract(typeof(UnexpectedServiceFault))]
		int SaveDatas(SaveDataParameterType[] saveDataParameterType);
		[OperationContract, FaultContract(typeof(UnexpectedServiceFault))]
		int SaveDatasTrace(SaveDataParameterType[] saveDataParameterType, TraceInfo traceInfo);
		[OperationContract, FaultContract(typeof(UnexpectedServiceFault))]
		int Execute(string ExecuteSP, string parameter);
		[OperationContract, FaultContract(typeof(UnexpectedServiceFault))]
		int ExecuteTrace(string ExecuteSP, string parameter, TraceInfo traceInfo);
		[OperationContract, FaultContract(typeof(UnexpectedServiceFault))]
		int ExecuteOut(string ExecuteSP, ref string parameter);
		[OperationContract, FaultContract(typeof(UnexpectedServiceFault))]
		int ExecuteOutTrace(string ExecuteSP, ref string parameter, TraceInfo traceInfo);
		[OperationContract, FaultContract(typeof(UnexpectedServiceFault))]
		int SaveDataOut(string insertSP, string deleteSP, string updateSP, ref string parameter);
		[OperationContract, FaultContract(typeof(UnexpectedServiceFault))]
		int SaveDataOutTrace(string insertSP, string deleteSP, string updateSP, ref string parameter, TraceInfo traceInfo);
	}

	public abstract class GST_Bcc_Service : IGST_Bcc_Service
	{
		public abstract string SelectDataCompression(string spName, string parameter);
		public abstract string SelectDataCompressionTrace(string spName, string parameter, TraceInfo traceInfo);
		public abstract string SelectDataCompressionWithTableTrace(string tableName, string spName, string parameter, TraceInfo traceInfo);
		public abstract int SelectData(ref DataSet dataset, string tableName, string spName, string parameter);
		public abstract int SelectDataTrace(ref DataSet dataset, string tableName, string spName, string parameter, TraceInfo traceInfo);
		public abstract int SelectDatas(ref DataSet dataset, string tableName, string[] sp, string[] parameter);
		public abstract int SelectDatasTrace(ref DataSet dataset, string tableName, string[] sp, string[] parameter, TraceInfo traceInfo);
		public abstract int SaveData(string insertSP, string deleteSP, string updateSP, string parameter);
		public abstract int SaveDataTrace(string insertSP, string deleteSP, string updateSP, string parameter, TraceInfo traceInfo);
		public abstract int SaveDatas(SaveDataParameterType[] saveDataParameterType);
		public abstract int SaveDatasTrace(SaveDataParameterType[] saveDataParameterType, TraceInfo traceInfo);
		public abstract int Execute(string ExecuteSP, string parameter);
		public abstract int ExecuteTrace(string ExecuteSP, string parameter, TraceInfo traceInfo);
		public abstract int ExecuteOut(string ExecuteSP, ref string parameter);
		public abstract int ExecuteOutTrace(string ExecuteSP, ref string parameter, TraceInfo traceInfo);
		public abstract int SaveDataOut(string insertSP, string deleteSP, string updateSP, ref string parameter);
		public abstract int SaveDataOutTrace(string insertSP, string deleteSP, string updateSP, ref string parameter, TraceInfo traceInfo);
	}

	[DataContract]
	public class UnexpectedServiceFault
	{
		[DataMember]
		public string ErrorMessage { get; set; }
	}

	[DataContract]
	public class TraceInfo
	{
	}

	[DataContract]
	public class SaveDataParameterType
	{
		[DataMember]
		public string InsertSP { get; set; }
		[DataMember]
		public string DeleteSP { get; set; }
		[DataMember]
		public string UpdateSP { get; set; }
		[DataMember]
		public string XmlParameter { get; set; }
	}
}
