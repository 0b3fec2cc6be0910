/*
 * Tests two printers that stubs/host registers with CUPS. One keeps its settings file in its
 * driver helper's folder, and one keeps it in the ProgramData PrinterInfo folder. Each test reads
 * the mode, then sets one, and checks the result and which files change.
 */
using System;
using System.IO;
using Microsoft.Win32;
using Xunit;
using Result = SMCSMicroReceipt.SMCSMicroReceiptSetting.SMCSMicroReceiptResult;
using Type = SMCSMicroReceipt.SMCSMicroReceiptSetting.SMCSMicroReceiptType;

namespace SMCSMicroReceipt.Tests
{
	// The queues that stubs/host registers with CUPS: Receipt with the driver SMCSPrint, whose
	// helper names its folder, and Plain with a driver that the library doesn't know.
	public class InstalledPrinterTests
	{
		private readonly SMCSMicroReceiptSetting setting = new SMCSMicroReceiptSetting();

		[Fact]
		public void DriverPrinterReadsTheHelpersFileAndSetsThePrintServicesCopy()
		{
			// Gives the test a fresh ProgramData, so the print service copy checked below can only
			// come from this test's own set.
			Settings.NewPrinterInfo();
			string helper;
			using (RegistryKey key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\DRAVANIX\\SMCSMicroReceipt\\Environment"))
			{
				helper = (string)key.GetValue("Path");
			}
			string driverFile = Path.Combine(helper, "Receipt", "MicroReceiptSetting.xml");
			string before = File.ReadAllText(driverFile);
			// The driver's file lies outside the temporary ProgramData, so it is overwritten here
			// and restored in finally.
			File.WriteAllText(driverFile, Settings.Shipped.Replace(">0<", ">1<"));
			try
			{
				Type type;
				Assert.Equal(Result.SUCCESS, this.setting.GetMicroReceiptType("Receipt", out type));
				Assert.Equal(Type.INFORMATION_WITH_QRCODE, type);

				Assert.Equal(Result.SUCCESS, this.setting.SetMicroReceiptType("Receipt", Type.ONDEMAND_ONLY_QRCODE));
				string copy = Path.Combine(Environment.GetEnvironmentVariable("ProgramData"), "SMCS Micro Receipt Print Service", "Receipt", "MicroReceiptSetting.xml");
				// The set writes the new value 4 into the copy, while the driver's file keeps 1.
				Assert.Contains("<item name=\"update\">4</item>", File.ReadAllText(copy));
				Assert.Contains("<item name=\"update\">1</item>", File.ReadAllText(driverFile));
			}
			finally
			{
				File.WriteAllText(driverFile, before);
			}
		}

		[Fact]
		public void PrinterWithAnotherDriverUsesItsPrinterInfoFile()
		{
			string info = Settings.NewPrinterInfo();
			Directory.CreateDirectory(Path.Combine(info, "Plain"));
			File.WriteAllText(Path.Combine(info, "Plain{DefaultCharacteristicsFile}"), Settings.Shipped.Replace(">0<", ">2<"));
			Type type;
			Assert.Equal(Result.SUCCESS, this.setting.GetMicroReceiptType("Plain", out type));
			Assert.Equal(Type.ONLY_QRCODE, type);
			// This printer refuses a mode that Receipt accepts.
			Assert.Equal(Result.SETTING_VALUE_IS_INCORRECT, this.setting.SetMicroReceiptType("Plain", Type.ONDEMAND_ONLY_QRCODE));
		}
	}
}
