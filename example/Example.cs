using System;
using SMCSMicroReceipt;

// Example.exe PRINTER [TYPE]: with TYPE (an SMCSMicroReceiptType name such as ONLY_QRCODE) sets
// the mode and prints the result, then reads the mode back and prints the result and the mode.
internal static class Example
{
	private static void Main(string[] args)
	{
		SMCSMicroReceiptSetting setting = new SMCSMicroReceiptSetting();
		if (args.Length > 1)
		{
			SMCSMicroReceiptSetting.SMCSMicroReceiptType wanted = (SMCSMicroReceiptSetting.SMCSMicroReceiptType)Enum.Parse(typeof(SMCSMicroReceiptSetting.SMCSMicroReceiptType), args[1]);
			Console.WriteLine(setting.SetMicroReceiptType(args[0], wanted));
		}
		SMCSMicroReceiptSetting.SMCSMicroReceiptType type;
		SMCSMicroReceiptSetting.SMCSMicroReceiptResult result = setting.GetMicroReceiptType(args[0], out type);
		Console.WriteLine(result + " " + type);
	}
}
