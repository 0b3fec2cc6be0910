/*
 * Tests printers known only by registry port keys. Each settings file sits beside the PrinterInfo
 * folder and is named from the port key and its PortName value. One test sets a mode and reads it
 * back; the other changes the file's content and checks each result.
 */
using System.IO;
using Microsoft.Win32;
using Xunit;
using Result = SMCSMicroReceipt.SMCSMicroReceiptSetting.SMCSMicroReceiptResult;
using Type = SMCSMicroReceipt.SMCSMicroReceiptSetting.SMCSMicroReceiptType;

namespace SMCSMicroReceipt.Tests
{
	// Printers known only by a port key, whose settings file stands beside their PrinterInfo folder.
	public class PortTests
	{
		private readonly SMCSMicroReceiptSetting setting = new SMCSMicroReceiptSetting();

		[Fact]
		public void SetOnLocalPortWritesTheModeThatGetReads()
		{
			string info = Settings.NewPrinterInfo();
			Directory.CreateDirectory(Path.Combine(info, "LPT1~3A"));
			string file = Path.Combine(info, "LPT1~3A~21RCPT");
			File.WriteAllText(file, Settings.Shipped);
			Settings.AddPort(Settings.LocalPorts + "LPT1:", "1", "RCPT");
			try
			{
				Type type;
				Assert.Equal(Result.SUCCESS, this.setting.SetMicroReceiptType("LPT1:", Type.ONLY_QRCODE));
				Assert.Equal(Result.SUCCESS, this.setting.GetMicroReceiptType("LPT1:", out type));
				Assert.Equal(Type.ONLY_QRCODE, type);

				// A refused set leaves the file holding 2, the value written for ONLY_QRCODE.
				Assert.Equal(Result.SETTING_VALUE_IS_INCORRECT, this.setting.SetMicroReceiptType("LPT1:", Type.ONDEMAND_ONLY_QRCODE));
				Assert.Contains("<item name=\"update\">2</item>", File.ReadAllText(file));
			}
			finally
			{
				// Port keys live in the shared registry, not in the test's own folder, so they are
				// removed here.
				Registry.LocalMachine.DeleteSubKeyTree(Settings.LocalPorts + "LPT1:");
			}
		}

		[Fact]
		public void WhatTheSettingsFileHoldsDecidesTheResult()
		{
			string info = Settings.NewPrinterInfo();
			Directory.CreateDirectory(Path.Combine(info, "USB900"));
			Settings.AddPort(Settings.UsbPorts + "USB900", "900", "RCPT900");
			try
			{
				// Renamed attributes, a non-numeric value and the value 5 each give their own
				// result; 5 gives SUCCESS with mode DISABLE.
				Expect(info, Settings.Shipped.Replace("\"name\"", "\"title\""), Result.SMCS_NOT_REGISTERED, Type.DISABLE);
				Expect(info, Settings.Shipped.Replace("\"update\"", "\"other\""), Result.MICRORECEIPT_PARMETER_NOT_FOUND, Type.DISABLE);
				Expect(info, Settings.Shipped.Replace(">0<", ">two<"), Result.MUTEX_ERROR, Type.DISABLE);
				Expect(info, Settings.Shipped.Replace(">0<", ">5<"), Result.SUCCESS, Type.DISABLE);
			}
			finally
			{
				Registry.LocalMachine.DeleteSubKeyTree(Settings.UsbPorts + "USB900");
			}
		}

		/// <summary>
		/// Rewrites the same settings file before each read, so each case sees only its own
		/// content.
		/// </summary>
		private void Expect(string info, string xml, Result result, Type mode)
		{
			File.WriteAllText(Path.Combine(info, "USB900~21RCPT900"), xml);
			Type type;
			Assert.Equal(result, this.setting.GetMicroReceiptType("USB900", out type));
			Assert.Equal(mode, type);
		}
	}
}
