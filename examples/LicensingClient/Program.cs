// Does a COM client's part for the licensing wrapper, and no more. The licence server's address
// and the license store folder are the settings VALTEMEX_LICENSE_SERVER and VALTEMEX_LICENSE_STORE.
//   get <product> <version> <license version>          GetLicenseGen3: the license or its absence
//   store <product> <license version> <file>          StoreLicenseGen3 of the file's bytes
//   remove <product> <license version> <family id>    RemoveLicenseGen3
//   limit <text> <product> <version> <button text>    ShowLimitationGen3, with the Activate button
using System;
using System.IO;
using ValteMex.Licensing.KiwiCatTools.COMWrapper;

static class Program
{
    static int Main(string[] args)
    {
        var manager = (ILicenseManagerWrapperGen3)Microsoft.VisualBasic.Interaction.CreateObject(
            "ValteMex.Licensing.KiwiCatTools.COMWrapper.LicenseManagerWrapper");
        try
        {
            switch (args.Length > 0 ? args[0] : string.Empty)
            {
                case "get":
                    ProductLicenseWrapper license = manager.GetLicenseGen3(args[1], args[2], string.Empty, int.Parse(args[3]), DateTime.Today, false, true);
                    try
                    {
                        Console.WriteLine("License: " + license.DisplayName + ", " + license.LicenseType + ", expires " + license.Expiration.ToShortDateString());
                    }
                    catch (NullReferenceException)
                    {
                        Console.WriteLine("No license.");
                    }
                    return 0;
                case "store":
                    manager.StoreLicenseGen3(args[1], int.Parse(args[2]), LicenseTypeWrapper.Commercial, File.ReadAllBytes(args[3]));
                    Console.WriteLine("Stored.");
                    return 0;
                case "remove":
                    Console.WriteLine("Removed: " + manager.RemoveLicenseGen3(args[1], int.Parse(args[2]), int.Parse(args[3])));
                    return 0;
                case "limit":
                    manager.ShowLimitationGen3(args[1], args[4], args[2], args[3], string.Empty, new Version(args[3]).Major, true, DateTime.Today);
                    Console.WriteLine("Limitation form closed.");
                    return 0;
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine("Error: " + ex.Message);
            return 1;
        }
        Console.Error.WriteLine("usage: LicensingClient get|store|remove|limit ...");
        return 2;
    }
}
