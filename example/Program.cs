/*
 * Command-line front end to AuthorityManager. "check" asks whether the program may run under a
 * given licence file, then prints the answer, the demo state, the date, the licence and the rights
 * flags, and also the machine serial number when refused or in demo mode. "issue" builds a licence
 * for a serial number granting Download and Upload and writes it to a file, with no time limit
 * unless a date is given. The exit code is 0 on success, 1 on failure and 2 on wrong usage.
 */
using System;
using System.Globalization;
using MelviRix.iPQAnalyzer.AppManager;

namespace Example
{
    class Program
    {
        static int Main(string[] args)
        {
            if (args.Length == 2 && args[0] == "check")
            {
                byte[] productInfo; bool isDemo; DateTime dt; string license;
                bool ret = AuthorityManager.CheckAppRight(out productInfo, out isDemo, out dt, out license, args[1]);
                Console.WriteLine("May run: {0}, demo: {1}, date: {2:yyyy-MM-dd}", ret, isDemo, dt);
                Console.WriteLine("License: {0}", license);
                // string.Join with an empty separator prints the bytes back to back, so flags 1,
                // 1, 0, … show as "110…".
                Console.WriteLine("Product flags: {0}", string.Join("", productInfo));
                string serialNo;
                // The serial number is shown only when running is refused or limited, since it is
                // what a new licence would be issued against.
                if ((!ret || isDemo) && AuthorityManager.GetSerialNo(out serialNo))
                {
                    Console.WriteLine("Serial number: {0}", serialNo);
                }
                return ret ? 0 : 1;
            }
            if ((args.Length == 3 || args.Length == 4) && args[0] == "issue")
            {
                byte[] productInfo = new byte[20];
                // Flags are indexed by enum value, so Download sets byte 0 and Upload byte 1 of
                // the twenty.
                productInfo[(int)AuthorityFlags.Download] = 1;
                productInfo[(int)AuthorityFlags.Upload] = 1;
                string license;
                AuthorityManager.CreateLicense("PTPQANAL", args[1], productInfo, out license);
                // Three arguments means no date was given, so the licence is unlimited and
                // DateTime.MaxValue is passed as the limit.
                bool isNoLimit = args.Length == 3;
                DateTime limitDate = isNoLimit ? DateTime.MaxValue
                                               : DateTime.ParseExact(args[3], "yyyy-MM-dd", CultureInfo.InvariantCulture);
                bool ret = AuthorityManager.WriteLicenseFile(args[2], args[1], license, isNoLimit, limitDate);
                Console.WriteLine("Written: {0}", ret);
                return ret ? 0 : 1;
            }
            Console.WriteLine("Usage: Example.exe check <licence file> | issue <serial number> <licence file> [yyyy-MM-dd]");
            return 2;
        }
    }
}
