using GST.Business;
using Service;
using System;
using System.Data;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.ServiceModel;
using System.Text;
using System.Xml.Serialization;
using Xunit;

namespace Tests
{
	// Calls the service that start.sh runs; each test's rows are named after its own tag.
	public class DZServiceTests
	{
		private static readonly Random random = new Random();
		private readonly IGST_Bcc_Service service = new ChannelFactory<IGST_Bcc_Service>(new BasicHttpBinding(), "http://127.0.0.1:8080/DZService1").CreateChannel();
		private readonly string tag = Guid.NewGuid().ToString("N");
		private readonly TraceInfo trace = new TraceInfo();

		private string Row(string name, object id = null)
		{
			return "<NewDataSet><Table><id>" + (id ?? random.Next(1000, 1000000000)) + "</id><name>" + tag + name + "</name></Table></NewDataSet>";
		}

		private void Insert(params string[] names)
		{
			foreach (string name in names)
				service.Execute("item_insert", Row(name));
		}

		private DataTable Select()
		{
			DataSet dataset = new DataSet();
			service.SelectData(ref dataset, "item", "item_select", Row("%"));
			return dataset.Tables["item"];
		}

		private string[] Values(string column, params DataTable[] tables)
		{
			return tables.SelectMany(table => table.Rows.Cast<DataRow>()).Select(row => row[column].ToString().Replace(tag, "")).OrderBy(value => value).ToArray();
		}

		private static DataTable Read(string xml, bool deflated = false)
		{
			DataSet dataset = new DataSet();
			dataset.ReadXml(deflated ? new StreamReader(new DeflateStream(new MemoryStream(Convert.FromBase64String(xml)), CompressionMode.Decompress)) : (TextReader)new StringReader(xml));
			return dataset.Tables[0];
		}

		[Fact]
		public void SelectFillsTheNamedTable()
		{
			Insert("a", "b");
			DataSet dataset = new DataSet();
			Assert.Equal(2, service.SelectData(ref dataset, "item", "item_select", Row("%")));
			Assert.Equal(new[] { "a", "b" }, Values("name", dataset.Tables["item"]));
			Assert.Equal(1, service.SelectDataTrace(ref dataset, "other", "item_select", Row("b"), trace));
		}

		[Fact]
		public void SelectSeveralFillsOneDataSet()
		{
			Insert("a", "b");
			DataSet dataset = new DataSet();
			Assert.Equal(1, service.SelectDatas(ref dataset, "item", new[] { "item_select", "item_select" }, new[] { Row("a"), Row("b") }));
			Assert.Equal(new[] { "a", "b" }, Values("name", dataset.Tables["item"]));
			Assert.Equal(1, service.SelectDatasTrace(ref dataset, "item", new[] { "item_select" }, new[] { Row("a") }, trace));
		}

		[Fact]
		public void SelectCompressedGivesDeflatedXml()
		{
			Insert("a");
			Assert.Equal(new[] { "a" }, Values("name", Read(service.SelectDataCompression("item_select", Row("%")), true)));
			Assert.Equal(new[] { "a" }, Values("name", Read(service.SelectDataCompressionTrace("item_select", Row("%"), trace), true)));
		}

		[Fact]
		public void SelectCompressedIntoATableBreaksLines()
		{
			Insert("a");
			string text = service.SelectDataCompressionWithTableTrace("item", "item_select", Row("%"), trace);
			Assert.Contains("\n", text);
			Assert.Equal("item", Read(text, true).TableName);
		}

		[Fact]
		public void SaveRoutesRowsByState()
		{
			Insert("old", "gone");
			DataTable table = Select();
			table.Select("name = '" + tag + "old'")[0]["name"] = tag + "new";
			table.Select("name = '" + tag + "gone'")[0].Delete();
			table.Rows.Add(random.Next(1000, 1000000000).ToString(), tag + "added");
			StringWriter diffGram = new StringWriter();
			new XmlSerializer(typeof(DataSet)).Serialize(diffGram, table.DataSet);
			Assert.Equal(3, service.SaveData("item_insert", "item_delete", "item_update", diffGram.ToString()));
			Assert.Equal(new[] { "added", "new" }, Values("name", Select()));
			Assert.Equal(1, service.SaveDataTrace("item_insert", "item_delete", "item_update", Row("plain"), trace));
		}

		[Fact]
		public void SaveSeveralSavesEachSet()
		{
			Func<string, SaveDataParameterType> set = name => new SaveDataParameterType { InsertSP = "item_insert", DeleteSP = "item_delete", UpdateSP = "item_update", XmlParameter = Row(name) };
			Assert.Equal(2, service.SaveDatas(new[] { set("a"), set("b") }));
			Assert.Equal(1, service.SaveDatasTrace(new[] { set("c") }, trace));
			Assert.Equal(new[] { "a", "b", "c" }, Values("name", Select()));
		}

		[Fact]
		public void ExecuteGivesRowsAffected()
		{
			int id = random.Next(1000, 1000000000);
			Assert.Equal(1, service.Execute("item_insert", Row("a", id)));
			Assert.Equal(1, service.ExecuteTrace("item_update", Row("b", id), trace));
			Assert.Equal(new[] { "b" }, Values("name", Select()));
		}

		[Fact]
		public void ExecuteOutWritesOutputValuesBack()
		{
			string first = Row("a", "");
			string second = Row("b", "");
			Assert.Equal(1, service.ExecuteOut("item_add", ref first));
			Assert.Equal(1, service.ExecuteOutTrace("item_add", ref second, trace));
			Assert.Equal(Values("id", Select()), Values("id", Read(first), Read(second)));
		}

		[Fact]
		public void SaveOutWritesEachRowsOutputValuesBack()
		{
			string first = Row("a", "").Replace("</NewDataSet>", Row("b", "").Substring(12));
			string second = Row("c", "");
			Assert.Equal(2, service.SaveDataOut("item_add", "item_delete", "item_update", ref first));
			Assert.Equal(1, service.SaveDataOutTrace("item_add", "item_delete", "item_update", ref second, trace));
			Assert.Equal(Values("id", Select()), Values("id", Read(first), Read(second)));
		}

		[Fact]
		public void SqlServerErrorsReachTheCallerAsUserMessages()
		{
			string row = Row("a");
			service.Execute("item_insert", row);
			FaultException<UnexpectedServiceFault> duplicate = Assert.Throws<FaultException<UnexpectedServiceFault>>(() => service.Execute("item_insert", row));
			Assert.Equal("중복된 데이터를 입력 할 수 없습니다. 중복된 자료를 확인해 주십시요.", duplicate.Detail.ErrorMessage);
			DataSet dataset = new DataSet();
			FaultException unknown = Assert.ThrowsAny<FaultException>(() => service.SelectData(ref dataset, "item", "no_such_procedure", ""));
			Assert.Equal("SelectData 서비스호출중 에러가 발생하였습니다.[Service]", unknown.Message);
		}

		[Fact]
		public void DecompressReadsLengthAndGZip()
		{
			byte[] text = Encoding.UTF8.GetBytes("압축 " + tag);
			MemoryStream data = new MemoryStream();
			data.Write(BitConverter.GetBytes(text.Length), 0, 4);
			using (GZipStream zip = new GZipStream(data, CompressionMode.Compress, true))
				zip.Write(text, 0, text.Length);
			Assert.Equal("압축 " + tag, new DZService().Decompress(Convert.ToBase64String(data.ToArray())));
		}
	}
}
