using System;
using System.IO;
using Microsoft.Win32;

namespace SMCSMicroReceipt.Tests
{
	// What the tests share: a ProgramData of each test's own, the settings file that ships with
	// the library, and the registry's port keys.
	internal static class Settings
	{
		public const string UsbPorts = "SYSTEM\\CurrentControlSet\\Control\\Print\\Monitors\\USB Monitor\\Ports\\";
		public const string LocalPorts = "SYSTEM\\CurrentControlSet\\Control\\Print\\Monitors\\Local Port\\Ports\\";

		public static readonly string Shipped = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MicroReceiptSetting.xml"));

		// Points ProgramData at a new empty folder and returns its PrinterInfo folder.
		public static string NewPrinterInfo()
		{
			string programData = Path.Combine(Path.GetTempPath(), "smcsmr-" + Guid.NewGuid().ToString("N"));
			Environment.SetEnvironmentVariable("ProgramData", programData);
			return Directory.CreateDirectory(Path.Combine(programData, "DRAVANIX", "PrinterInfo")).FullName;
		}

		public static void AddPort(string key, string portNumber, string portName)
		{
			using (RegistryKey port = Registry.LocalMachine.CreateSubKey(key))
			{
				port.SetValue("PortNumber", portNumber);
				port.SetValue("PortName", portName);
			}
		}
	}
}
