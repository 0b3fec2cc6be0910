/*
 * Reads and writes a receipt-mode number kept in a per-printer XML settings file. A printer can be
 * found either in the installed-printer list or only as a port registry key. Both public methods
 * take a machine-wide named mutex, resolve the file through RegistryCheck, and then read it with
 * Analysis or write it with UpdateXML. Any exception inside the locked section is reported as
 * MUTEX_ERROR. SetMicroReceiptType writes the number, leaves the mutex, and then calls
 * GetMicroReceiptType again and again until the value read back matches or a time limit on those
 * reads runs out. A helper DLL export and winspool calls supply the product folder and the driver
 * name.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing.Printing;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Xml;
using Microsoft.Win32;

namespace SMCSMicroReceipt
{
	public class SMCSMicroReceiptSetting
	{
		/// <summary>
		/// Returns the mode stored under the update item. type stays DISABLE unless a numeric value
		/// from 1 to 4 is read. For example, the text "2" converts to 2 and gives ONLY_QRCODE, and
		/// "0" or "7" give DISABLE. Non-numeric text makes Convert.ToInt32 throw, which the catch
		/// turns into MUTEX_ERROR.
		/// </summary>
		public SMCSMicroReceiptSetting.SMCSMicroReceiptResult GetMicroReceiptType(string printerName, out SMCSMicroReceiptSetting.SMCSMicroReceiptType type)
		{
			string xmlPath;
			string value;
			string backupPath;
			bool active;
			bool register;
			SMCSMicroReceiptSetting.SMCSMicroReceiptResult result;
			type = SMCSMicroReceiptSetting.SMCSMicroReceiptType.DISABLE;
			// A mutex in the Global namespace is shared by every process on the machine that uses
			// the same name, so reads and writes of the settings files do not overlap. Granting
			// full control to the world SID lets processes running under other accounts open it
			// too.
			using (Mutex mutex = new Mutex(false, "Global\\SMCSMicroReceipt"))
			{
				MutexAccessRule rule = new MutexAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null), MutexRights.FullControl, AccessControlType.Allow);
				MutexSecurity mutexSecurity = new MutexSecurity();
				mutexSecurity.AddAccessRule(rule);
				mutex.SetAccessControl(mutexSecurity);
				bool locked = false;
				try
				{
					// Waits at most 3 seconds. locked records ownership, so the finally releases
					// only a mutex this call holds.
					locked = mutex.WaitOne(3000, false);
					if (!locked)
					{
						result = SMCSMicroReceiptSetting.SMCSMicroReceiptResult.TIMEOUT;
					}
					else
					{
						// Reads xmlPath, the file RegistryCheck resolved, not the copy at
						// backupPath.
						result = this.RegistryCheck(printerName, out xmlPath, out backupPath, out active, out register);
						if (result == SMCSMicroReceiptSetting.SMCSMicroReceiptResult.SUCCESS)
						{
							value = this.Analysis(xmlPath, "smcsmr/update");
							if (value == null)
							{
								result = SMCSMicroReceiptSetting.SMCSMicroReceiptResult.MICRORECEIPT_PARMETER_NOT_FOUND;
							}
							else
							{
								switch (Convert.ToInt32(value))
								{
								case 1:
									type = SMCSMicroReceiptSetting.SMCSMicroReceiptType.INFORMATION_WITH_QRCODE;
									break;
								case 2:
									type = SMCSMicroReceiptSetting.SMCSMicroReceiptType.ONLY_QRCODE;
									break;
								case 3:
									type = SMCSMicroReceiptSetting.SMCSMicroReceiptType.ONDEMAND_INFORMATION_WITH_QRCODE;
									break;
								case 4:
									type = SMCSMicroReceiptSetting.SMCSMicroReceiptType.ONDEMAND_ONLY_QRCODE;
									break;
								default:
									type = SMCSMicroReceiptSetting.SMCSMicroReceiptType.DISABLE;
									break;
								}
							}
						}
					}
				}
				catch (Exception)
				{
					// Every exception in the locked section, including missing files, XML errors
					// and an AbandonedMutexException from WaitOne, ends up as this one result.
					result = SMCSMicroReceiptSetting.SMCSMicroReceiptResult.MUTEX_ERROR;
				}
				finally
				{
					if (locked)
					{
						mutex.ReleaseMutex();
					}
				}
			}
			return result;
		}

		/// <summary>
		/// Writes (int)type as text, so the stored number follows the enum order that
		/// GetMicroReceiptType maps back. ONLY_QRCODE is written as "2" and read back as
		/// ONLY_QRCODE, and DISABLE is written as "0".
		/// </summary>
		public SMCSMicroReceiptSetting.SMCSMicroReceiptResult SetMicroReceiptType(string printerName, SMCSMicroReceiptSetting.SMCSMicroReceiptType type)
		{
			string xmlPath = "";
			string backupPath = "";
			bool active = false;
			bool register = false;
			SMCSMicroReceiptSetting.SMCSMicroReceiptResult result;
			using (Mutex mutex = new Mutex(false, "Global\\SMCSMicroReceipt"))
			{
				MutexAccessRule rule = new MutexAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null), MutexRights.FullControl, AccessControlType.Allow);
				MutexSecurity mutexSecurity = new MutexSecurity();
				mutexSecurity.AddAccessRule(rule);
				mutex.SetAccessControl(mutexSecurity);
				bool locked = false;
				try
				{
					locked = mutex.WaitOne(3000, false);
					if (!locked)
					{
						result = SMCSMicroReceiptSetting.SMCSMicroReceiptResult.TIMEOUT;
					}
					else
					{
						result = this.RegistryCheck(printerName, out xmlPath, out backupPath, out active, out register);
						if (result == SMCSMicroReceiptSetting.SMCSMicroReceiptResult.SUCCESS)
						{
							switch (type)
							{
							// The on-demand modes need active or register to be true.
							// RegistryCheck sets active true only for a known driver with a helper
							// DLL, and sets register true only together with a
							// PRINTER_NAME_NOT_FOUND result. So after a SUCCESS check, only the
							// known-driver path accepts these modes.
							case SMCSMicroReceiptSetting.SMCSMicroReceiptType.ONDEMAND_INFORMATION_WITH_QRCODE:
							case SMCSMicroReceiptSetting.SMCSMicroReceiptType.ONDEMAND_ONLY_QRCODE:
								if (!active && !register)
								{
									result = SMCSMicroReceiptSetting.SMCSMicroReceiptResult.SETTING_VALUE_IS_INCORRECT;
								}
								break;
							}
							// Types outside the on-demand pair fall through the switch with result
							// still SUCCESS.
							if (result != SMCSMicroReceiptSetting.SMCSMicroReceiptResult.SETTING_VALUE_IS_INCORRECT)
							{
								if (!xmlPath.Contains("F:\\_ESC-Win-COM\\ManageXml\\output\\default.xml") && xmlPath != backupPath)
								{
									// The setting is written to the copy at backupPath, never to
									// xmlPath. For the registry-port and PrinterInfo paths both
									// point to the same file, so nothing is copied and the file
									// is edited in place.
									File.Copy(xmlPath, backupPath, true);
								}
								result = this.UpdateXML(backupPath, "update", ((int)type).ToString());
							}
						}
					}
				}
				catch (Exception)
				{
					result = SMCSMicroReceiptSetting.SMCSMicroReceiptResult.MUTEX_ERROR;
				}
				finally
				{
					if (locked)
					{
						mutex.ReleaseMutex();
					}
				}
			}
			// Verification runs outside the using block because each GetMicroReceiptType call
			// takes and releases the mutex on its own.
			if (result == SMCSMicroReceiptSetting.SMCSMicroReceiptResult.SUCCESS)
			{
				Stopwatch stopwatch = new Stopwatch();
				// The stopwatch runs only while a read is in progress, so the limit counts read
				// time, including each read's wait of up to 3 seconds for the mutex. A failed read
				// or a different value retries at once, with no pause in between.
				for (;;)
				{
					SMCSMicroReceiptSetting.SMCSMicroReceiptType readType;
					stopwatch.Start();
					result = this.GetMicroReceiptType(printerName, out readType);
					stopwatch.Stop();
					if (result != SMCSMicroReceiptSetting.SMCSMicroReceiptResult.SUCCESS || readType != type)
					{
						if (stopwatch.Elapsed.Seconds > 6)
						{
							break;
						}
						continue;
					}
					result = SMCSMicroReceiptSetting.SMCSMicroReceiptResult.SUCCESS;
					break;
				}
			}
			return result;
		}

		/// <summary>
		/// Resolves the settings file in three ways. A printer installed under a known driver asks
		/// the driver's helper DLL for its folder. An installed printer with an unknown driver
		/// looks under ProgramData\DRAVANIX\PrinterInfo. A name that exists only as a port registry
		/// key uses the PrinterInfo folder plus the port name. The out values are always assigned
		/// on every path.
		/// </summary>
		private SMCSMicroReceiptSetting.SMCSMicroReceiptResult RegistryCheck(string printerName, out string xmlPath, out string backupPath, out bool active, out bool register)
		{
			SMCSMicroReceiptSetting.SMCSMicroReceiptResult result;
			if (printerName == string.Empty)
			{
				xmlPath = "";
				backupPath = "";
				active = false;
				register = false;
				result = SMCSMicroReceiptSetting.SMCSMicroReceiptResult.PRINTER_NAME_NOT_FOUND;
			}
			else if (this.NormalPrinterCheck(printerName))
			{
				string filename = "";
				string driverName;
				if (this.NormalActiveCheck(printerName, out filename, out driverName))
				{
					// GetProductPath returns an empty string on any failure, which leaves xmlPath
					// as just the backslash and file name.
					string productPath = this.GetProductPath(printerName, filename, driverName);
					xmlPath = productPath + "\\MicroReceiptSetting.xml";
					backupPath = "";
					active = true;
					register = false;
					if (this.XMLCheck(xmlPath))
					{
						// The writable copy goes under ProgramData in a folder named after the
						// unescaped printer name. CreateDirectory does nothing when the folder
						// already exists.
						string backupFolder = Environment.GetEnvironmentVariable("ProgramData") + "\\SMCS Micro Receipt Print Service\\" + printerName;
						Directory.CreateDirectory(backupFolder);
						backupPath = backupFolder + "\\MicroReceiptSetting.xml";
						result = SMCSMicroReceiptSetting.SMCSMicroReceiptResult.SUCCESS;
					}
					else
					{
						result = SMCSMicroReceiptSetting.SMCSMicroReceiptResult.SMCS_NOT_REGISTERED;
					}
				}
				else
				{
					// Escapes characters that are not allowed in file names as a tilde plus the
					// character's hex code, backslash first. For example "a/b:c" becomes
					// "a~2Fb~3Ac". A tilde already in the name is left as it is.
					printerName = printerName.Replace("\\", "~5C");
					printerName = printerName.Replace("%", "~25");
					printerName = printerName.Replace("/", "~2F");
					printerName = printerName.Replace(":", "~3A");
					printerName = printerName.Replace("*", "~2A");
					printerName = printerName.Replace("?", "~3F");
					printerName = printerName.Replace("\"", "~22");
					printerName = printerName.Replace("<", "~3C");
					printerName = printerName.Replace(">", "~3E");
					string printerInfoPath = Environment.GetEnvironmentVariable("ProgramData") + "\\DRAVANIX\\PrinterInfo\\" + printerName;
					active = false;
					register = false;
					if (Directory.Exists(printerInfoPath))
					{
						// driverName is set here when GetPrinterInfo succeeded with an unknown
						// driver, and is empty when it failed, which selects the default
						// characteristics name.
						string characteristicsName = this.CharacteristicsName(driverName);
						xmlPath = printerInfoPath + characteristicsName;
						backupPath = printerInfoPath + characteristicsName;
						if (File.Exists(xmlPath))
						{
							if (this.XMLCheck(xmlPath))
							{
								result = SMCSMicroReceiptSetting.SMCSMicroReceiptResult.SUCCESS;
							}
							else
							{
								result = SMCSMicroReceiptSetting.SMCSMicroReceiptResult.SMCS_NOT_REGISTERED;
							}
						}
						else
						{
							result = SMCSMicroReceiptSetting.SMCSMicroReceiptResult.SMCS_NOT_REGISTERED;
						}
					}
					else
					{
						xmlPath = "";
						backupPath = "";
						result = SMCSMicroReceiptSetting.SMCSMicroReceiptResult.SMCS_NOT_REGISTERED;
					}
				}
			}
			else if (this.LegacyPrinterCheck(printerName))
			{
				// A port whose PortNumber value starts with SMCS_ is reported as
				// PRINTER_NAME_NOT_FOUND, with register set.
				if (this.LegacyActiveCheck(printerName))
				{
					result = SMCSMicroReceiptSetting.SMCSMicroReceiptResult.PRINTER_NAME_NOT_FOUND;
					xmlPath = "";
					backupPath = "";
					active = false;
					register = true;
				}
				else
				{
					// The unescaped name is kept because the port registry key is looked up by it,
					// while the folder uses the escaped form.
					string portKeyName = printerName;
					printerName = printerName.Replace("\\", "~5C");
					printerName = printerName.Replace("%", "~25");
					printerName = printerName.Replace("/", "~2F");
					printerName = printerName.Replace(":", "~3A");
					printerName = printerName.Replace("*", "~2A");
					printerName = printerName.Replace("?", "~3F");
					printerName = printerName.Replace("\"", "~22");
					printerName = printerName.Replace("<", "~3C");
					printerName = printerName.Replace(">", "~3E");
					string printerInfoPath = Environment.GetEnvironmentVariable("ProgramData") + "\\DRAVANIX\\PrinterInfo\\" + printerName;
					active = false;
					register = false;
					if (Directory.Exists(printerInfoPath))
					{
						string portName = this.PortName(portKeyName);
						// The file path is the escaped folder path followed directly by ~21 and
						// the PortName registry value, joined into one string.
						xmlPath = printerInfoPath + "~21" + portName;
						backupPath = printerInfoPath + "~21" + portName;
						if (File.Exists(xmlPath))
						{
							if (this.XMLCheck(xmlPath))
							{
								result = SMCSMicroReceiptSetting.SMCSMicroReceiptResult.SUCCESS;
							}
							else
							{
								result = SMCSMicroReceiptSetting.SMCSMicroReceiptResult.SMCS_NOT_REGISTERED;
							}
						}
						else
						{
							result = SMCSMicroReceiptSetting.SMCSMicroReceiptResult.SMCS_NOT_REGISTERED;
						}
					}
					else
					{
						xmlPath = "";
						backupPath = "";
						result = SMCSMicroReceiptSetting.SMCSMicroReceiptResult.SMCS_NOT_REGISTERED;
					}
				}
			}
			else
			{
				xmlPath = "";
				backupPath = "";
				active = false;
				register = false;
				result = SMCSMicroReceiptSetting.SMCSMicroReceiptResult.PRINTER_NAME_NOT_FOUND;
			}
			return result;
		}

		/// <summary>
		/// Looks for an exact, case-sensitive match in the spooler's installed-printer list. A
		/// Win32Exception while enumerating counts as not installed.
		/// </summary>
		private bool NormalPrinterCheck(string printerName)
		{
			bool result = false;
			try
			{
				foreach (string installedPrinter in PrinterSettings.InstalledPrinters)
				{
					if (installedPrinter.Equals(printerName, StringComparison.Ordinal))
					{
						result = true;
						break;
					}
				}
			}
			catch (Win32Exception)
			{
				result = false;
			}
			return result;
		}

		/// <summary>
		/// Maps the spooler's driver name to the helper DLL name that GetProductPath loads. The
		/// switch is case-sensitive, so only these exact spellings qualify. driverName is still
		/// returned for unknown drivers so RegistryCheck can pick a characteristics file.
		/// </summary>
		private bool NormalActiveCheck(string printerName, out string filename, out string driverName)
		{
			bool result = true;
			try
			{
				SMCSMicroReceiptSetting.PRINTER_INFO_2 printerInfo = SMCSMicroReceiptSetting.GetPrinterInfo(printerName);
				driverName = printerInfo.pDriverName;
			}
			catch (Exception)
			{
				filename = "";
				driverName = "";
				return false;
			}
			switch (driverName)
			{
			case "SMCSPrint.dll":
			case "SS2PRINT6.DLL":
			case "SMCSPrint":
			case "EPUD_SC601.DLL":
				filename = "SMCSMicroReceipt.dll";
				break;
			case "EPUD_SC602.DLL":
			case "EPUD_SC603.DLL":
			case "EPUD_SC604.DLL":
			case "EPUD_SC605.DLL":
				filename = "EPUDMR.dll";
				break;
			case "FEVP_SC1000V.dll":
				filename = "SMCSMRFSC.dll";
				break;
			default:
				filename = "";
				result = false;
				break;
			}
			return result;
		}

		/// <summary>
		/// Returns true when some child of the smcsmr root has an attribute whose value is "name"
		/// and has non-empty text. Load throws for a missing or malformed file, so the public
		/// callers see MUTEX_ERROR rather than false.
		/// </summary>
		private bool XMLCheck(string xmlPath)
		{
			bool result = false;
			XmlDocument xmlDocument = new XmlDocument();
			// A null XmlResolver stops the document from fetching external entities or DTDs.
			xmlDocument.XmlResolver = null;
			xmlDocument.Load(xmlPath);
			XmlNode root = xmlDocument.SelectSingleNode("smcsmr");
			if (root != null)
			{
				foreach (XmlNode item in root.ChildNodes)
				{
					foreach (XmlNode attribute in item.Attributes)
					{
						if (attribute.InnerText == "name")
						{
							if (item.InnerText.Length != 0)
							{
								result = true;
							}
						}
					}
				}
			}
			return result;
		}

		/// <summary>
		/// Sets the text of every child of smcsmr that carries an attribute valued as `attributeValue`,
		/// and saves only when at least one was found, so a miss leaves the file untouched.
		/// </summary>
		private SMCSMicroReceiptSetting.SMCSMicroReceiptResult UpdateXML(string xmlPath, string attributeValue, string value)
		{
			SMCSMicroReceiptSetting.SMCSMicroReceiptResult result = SMCSMicroReceiptSetting.SMCSMicroReceiptResult.MICRORECEIPT_PARMETER_NOT_FOUND;
			XmlDocument xmlDocument = new XmlDocument();
			xmlDocument.XmlResolver = null;
			xmlDocument.Load(xmlPath);
			XmlNode root = xmlDocument.SelectSingleNode("smcsmr");
			if (root == null)
			{
				result = SMCSMicroReceiptSetting.SMCSMicroReceiptResult.SMCS_NOT_REGISTERED;
			}
			else
			{
				foreach (XmlNode item in root.ChildNodes)
				{
					foreach (XmlNode attribute in item.Attributes)
					{
						if (attribute.InnerText == attributeValue)
						{
							item.InnerText = value;
							result = SMCSMicroReceiptSetting.SMCSMicroReceiptResult.SUCCESS;
						}
					}
				}
				if (result == SMCSMicroReceiptSetting.SMCSMicroReceiptResult.SUCCESS)
				{
					xmlDocument.Save(xmlPath);
				}
			}
			return result;
		}

		/// <summary>
		/// Any exception while opening or parsing the file is swallowed and yields null, which
		/// GetMicroReceiptType reports as MICRORECEIPT_PARMETER_NOT_FOUND.
		/// </summary>
		private string Analysis(string xmlPath, string itemPath)
		{
			string result = null;
			try
			{
				using (XmlTextReader xmlTextReader = new XmlTextReader(xmlPath))
				{
					xmlTextReader.XmlResolver = null;
					result = this.XmlAnalysis(xmlTextReader, "", itemPath);
				}
			}
			catch
			{
			}
			return result;
		}

		/// <summary>
		/// Recursive scan that builds a path from element names plus the name attribute, e.g.
		/// &lt;smcsmr&gt;&lt;item name="update"&gt;1 matches "smcsmr/update". The match is
		/// case-insensitive, and the element's text is returned. Returning on EndElement makes each
		/// recursion level cover one element's children; an empty element has none, so it is not entered.
		/// </summary>
		private string XmlAnalysis(XmlTextReader xml, string path, string itemPath)
		{
			while (xml.Read())
			{
				if (xml.NodeType == XmlNodeType.Element)
				{
					if (xml.HasAttributes)
					{
						for (int i = 0; i < xml.AttributeCount; i++)
						{
							xml.MoveToAttribute(i);
							// The extra Read moves the reader past the element to its first child,
							// whose Value is the item text. The && order makes it run only for a
							// matching name.
							if (xml.Name.ToLower() == "name" && (path + xml.Value).ToLower() == itemPath.ToLower() && xml.Read())
							{
								return xml.Value;
							}
						}
						// Moves the reader back from the attributes to the element, so
						// IsEmptyElement and LocalName below describe the element.
						xml.MoveToElement();
					}
					string found = xml.IsEmptyElement ? null : this.XmlAnalysis(xml, path + xml.LocalName + "/", itemPath);
					if (found != null)
					{
						return found;
					}
				}
				else
				{
					if (xml.NodeType == XmlNodeType.EndElement)
					{
						break;
					}
				}
			}
			return null;
		}

		/// <summary>
		/// Chooses the characteristics file name from the driver name's prefix, checking the first
		/// prefix before the second. Any other name, including an empty one, gets the default.
		/// RegistryCheck appends the result to the folder path as it is.
		/// </summary>
		private string CharacteristicsName(string driverName)
		{
			string result = "{DefaultCharacteristicsFile}";
			if (driverName.StartsWith("{DriverPrefix1}"))
			{
				result = "{CharacteristicsFile1}";
			}
			else if (driverName.StartsWith("{DriverPrefix2}"))
			{
				result = "{CharacteristicsFile2}";
			}
			else
			{
				result = "{DefaultCharacteristicsFile}";
			}
			return result;
		}

		/// <summary>
		/// Asks the helper DLL's PathInfo export for the printer's product folder. The Path
		/// registry value is used as a prefix without adding a separator. Any failure, such as a
		/// missing key, DLL or export, is swallowed and gives an empty string.
		/// </summary>
		private string GetProductPath(string printerName, string filename, string driverName)
		{
			string libraryPath = "";
			string productPath = "";
			uint length = 0U;
			try
			{
				using (RegistryKey registryKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\DRAVANIX\\SMCSMicroReceipt\\Environment"))
				{
					libraryPath = (string)registryKey.GetValue("Path");
				}
				libraryPath += filename;
				IntPtr module = SMCSMicroReceiptSetting.LoadLibraryA(libraryPath);
				IntPtr procAddress = SMCSMicroReceiptSetting.GetProcAddress(module, "PathInfo");
				SMCSMicroReceiptSetting.PathInfoDelegate pathInfo = (SMCSMicroReceiptSetting.PathInfoDelegate)Marshal.GetDelegateForFunctionPointer(procAddress, typeof(SMCSMicroReceiptSetting.PathInfoDelegate));
				// Called twice in the usual way: first with no buffer to learn the required
				// length, then with a buffer of that size. The length includes the terminator,
				// hence Length = length - 1.
				pathInfo(printerName, null, 0U, out length);
				StringBuilder stringBuilder = new StringBuilder();
				stringBuilder.Capacity = (int)length;
				stringBuilder.Length = (int)length - 1;
				pathInfo(printerName, stringBuilder, length, out length);
				productPath = stringBuilder.ToString();
				SMCSMicroReceiptSetting.FreeLibrary(module);
			}
			catch
			{
			}
			return productPath;
		}

		/// <summary>
		/// Returns true when a port key with this name exists under USB Monitor or, failing that,
		/// under Local Port.
		/// </summary>
		private bool LegacyPrinterCheck(string printerName)
		{
			bool result = false;
			RegistryKey portKey = Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Control\\Print\\Monitors\\USB Monitor\\Ports\\" + printerName);
			if (portKey == null)
			{
				portKey = Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Control\\Print\\Monitors\\Local Port\\Ports\\" + printerName);
			}
			if (portKey != null)
			{
				string portNumber = (string)portKey.GetValue("PortNumber");
				portKey.Close();
				result = true;
			}
			return result;
		}

		/// <summary>
		/// Looks up the same port key and tests its PortNumber value for the SMCS_ prefix. A key
		/// without that value makes StartsWith throw, which the public callers report as
		/// MUTEX_ERROR.
		/// </summary>
		private bool LegacyActiveCheck(string printerName)
		{
			bool result = false;
			RegistryKey portKey = Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Control\\Print\\Monitors\\USB Monitor\\Ports\\" + printerName);
			if (portKey == null)
			{
				portKey = Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Control\\Print\\Monitors\\Local Port\\Ports\\" + printerName);
			}
			if (portKey != null)
			{
				string portNumber = (string)portKey.GetValue("PortNumber");
				portKey.Close();
				if (portNumber.StartsWith("SMCS_"))
				{
					result = true;
				}
			}
			return result;
		}

		/// <summary>
		/// Returns the PortName value of the port key, an empty string when no key exists, or null
		/// when the key lacks the value.
		/// </summary>
		private string PortName(string printerName)
		{
			string result = "";
			RegistryKey portKey = Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Control\\Print\\Monitors\\USB Monitor\\Ports\\" + printerName);
			if (portKey == null)
			{
				portKey = Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Control\\Print\\Monitors\\Local Port\\Ports\\" + printerName);
			}
			if (portKey != null)
			{
				result = (string)portKey.GetValue("PortName");
				portKey.Close();
			}
			return result;
		}

		/// <summary>
		/// ANSI import with best-fit mapping turned off, so a path with characters outside the ANSI
		/// code page throws instead of being silently replaced.
		/// </summary>
		[DllImport("kernel32.dll", BestFitMapping = false, CharSet =CharSet.Ansi,ThrowOnUnmappableChar=true)]
		private static extern IntPtr LoadLibraryA(string lpFileName);
		[DllImport("kernel32.dll")]
		private static extern bool FreeLibrary(IntPtr hModule);
		[DllImport("kernel32.dll", BestFitMapping = false, CharSet =CharSet.Ansi,ThrowOnUnmappableChar=true)]
		private static extern IntPtr GetProcAddress(IntPtr hModule, string lpProcName);
		[DllImport("winspool.drv", CharSet =CharSet.Auto, SetLastError = true, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
		private static extern bool OpenPrinterW(string pPrinterName, out IntPtr phPrinter, IntPtr pDefault);

		[DllImport("winspool.drv", CharSet =CharSet.Auto, SetLastError = true, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
		private static extern bool ClosePrinter(IntPtr phPrinter);

		[DllImport("winspool.drv", CharSet =CharSet.Auto, SetLastError = true, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
		private static extern bool GetPrinterW(IntPtr hPrinter, int dwLevel, IntPtr pPrinter, int dwBuf, out int dwNeeded);

		/// <summary>
		/// Uses two calls. The first GetPrinterW, with no buffer, reports the size of the level-2
		/// data, and the second fills a buffer of that size. PtrToStructure copies the strings into
		/// managed memory, so the buffer can be freed in finally. FreeHGlobal on IntPtr.Zero does
		/// nothing, which covers the path where no buffer was allocated.
		/// </summary>
		private static SMCSMicroReceiptSetting.PRINTER_INFO_2 GetPrinterInfo(string printerName)
		{
			IntPtr hPrinter;
			if (!SMCSMicroReceiptSetting.OpenPrinterW(printerName, out hPrinter, IntPtr.Zero))
			{
				throw new Win32Exception(Marshal.GetLastWin32Error());
			}
			IntPtr buffer = IntPtr.Zero;
			try
			{
				int cbBuf;
				SMCSMicroReceiptSetting.GetPrinterW(hPrinter, 2, IntPtr.Zero, 0, out cbBuf);
				if (cbBuf > 0)
				{
					buffer = Marshal.AllocHGlobal(cbBuf);
					int cbNeeded;
					if (!SMCSMicroReceiptSetting.GetPrinterW(hPrinter, 2, buffer, cbBuf, out cbNeeded))
					{
						throw new Win32Exception(Marshal.GetLastWin32Error());
					}
					return (SMCSMicroReceiptSetting.PRINTER_INFO_2)Marshal.PtrToStructure(buffer, typeof(SMCSMicroReceiptSetting.PRINTER_INFO_2));
				}
				throw new Exception("GetPrinterW failed.");
			}
			finally
			{
				SMCSMicroReceiptSetting.ClosePrinter(hPrinter);
				Marshal.FreeHGlobal(buffer);
			}
		}

		/// <summary>
		/// The numeric values 0 to 4 are what SetMicroReceiptType stores as text and
		/// GetMicroReceiptType maps back.
		/// </summary>
		public enum SMCSMicroReceiptType
		{
			DISABLE,
			INFORMATION_WITH_QRCODE,
			ONLY_QRCODE,
			ONDEMAND_INFORMATION_WITH_QRCODE,
			ONDEMAND_ONLY_QRCODE
		}

		public enum SMCSMicroReceiptResult
		{
			SUCCESS,
			SMCS_NOT_REGISTERED,
			PRINTER_NAME_NOT_FOUND,
			MICRORECEIPT_PARMETER_NOT_FOUND,
			SETTING_VALUE_IS_INCORRECT,
			INITIALIZE_ERROR,
			XML_FILE_NOT_BE_LOADED,
			TIMEOUT,
			MUTEX_ERROR
		}

		/// <summary>
		/// Field order and types must match the native level-2 printer record for PtrToStructure.
		/// Only pDriverName is read.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, CharSet=CharSet.Auto)]
		private struct PRINTER_INFO_2
		{
			[MarshalAs(UnmanagedType.LPTStr)]
			public string pServerName;
			[MarshalAs(UnmanagedType.LPTStr)]
			public string pPrinterName;
			[MarshalAs(UnmanagedType.LPTStr)]
			public string pShareName;
			[MarshalAs(UnmanagedType.LPTStr)]
			public string pPortName;
			[MarshalAs(UnmanagedType.LPTStr)]
			public string pDriverName;
			[MarshalAs(UnmanagedType.LPTStr)]
			public string pComment;
			[MarshalAs(UnmanagedType.LPTStr)]
			public string pLocation;
			public IntPtr pDevMode;
			[MarshalAs(UnmanagedType.LPTStr)]
			public string pSepFile;
			[MarshalAs(UnmanagedType.LPTStr)]
			public string pPrintProcessor;
			[MarshalAs(UnmanagedType.LPTStr)]
			public string pDatatype;
			[MarshalAs(UnmanagedType.LPTStr)]
			public string pParameters;
			public IntPtr pSecurityDescriptor;
			public uint Attributes;
			public uint Priority;
			public uint DefaultPriority;
			public uint StartTime;
			public uint UntilTime;
			public uint Status;
			public uint cJobs;
			public uint AveragePPM;
		}

		/// <summary>
		/// The signature the PathInfo export must have. It takes the printer name and the path
		/// buffer as ANSI strings, plus the buffer size, and returns the length it needs through
		/// the out value.
		/// </summary>
		private delegate uint PathInfoDelegate([MarshalAs(UnmanagedType.LPStr)] string pModule, [MarshalAs(UnmanagedType.LPStr)] StringBuilder pPath, uint BufFileLeng, out uint pBufActLeng);
	}
}
