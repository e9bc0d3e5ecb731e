/*
 * Validates a license file tied to this machine and decodes its feature digits and expiry. A
 * machine serial is the uppercase MD5 hex of the first processor ID joined with a MAC address. A
 * license is the MD5 hex of serial, password and feature digits, followed by those digits. In
 * VerifySoftLock, LoadSoftKey reads the file's fields and CheckLisence rebuilds the license for
 * each MAC-based serial of this machine, then checks the limit against its key. CreateLimit and
 * GetLimitDate encode and decode the limit relative to baseDate.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Text;
using System.Security.Cryptography;
using System.Diagnostics;
using System.Management;
using System.Net.NetworkInformation;
using MelviRix.Log;

namespace MelviRix.iPQAnalyzer
{
    class SoftKeyChecker
    {
        private static SoftKeyChecker checker;
        private static DateTime baseDate;

        /// <summary>
        /// Builds the shared instance that VerifySoftLock uses and sets baseDate, the origin for
        /// encoded limit dates.
        /// </summary>
        static SoftKeyChecker()
        {
            checker = null;
            baseDate = new DateTime(1997, 1, 1);
            if (checker == null)
                checker = new SoftKeyChecker();
        }

        public bool CreateLicense(string password, string serialNo, byte[] productInfo, out string license)
        {
            // Each byte is appended as decimal text. CheckLisence reads the suffix back one
            // character per byte, which round-trips only while every byte is 0 to 9.
            string text = serialNo + password;
            foreach (byte p in productInfo)
            {
                text += p;
            }

            license = MD5Encrypt(text);
            foreach (byte p in productInfo)
            {
                license += p;
            }

            return true;
        }

        public bool GetSerialNo(out string serialNo)
        {
            bool isSuccess = false;
            serialNo = "";

            string cpuID = GetCpuID();
            List<string> macAddress = GetMacAddress();
            // Fails when no MAC address was found. Only the first address in enumeration order is
            // used, whereas GetSirialNoAll builds one serial per address.
            if (macAddress.Count > 0)
                isSuccess = true;
            if (isSuccess)
            {
                string org = cpuID + macAddress[0];
                serialNo = MD5Encrypt(org);
            }
            return isSuccess;
        }
        private String MakeSoftKeyFilePath(String dir)
        {
            string path = dir;
            // With no dir, the file is iPQLicense.lic beside the running executable. A non-empty
            // dir is returned as the full file path, not a folder.
            if (String.IsNullOrEmpty(dir))
            {
                dir = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);
                path = System.IO.Path.Combine(dir, @"iPQLicense.lic");
            }
            return path;
        }
        private string MD5Encrypt(string strText)
        {
            MD5 md5 = new MD5CryptoServiceProvider();
            // Hashes the text in the system default encoding and returns 32 uppercase hex digits
            // without separators.
            string ret = BitConverter.ToString(md5.ComputeHash(Encoding.Default.GetBytes(strText))).Replace("-", "").ToUpper();
            return ret;
        }
        private bool GetSirialNoAll(out List<string> serialList)
        {
            bool isSuccess = false;
            serialList = new List<string>();

            string cpuID = GetCpuID();
            List<string> macAddress = GetMacAddress();
            if (macAddress.Count > 0)
                isSuccess = true;
            if (isSuccess)
            {
                foreach (string mac in macAddress)
                {
                    string org = cpuID + mac;
                    serialList.Add(MD5Encrypt(org));
                }
            }
            return isSuccess;
        }

        private string GetCpuID()
        {
            string cpuInfo = "";
            try
            {
                ManagementClass mc = new ManagementClass("Win32_Processor");
                foreach (ManagementObject mo in mc.GetInstances())
                {
                    // Only the first processor instance is read. Any failure leaves the ID empty,
                    // so the serial then rests on the MAC alone.
                    cpuInfo = mo.Properties["ProcessorId"].Value.ToString();
                    break;
                }
            }
            catch { }
            return cpuInfo;
        }

        private List<string> GetMacAddress()
        {
            List<string> macAddress = new List<string>();
            try
            {
                NetworkInterface[] nInterfaces = NetworkInterface.GetAllNetworkInterfaces();
                foreach (NetworkInterface ni in nInterfaces)
                {
                    // Interfaces whose name contains either listed string are skipped. Only
                    // six-byte addresses are kept, each as 12 uppercase hex digits.
                    if (ni.Name.Contains("VMware") || ni.Name.Contains("VirtualBox"))
                    {
                        continue;
                    }
                    else
                    {
                        byte[] gottenAddresses = ni.GetPhysicalAddress().GetAddressBytes();
                        if (gottenAddresses.Length == 6)
                            macAddress.Add(String.Format("{0:x2}{1:x2}{2:x2}{3:x2}{4:x2}{5:x2}",
                                gottenAddresses[0],
                                gottenAddresses[1],
                                gottenAddresses[2],
                                gottenAddresses[3],
                                gottenAddresses[4],
                                gottenAddresses[5]).ToUpper());
                    }
                }
            }
            catch { }
            return macAddress;
        }

        public bool LoadSoftKey(string softKeyPath, out string serialNo, out string license, out string limit, out string limitkey)
        {
            serialNo = "";
            license = "";
            limit = "";
            limitkey = "";
            try
            {
                if (File.Exists(softKeyPath))
                {
                    // The fields read are the first 20 characters of row 0 (serial), all of row 10
                    // (license), the first 10 of row 11 (limit) and the first 32 of row 12 (limit
                    // key). A short file or row throws, which is caught and reported as no
                    // license.
                    string[] key = File.ReadAllLines(softKeyPath);
                    serialNo = key[0].Substring(0, 20);
                    license = key[10];
                    limit = key[11].Substring(0, 10);
                    limitkey = key[12].Substring(0, 32);
                }
            }
            catch
            {
                license = "";
            }
            return license.Length > 0;
        }

        public bool CheckLisence(string password, string lisence, string limit, string limitkey, out byte[] productInfo, out DateTime dtLimit)
        {
            bool isAppropriate = false;
            dtLimit = DateTime.MinValue;
            productInfo = new byte[20];

            // The last 20 characters are the feature digits. A non-digit makes Convert.ToByte
            // throw out of this method.
            if (lisence != null && lisence.Length > 20)
            {
                string L2 = lisence.Substring(lisence.Length - 20, 20);

                for (int i = 0; i < 20; i++)
                {
                    productInfo[i] = Convert.ToByte(L2.Substring(i, 1));
                }
                List<string> serialList;
                // The license is accepted if it equals the one rebuilt from any serial of this
                // machine, so one matching network adapter is enough.
                if (GetSirialNoAll(out serialList))
                {
                    foreach (string serialNo in serialList)
                    {
                        string license;
                        CreateLicense(password, serialNo, productInfo, out license);
                        if (lisence == license)
                        {
                            isAppropriate = true;
                            break;
                        }
                    }
                }
                if (isAppropriate)
                {
                    string _key;
                    // The limit counts only if its MD5, taken with no password and no bytes,
                    // equals the stored key. This is how SoftKeyMaker produces it.
                    CreateLicense("", limit, new byte[0], out _key);
                    if (_key == limitkey)
                    {
                        isAppropriate = GetLimitDate(limit, out dtLimit);
                    }
                }

            }
            return isAppropriate;
        }

        public string CreateLimit(DateTime dtlimit)
        {
            // Four digits of years past baseDate, then four digits of days from baseDate to the
            // same month and day in baseDate's year. Example: 25 years on, 61 days into that year,
            // encodes as 00250061.
            string diffY = (dtlimit.Year - baseDate.Year).ToString().PadLeft(4, '0');
            DateTime dt = new DateTime(baseDate.Year, dtlimit.Month, dtlimit.Day);
            TimeSpan diff = dt.Subtract(baseDate);
            string diffD = diff.Days.ToString().PadLeft(4, '0');
            return diffY + diffD;
        }

        public bool GetLimitDate(string limit, out DateTime limitDate)
        {
            bool isSuccess = false;
            limitDate = DateTime.MinValue;
            // A limit not starting with 01 means no expiry and gives MaxValue. Otherwise the next
            // four digits are years and the last four are days after baseDate; a parse error gives
            // false and MinValue.
            if (limit.StartsWith("01"))
            {
                try
                {

                    string month = limit.Substring(2, 4);
                    string days = limit.Substring(6, 4);
                    int year = Convert.ToInt32(month) + baseDate.Year;
                    int nday = Convert.ToInt32(days);
                    DateTime d = baseDate.AddDays(nday);
                    limitDate = new DateTime(year, d.Month, d.Day);
                    isSuccess = true;
                }
                catch
                {
                    isSuccess = false;
                    limitDate = DateTime.MinValue;
                }
            }
            else
            {
                isSuccess = true;
                limitDate = DateTime.MaxValue;
            }
            return isSuccess;
        }

        public static bool VerifySoftLock(String dir, string desc, out string serialNo, out byte[] productInfoData, out DateTime dtLimit, out string license)
        {
            license = "";
            dtLimit = DateTime.MinValue;
            serialNo = "";
            productInfoData = new byte[20];

            string softKeyPath = checker.MakeSoftKeyFilePath(dir);
            string limit = "";
            string limitkey = "";
            // Both steps must pass. Otherwise the serial and feature bytes are cleared, while
            // license keeps the loaded text.
            if (checker.LoadSoftKey(softKeyPath, out serialNo, out license, out limit, out limitkey))
                if (checker.CheckLisence(desc, license, limit, limitkey, out productInfoData, out dtLimit))
                {
                    return true;
                }
            serialNo = "";
            productInfoData = new byte[20];
            return false;
        }
    }
}
