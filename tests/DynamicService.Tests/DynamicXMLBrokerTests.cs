/*
 * Exercises DynamicXMLBroker through the XML text its DescribeSchema and GetConfigSection return,
 * parsing it with LINQ to XML and checking names, types and messages. A Describe helper builds a
 * broker with or without the XMLFilePath setting, and an Items helper flattens child elements into
 * comparable strings. Other tests cover the fixed outcomes of Execute and Extend and the broker's
 * vote as a transaction enlistment.
 */
using System.Data;
using System.IO;
using System.Linq;
using System.Transactions;
using System.Xml.Linq;
using RalmeTia._400BLR.LAB2.DynamicService;
using Xunit;

namespace DynamicService.Tests
{
	public class DynamicXMLBrokerTests
	{
		/// <summary>
		/// Describes the file at the path, or with no XMLFilePath setting when the path is null.
		/// </summary>
		private static (DynamicXMLBroker Broker, XElement Package) Describe(string path)
		{
			DynamicXMLBroker broker = new DynamicXMLBroker();
			if (path != null)
				broker.Service.ServiceConfiguration.Add("XMLFilePath", true, path);
			// The broker is returned along with the XML so tests can check ServicePackage directly
			// as well as its serialized form.
			return (broker, XElement.Parse(broker.DescribeSchema()));
		}

		/// <summary>
		/// Lists the name and the given attribute of each child element of the tag, as "name:value,...".
		/// </summary>
		private static string Items(XElement parent, string tag, string attribute = "SoType")
		{
			// For example, the order object's Property elements give
			// "id:Text,customer:Text,order_Id:Number".
			return string.Join(",", parent.Elements(tag).Select(e => e.Attribute("Name").Value + ":" + e.Attribute(attribute).Value));
		}

		[Fact]
		public void GetConfigSectionDeclaresRequiredEmptyXMLFilePath()
		{
			// Only the first Setting element is checked, so XMLFilePath is expected to come first.
			XElement setting = XElement.Parse(new DynamicXMLBroker().GetConfigSection()).Element("Setting");

			Assert.Equal("XMLFilePath", setting.Attribute("Name").Value);
			Assert.Equal("true", setting.Attribute("Required").Value);
			Assert.Equal("", setting.Attribute("Value").Value);
		}

		[Fact]
		public void DescribeSchemaMakesAServiceObjectOfEachInferredTable()
		{
			string path = Path.GetTempFileName();
			// The repeated nested line elements make DataSet inference produce a second table,
			// line, plus a Number key column order_Id on order that links the two.
			File.WriteAllText(path, "<orders><order><id>1</id><customer>Ann</customer><line><product>Tea</product><qty>2</qty></line><line><product>Cup</product><qty>1</qty></line></order><order><id>2</id><customer>Bo</customer><line><product>Jam</product><qty>3</qty></line></order></orders>");

			var (broker, package) = Describe(path);

			Assert.True(broker.ServicePackage.IsSuccessful);
			XElement service = package.Element("Service");
			Assert.Equal("RalmeTia400BLRDynamicService", service.Attribute("Name").Value);
			Assert.Equal(new[] { "order", "line" }, service.Elements("ServiceObject").Select(o => o.Attribute("Name").Value));
			XElement order = service.Element("ServiceObject");
			// Inferred columns carry no type information, so id and customer are expected as Text,
			// while the generated key is Number.
			Assert.Equal("id:Text,customer:Text,order_Id:Number", Items(order, "Property"));
			Assert.Equal("List order:List,Read order:Read", Items(order, "Method", "Type"));
			foreach (XElement method in order.Elements("Method"))
				Assert.Equal(Items(order, "Property"), Items(method, "ReturnProperty"));
			// The last method, Read, is expected to take only the first column as its parameter.
			Assert.Equal("id:Text", Items(order.Elements("Method").Last(), "Parameter"));
		}

		[Fact]
		public void DescribeSchemaMapsTheColumnTypesOfAnInlineSchema()
		{
			DataTable table = new DataTable("item");
			table.Columns.Add("id", typeof(int));
			table.Columns.Add("name", typeof(string));
			table.Columns.Add("done", typeof(bool));
			table.Columns.Add("due", typeof(System.DateTime));
			string path = Path.GetTempFileName();
			// WriteSchema embeds an inline XSD, so the declared column types survive and can be
			// mapped rather than inferred as text.
			table.WriteXml(path, XmlWriteMode.WriteSchema);

			var (broker, package) = Describe(path);

			Assert.True(broker.ServicePackage.IsSuccessful);
			Assert.Equal("id:Number,name:Text,done:YesNo,due:DateTime", Items(package.Element("Service").Element("ServiceObject"), "Property"));
		}

		[Fact]
		public void DescribeSchemaReportsAMissingSettingOrFile()
		{
			// Null means no setting at all; the other path names a file assumed not to exist.
			foreach (string path in new[] { null, Path.Combine(Path.GetTempPath(), "no-such-file.xml") })
			{
				var (broker, package) = Describe(path);

				Assert.False(broker.ServicePackage.IsSuccessful);
				Assert.Equal("false", package.Attribute("IsSuccessful").Value);
				Assert.Equal("Error", package.Element("Message").Attribute("Severity").Value);
				if (path != null)
					Assert.StartsWith("Error while attempting to DiscoverXMLFileSchema.", package.Element("Message").Value);
			}
		}

		[Fact]
		public void ExecuteSucceedsAndExtendFails()
		{
			DynamicXMLBroker executed = new DynamicXMLBroker();
			executed.Execute();
			Assert.True(executed.ServicePackage.IsSuccessful);
			Assert.Empty(executed.ServicePackage.ServiceMessages);

			DynamicXMLBroker extended = new DynamicXMLBroker();
			extended.Extend();
			Assert.False(extended.ServicePackage.IsSuccessful);
			Assert.Equal("Service Object \"Extend()\" is not implemented.", Assert.Single(extended.ServicePackage.ServiceMessages).Message);
		}

		[Fact]
		public void EnlistedBrokerLetsTheTransactionCommit()
		{
			TransactionStatus status = TransactionStatus.Active;
			// The five-second timeout makes a stalled enlistment abort the transaction instead of
			// hanging the test.
			using (TransactionScope scope = new TransactionScope(TransactionScopeOption.Required, System.TimeSpan.FromSeconds(5)))
			{
				// The handler must be attached before the scope is disposed, because the outcome
				// is reported while Dispose completes the transaction.
				Transaction.Current.TransactionCompleted += (sender, e) => status = e.Transaction.TransactionInformation.Status;
				Transaction.Current.EnlistVolatile(new DynamicXMLBroker(), EnlistmentOptions.None);
				scope.Complete();
			}

			// Committed is reached only if the enlisted broker votes prepared.
			Assert.Equal(TransactionStatus.Committed, status);
		}
	}
}
