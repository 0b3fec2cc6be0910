/*
 * Checks that an empty name, an unknown name and a name known only by a registry port key each
 * give PRINTER_NAME_NOT_FOUND and leave the mode DISABLE.
 */
using Microsoft.Win32;
using Xunit;
using Result = SMCSMicroReceipt.SMCSMicroReceiptSetting.SMCSMicroReceiptResult;
using Type = SMCSMicroReceipt.SMCSMicroReceiptSetting.SMCSMicroReceiptType;

// The tests share one process's ProgramData and Mono's registry.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SMCSMicroReceipt.Tests
{
	public class NameTests
	{
		[Fact]
		public void NamesThatResolveToNoSettingsFileAreNotFound()
		{
			SMCSMicroReceiptSetting setting = new SMCSMicroReceiptSetting();
			// The port key exists, but no settings file is written for it, so the name still finds
			// no file.
			Settings.AddPort(Settings.UsbPorts + "SMCSTEST", "SMCS_1", "RCPT");
			try
			{
				foreach (string name in new[] { "", "NoSuchPrinter", "SMCSTEST" })
				{
					Type type;
					Assert.Equal(Result.PRINTER_NAME_NOT_FOUND, setting.GetMicroReceiptType(name, out type));
					Assert.Equal(Type.DISABLE, type);
				}
			}
			finally
			{
				Registry.LocalMachine.DeleteSubKeyTree(Settings.UsbPorts + "SMCSTEST");
			}
		}
	}
}
