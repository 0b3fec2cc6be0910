using Microsoft.Win32;
using SMCSMicroReceipt;
using Xunit;

// The tests share one process's ProgramData and Mono's registry.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SMCSMicroReceipt.Tests
{
	public class NameTests
	{
		private const string Ports = "SYSTEM\\CurrentControlSet\\Control\\Print\\Monitors\\USB Monitor\\Ports\\";

		[Fact]
		public void NamesThatResolveToNoSettingsFileAreNotFound()
		{
			SMCSMicroReceiptSetting setting = new SMCSMicroReceiptSetting();
			using (RegistryKey key = Registry.LocalMachine.CreateSubKey(Ports + "SMCSTEST"))
			{
				key.SetValue("PortNumber", "SMCS_1");
			}
			try
			{
				foreach (string name in new[] { "", "NoSuchPrinter", "SMCSTEST" })
				{
					SMCSMicroReceiptSetting.SMCSMicroReceiptType type;
					Assert.Equal(SMCSMicroReceiptSetting.SMCSMicroReceiptResult.PRINTER_NAME_NOT_FOUND, setting.GetMicroReceiptType(name, out type));
					Assert.Equal(SMCSMicroReceiptSetting.SMCSMicroReceiptType.DISABLE, type);
				}
			}
			finally
			{
				Registry.LocalMachine.DeleteSubKeyTree(Ports + "SMCSTEST");
			}
		}
	}
}
