// Stand-in for the service host that loads the broker. It runs each of the broker's jobs on a new
// broker and prints what a host reads.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Transactions;
using SourceCode.SmartObjects.Services.ServiceSDK;

namespace ServiceHost
{
	class Program
	{
		/// <summary>
		/// Loads the broker's assembly and runs its jobs; the first argument is the XMLFilePath setting.
		/// </summary>
		static void Main(string[] args)
		{
			Type brokerType = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "DynamicService.dll")).GetTypes().First(t => t.IsSubclassOf(typeof(ServiceAssemblyBase)));
			Func<ServiceAssemblyBase> newBroker = () => (ServiceAssemblyBase)Activator.CreateInstance(brokerType);

			Console.WriteLine(newBroker().GetConfigSection());

			ServiceAssemblyBase broker = newBroker();
			if (args.Length > 0)
				broker.Service.ServiceConfiguration.Add("XMLFilePath", true, args[0]);
			Console.WriteLine(broker.DescribeSchema());

			broker = newBroker();
			TransactionStatus status = TransactionStatus.Active;
			using (TransactionScope scope = new TransactionScope(TransactionScopeOption.Required, TimeSpan.FromSeconds(5)))
			{
				Transaction.Current.TransactionCompleted += (sender, e) => status = e.Transaction.TransactionInformation.Status;
				Transaction.Current.EnlistVolatile(broker, EnlistmentOptions.None);
				broker.Execute();
				scope.Complete();
			}
			Print("Execute", broker);
			Console.WriteLine("Transaction: " + status);

			broker = newBroker();
			broker.Extend();
			Print("Extend", broker);
		}

		static void Print(string job, ServiceAssemblyBase broker)
		{
			Console.WriteLine(job + ": IsSuccessful " + broker.ServicePackage.IsSuccessful);
			foreach (ServiceMessage message in broker.ServicePackage.ServiceMessages)
				Console.WriteLine(message.Severity + ": " + message.Message);
		}
	}
}
