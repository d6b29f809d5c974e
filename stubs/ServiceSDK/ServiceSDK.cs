// Stand-in for the service SDK that the broker is written against, which no package registry serves.
// It holds only the members that the broker calls. DescribeSchema and GetConfigSection write the
// package and the settings as XML text, which is what a host reads.
using System.Collections.Generic;
using System.Linq;
using System.Transactions;
using System.Xml.Linq;
using SourceCode.SmartObjects.Services.ServiceSDK.Objects;
using SourceCode.SmartObjects.Services.ServiceSDK.Types;

namespace SourceCode.SmartObjects.Services.ServiceSDK
{
	/// <summary>
	/// Base of a broker. A host enlists it in a transaction as an IEnlistmentNotification.
	/// </summary>
	public abstract class ServiceAssemblyBase : IEnlistmentNotification
	{
		public Service Service { get; } = new();
		public ServicePackage ServicePackage { get; } = new();

		/// <summary>
		/// Returns the package as XML: its outcome, its messages and the service described.
		/// </summary>
		public virtual string DescribeSchema()
		{
			return new XElement("ServicePackage",
				new XAttribute("IsSuccessful", ServicePackage.IsSuccessful),
				ServicePackage.ServiceMessages.Select(m => new XElement("Message", new XAttribute("Severity", m.Severity), m.Message)),
				Describe("Service", Service.Name, Service.MetaData,
					Service.ServiceObjects.Select(o => Describe("ServiceObject", o.Name, o.MetaData,
						o.Properties.Select(p => Describe("Property", p)),
						o.Methods.Select(m => Describe("Method", m.Name, m.MetaData,
							new XAttribute("Type", m.Type),
							m.MethodParameters.Select(p => Describe("Parameter", p)),
							m.ReturnProperties.Select(p => Describe("ReturnProperty", p)))))))).ToString();
		}

		/// <summary>
		/// Returns the settings as XML: each one's name, whether it is required, and its value.
		/// </summary>
		public virtual string GetConfigSection()
		{
			return new XElement("ServiceConfiguration",
				Service.ServiceConfiguration.Settings.Select(s => new XElement("Setting",
					new XAttribute("Name", s.Key), new XAttribute("Required", s.Value.Required), new XAttribute("Value", s.Value.Value ?? string.Empty)))).ToString();
		}

		public abstract void Execute();
		public abstract void Extend();
		public abstract void Commit(Enlistment enlistment);
		public abstract void InDoubt(Enlistment enlistment);
		public abstract void Rollback(Enlistment enlistment);

		/// <summary>
		/// Votes prepared: a broker that holds no state has nothing that could fail to commit.
		/// </summary>
		public virtual void Prepare(PreparingEnlistment preparingEnlistment)
		{
			preparingEnlistment.Prepared();
		}

		private static XElement Describe(string tag, Property property)
		{
			return Describe(tag, property.Name, property.MetaData, new XAttribute("SoType", property.SoType));
		}

		private static XElement Describe(string tag, string name, MetaData metaData, params object[] content)
		{
			return new XElement(tag, new XAttribute("Name", name ?? string.Empty),
				new XAttribute("DisplayName", metaData.DisplayName ?? string.Empty),
				new XAttribute("Description", metaData.Description ?? string.Empty), content);
		}
	}

	public class Service
	{
		public string Name { get; set; }
		public MetaData MetaData { get; } = new();
		public ServiceConfiguration ServiceConfiguration { get; } = new();
		public List<ServiceObject> ServiceObjects { get; } = new();
	}

	/// <summary>
	/// The service's settings by name. Reading a setting that is absent gives null.
	/// </summary>
	public class ServiceConfiguration
	{
		internal Dictionary<string, (bool Required, object Value)> Settings { get; } = new();

		public object this[string name] => Settings.TryGetValue(name, out var setting) ? setting.Value : null;

		public void Add(string name, bool required, object value)
		{
			Settings[name] = (required, value);
		}

		public void Add(string name, object value)
		{
			Add(name, false, value);
		}
	}

	public class ServicePackage
	{
		public bool IsSuccessful { get; set; }
		public ServiceMessages ServiceMessages { get; } = new();
	}

	public record ServiceMessage(string Message, MessageSeverity Severity);

	public class ServiceMessages : List<ServiceMessage>
	{
		public void Add(string message, MessageSeverity severity)
		{
			Add(new ServiceMessage(message, severity));
		}
	}

	public enum MessageSeverity
	{
		Error
	}
}

namespace SourceCode.SmartObjects.Services.ServiceSDK.Objects
{
	/// <summary>
	/// Maps a column's short CLR type name to a service type. An unmapped name throws.
	/// </summary>
	public class TypeMappings : Dictionary<string, SoType>
	{
	}

	public class MetaData
	{
		public string DisplayName { get; set; }
		public string Description { get; set; }
	}

	public class ServiceObject
	{
		public ServiceObject(string name)
		{
			Name = name;
		}

		public string Name { get; }
		public MetaData MetaData { get; } = new();
		public List<Property> Properties { get; } = new();
		public List<Method> Methods { get; } = new();
	}

	public class Property
	{
		public Property(string name)
		{
			Name = name;
		}

		public string Name { get; set; }
		public MetaData MetaData { get; } = new();
		public SoType SoType { get; set; }
	}

	public class MethodParameter : Property
	{
		public MethodParameter() : base(null)
		{
		}
	}

	public class ReturnProperties : List<Property>
	{
	}

	public class Method
	{
		public Method(string name)
		{
			Name = name;
		}

		public string Name { get; }
		public MetaData MetaData { get; } = new();
		public MethodType Type { get; set; }
		public List<MethodParameter> MethodParameters { get; } = new();
		public ReturnProperties ReturnProperties { get; set; } = new();
	}
}

namespace SourceCode.SmartObjects.Services.ServiceSDK.Types
{
	public enum SoType
	{
		Number,
		Text,
		YesNo,
		DateTime
	}

	public enum MethodType
	{
		List,
		Read
	}
}
