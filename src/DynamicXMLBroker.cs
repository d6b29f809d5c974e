/*
 * Builds a service schema by reading an XML file, whose path comes from the service configuration,
 * into a DataSet and turning each inferred table into a service object. Each object gets one
 * property per column plus a List method and a Read method keyed on the first column.
 * GetConfigSection declares the path setting, and DescribeSchema stores the type mappings in the
 * configuration before calling DiscoverXMLFileSchema, which reads them back, so that order must
 * hold. Execute reports success without returning data, Extend always reports an error, and the
 * transaction callbacks mark each enlistment done.
 */
using System;
using System.Data;
using System.Transactions;
using SourceCode.SmartObjects.Services.ServiceSDK;
using SourceCode.SmartObjects.Services.ServiceSDK.Objects;
using SourceCode.SmartObjects.Services.ServiceSDK.Types;

namespace RalmeTia._400BLR.LAB2.DynamicService
{
	class DynamicXMLBroker : ServiceAssemblyBase
	{
		/// <summary>
		/// Constructor
		/// </summary>
		public DynamicXMLBroker()
		{ }

		/// <summary>
		/// This method defines the schema for the Service Instance
		/// </summary>
		public override string DescribeSchema()
		{
			try
			{
				// Reads the setting declared in GetConfigSection.
				string strXMLFilePath = Service.ServiceConfiguration["XMLFilePath"].ToString();
				//add type mapping information
				SourceCode.SmartObjects.Services.ServiceSDK.Objects.TypeMappings typeMappings = new SourceCode.SmartObjects.Services.ServiceSDK.Objects.TypeMappings
				{
					{ "Int32", SoType.Number },
					{ "String", SoType.Text },
					{ "Boolean", SoType.YesNo },
					{ "DateTime", SoType.DateTime }
				};
				// Stored under "Type Mappings" so DiscoverXMLFileSchema can fetch it by that key;
				// the keys are short .NET type names, matching DataColumn.DataType.Name.
				Service.ServiceConfiguration.Add("Type Mappings", typeMappings);
				
				// Any discovery failure arrives here wrapped with the original as inner exception,
				// and the catch below turns it into an error message with IsSuccessful false.
				DiscoverXMLFileSchema(strXMLFilePath);

				Service.Name = "RalmeTia400BLRDynamicService";
				Service.MetaData.DisplayName = "RalmeTia 400BLR Custom Service Object (Discovered Schema)";
				Service.MetaData.Description = "This custom Service discovers a XML file and returns the items in the XML file as Service Objects";

				ServicePackage.IsSuccessful = true;
			}
			catch (Exception ex)
			{
				ServicePackage.ServiceMessages.Add(ex.Message, MessageSeverity.Error);
				ServicePackage.IsSuccessful = false;
			}

			// The base result is returned on failure too; the outcome travels in ServicePackage.
			return base.DescribeSchema();
		}

		/// <summary>
		/// This method contains configuration information for the Service Instance.
		/// </summary>
		public override string GetConfigSection()
		{
			try
			{
				// Declares the XMLFilePath setting with an empty default that DescribeSchema later
				// reads.
				Service.ServiceConfiguration.Add("XMLFilePath", true, string.Empty);
			}
			catch (Exception ex)
			{
				ServicePackage.ServiceMessages.Add(ex.Message, MessageSeverity.Error);
			}
			return base.GetConfigSection();
		}

		/// <summary>
		/// This method invokes the code for the Service Instance.
		/// </summary>
		public override void Execute()
		{
			try
			{
				// Nothing is read from the XML file here, so calls to the discovered List and Read
				// methods return no rows.
				ServicePackage.IsSuccessful = true;
			}
			catch (Exception ex)
			{
				ServicePackage.ServiceMessages.Add(ex.Message, MessageSeverity.Error);
				ServicePackage.IsSuccessful = false;
			}
		}

		/// <summary>
		/// This method implements the Extend Instance.
		/// </summary>
		public override void Extend()
		{
			try
			{
				// Thrown only to be caught at once, so the message lands in the service messages
				// and the call is flagged unsuccessful.
				throw new NotImplementedException("Service Object \"Extend()\" is not implemented.");
			}
			catch (Exception ex)
			{
				ServicePackage.ServiceMessages.Add(ex.Message, MessageSeverity.Error);
				ServicePackage.IsSuccessful = false;
			}
		}

		#region Transaction
		/// <summary>
		/// Transaction Commit Method
		/// </summary>
		public override void Commit(System.Transactions.Enlistment enlistment)
		{
			// Done tells the transaction manager this participant needs no further notifications;
			// a null enlistment is ignored.
			if (enlistment != null)
				enlistment.Done();
		}

		/// <summary>
		/// Transaction In-doubt Method
		/// </summary>
		public override void InDoubt(System.Transactions.Enlistment enlistment)
		{
			if (enlistment != null)
				enlistment.Done();
		}

