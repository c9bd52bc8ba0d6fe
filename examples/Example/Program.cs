using System;
using Licensing;
using StringTable = Resources2.StringTable;

internal static class Program
{
    private static int Main(string[] args)
    {
        if (args.Length == 0)
        {
            Console.WriteLine("usage: mono Example.exe <file>   (saves this machine's key to <file> and reads it back)");
            return 1;
        }
        Console.WriteLine("Hardware key: " + HardwareFingerprint.ComposeHardwareKey(true, true, true, true));
        Console.WriteLine("Hashed key:   " + HardwareFingerprint.HashIdentifierChain(true, true, true, true));
        HardwareFingerprint.SaveProtectedFile(args[0]);
        var document = new HardwareFingerprint.KeyProtector().ReadDocument(args[0]);
        // GetSection returns null if the saved document lacks that section, so this line would
        // throw NullReferenceException. A missing HardwareId prints as empty text.
        Console.WriteLine("Read back:    " + document.GetRoot().GetSection(StringTable.KX0HrYNeb(14510)).GetValue("HardwareId"));
        return 0;
    }
}