		/// <summary>
		/// Transaction Preparing Method
		/// </summary>
		public override void Prepare(System.Transactions.PreparingEnlistment preparingEnlistment)
		{
			base.Prepare(preparingEnlistment);
		}

		/// <summary>
		/// Transaction Rollback Method
		/// </summary>
		public override void Rollback(System.Transactions.Enlistment enlistment)
		{
			if (enlistment != null)
				enlistment.Done();
		}
		#endregion

		private void DiscoverXMLFileSchema(string xmlFilePath)
		{
			// Read outside the try, so a missing or wrong-typed mapping entry is not wrapped by
			// the catch below.
			SourceCode.SmartObjects.Services.ServiceSDK.Objects.TypeMappings typeMappings = ((SourceCode.SmartObjects.Services.ServiceSDK.Objects.TypeMappings)Service.ServiceConfiguration["Type Mappings"]);
			try
			{
				DataSet dataSetTables = new DataSet("PseudoDataSource");
				// ReadXml infers tables from the XML structure; for example, repeated Employee
				// elements become a table named Employee whose columns come from their child
				// content.
				dataSetTables.ReadXml(xmlFilePath);

				foreach (DataTable dataTable in dataSetTables.Tables)
				{
					SourceCode.SmartObjects.Services.ServiceSDK.Objects.ServiceObject serviceObject = new SourceCode.SmartObjects.Services.ServiceSDK.Objects.ServiceObject(dataTable.TableName);
					serviceObject.MetaData.DisplayName = dataTable.TableName;

					//create all the properties
					foreach (DataColumn dataColumn in dataTable.Columns)
					{
						SourceCode.SmartObjects.Services.ServiceSDK.Objects.Property property = new SourceCode.SmartObjects.Services.ServiceSDK.Objects.Property(dataColumn.ColumnName);
						property.MetaData.DisplayName = dataColumn.ColumnName;
						// For a System.String column, DataType.Name is "String", which maps to
						// SoType.Text; only Int32, String, Boolean and DateTime have entries.
						property.SoType = typeMappings[dataColumn.DataType.Name];
						serviceObject.Properties.Add(property);
					}

					//create a List method
					SourceCode.SmartObjects.Services.ServiceSDK.Objects.Method methodList = new SourceCode.SmartObjects.Services.ServiceSDK.Objects.Method("List " + dataTable.TableName);
					methodList.MetaData.DisplayName = "List " + dataTable.TableName;
					methodList.Type = SourceCode.SmartObjects.Services.ServiceSDK.Types.MethodType.List;

					SourceCode.SmartObjects.Services.ServiceSDK.Objects.ReturnProperties propertiesList = new SourceCode.SmartObjects.Services.ServiceSDK.Objects.ReturnProperties();
					// List returns every column property, in column order.
					foreach (SourceCode.SmartObjects.Services.ServiceSDK.Objects.Property listProperty in serviceObject.Properties)
					{
						propertiesList.Add(listProperty);
					}
					methodList.ReturnProperties = propertiesList;
					serviceObject.Methods.Add(methodList);

					//create a Read method
					SourceCode.SmartObjects.Services.ServiceSDK.Objects.Method methodLoad = new SourceCode.SmartObjects.Services.ServiceSDK.Objects.Method("Read " + dataTable.TableName);
					methodLoad.MetaData.DisplayName = "Read " + dataTable.TableName;
					methodLoad.Type = SourceCode.SmartObjects.Services.ServiceSDK.Types.MethodType.Read;

					SourceCode.SmartObjects.Services.ServiceSDK.Objects.MethodParameter parameterKey = new SourceCode.SmartObjects.Services.ServiceSDK.Objects.MethodParameter();
					// The first column serves as the Read key; a table with no columns makes
					// Columns[0] throw, which the catch below wraps.
					parameterKey.Name = dataTable.Columns[0].ColumnName;
					parameterKey.MetaData.DisplayName = dataTable.Columns[0].ColumnName;
					parameterKey.SoType = typeMappings[dataTable.Columns[0].DataType.Name];
					methodLoad.MethodParameters.Add(parameterKey);

					SourceCode.SmartObjects.Services.ServiceSDK.Objects.ReturnProperties propertiesLoad = new SourceCode.SmartObjects.Services.ServiceSDK.Objects.ReturnProperties();
					foreach (SourceCode.SmartObjects.Services.ServiceSDK.Objects.Property loadProperty in serviceObject.Properties)
					{
						propertiesLoad.Add(loadProperty);
					}
					methodLoad.ReturnProperties = propertiesLoad;
					serviceObject.Methods.Add(methodLoad);
					// Added only after both methods are attached, one service object per table.
					Service.ServiceObjects.Add(serviceObject);
				}
			}
			catch (Exception ex)
			{
				// Keeps the original exception as inner so its stack trace survives;
				// DescribeSchema reports only this message.
				throw new Exception("Error while attempting to DiscoverXMLFileSchema. Error: " + ex.Message, ex);
			}
		}
	}
}
