/*
 * Decides whether the application may run, and with which 20 feature bytes. CheckAppRight tries
 * three sources in order and stops at the first success: the native proxy call, then a license
 * file checked by SoftKeyChecker, then the machine-wide trial kept by TrialChecker. An expired
 * time-limited license sets isDemo, so it never falls through to the trial. CheckSoftKey runs only
 * the license-file step. The other methods hand off to SoftKeyChecker and SoftKeyMaker to get the
 * machine serial, build a license string and write a license file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using MelviRix.LibPQAnalyzerProxy;
using MelviRix.Log;

namespace MelviRix.iPQAnalyzer.AppManager
{
    public class AuthorityManager
    {
        public static bool CheckAppRight(out byte[] productInfo, out bool isDemo, out DateTime dt, 
                                         out string license, String dir = "")
        {
            bool ret = false;
            productInfo = new byte[20]; dt = DateTime.MinValue; isDemo = false; license = "";
            string serialNo = "";

            int len = productInfo.Length;
            // A zero return from the native call counts as success. The run is then treated as
            // licensed as of now, with a fixed license marker.
            ret = (PQAnalyzerProxy.call_ele(productInfo, len) == 0);
            if (ret)
            {
                dt = DateTime.Now;
                license = "USBKey";
            }

            if (!ret)
            {
                DateTime dtLimit;
                // On failure VerifySoftLock hands back a fresh zeroed 20-byte array, so
                // productInfo never carries bytes from the earlier call.
                ret = (SoftKeyChecker.VerifySoftLock(dir, "PTPQANAL",
                                                     out serialNo, out productInfo, out dtLimit, out license));
                if (ret)
                {
                    // MaxValue means no expiry and MinValue means no usable date. Any other value
                    // is a time-limited license, which marks the run as demo and is checked
                    // against the soft-key record.
                    if (dtLimit == DateTime.MaxValue)
                    {
                        dt = DateTime.Now;
                    }
                    else if (dtLimit == DateTime.MinValue)
                    {
                        dt = DateTime.MinValue;
                    }
                    else
                    {
                        isDemo = true;
                        if (TrialChecker.IsSoftKeyOverdue(dtLimit, out dt))
                        {
                            ret = false;
                        }
                    }
                    // Drops the last 10 of the 20 feature digits from the returned license text. A
                    // successful check guarantees the text is longer than 20, so Remove cannot go
                    // negative here.
                    license = license.Remove(license.Length - 10);
                }
            }

            // When the trial is still running, only the Download and Upload flags are enabled.
            if (!ret && !isDemo)
            {
                isDemo = true;
                if (!TrialChecker.IsTrialOverdue(out dt))
                {
                    productInfo[(int)AuthorityFlags.Download] = 1;
                    productInfo[(int)AuthorityFlags.Upload] = 1;
                    ret = true;
                }
                else
                    ret = false;
            }
            return ret;
        }

        public static bool GetSerialNo(out string serialNo)
        {
            SoftKeyChecker chk = new SoftKeyChecker();
            return chk.GetSerialNo(out serialNo);
        }

        public static bool WriteLicenseFile(String path,
                                    String serialNo,
                                    String license,
                                    Boolean isNoLimit,
                                    DateTime limitDate)
        {
            bool isSuccess = false;
            SoftKeyMaker mk = new SoftKeyMaker();
            try
            {
                mk.WriteLicenseFile(path, serialNo, license, isNoLimit, limitDate);
                isSuccess = true;
            }
            catch (Exception ex)
            {
                // Failures are logged and reported as false rather than passed on to the caller.
                LogWriter.Instance.WriteToLog(EventLogEntryType.Information, string.Format(
                        "Failed to write license file. Path:{0}, SerialNo:{1}, Exception:{2}", path, serialNo, ex));
            }
            return isSuccess;
        }
        public static bool CreateLicense(string password, string serialNo, byte[] productInfo, out string license)
        {
            SoftKeyChecker chk = new SoftKeyChecker();
            return chk.CreateLicense(password, serialNo, productInfo, out license);
        }

        /// <summary>
        /// The same license-file step as in CheckAppRight, without the native call or the trial
        /// fallback.
        /// </summary>
        public static bool CheckSoftKey(out byte[] productInfo, out bool isDemo, out DateTime dt,
                                        out string license, String dir = "")
        {
            bool ret = false;
            productInfo = new byte[20]; dt = DateTime.MinValue; isDemo = false; license = "";
            string serialNo = "";

            DateTime dtLimit;
            ret = (SoftKeyChecker.VerifySoftLock(dir, "PTPQANAL",
                                                    out serialNo, out productInfo, out dtLimit, out license));
            if (ret)
            {
                if (dtLimit == DateTime.MaxValue)
                {
                    dt = DateTime.Now;
                }
                else if (dtLimit == DateTime.MinValue) 
                {
                    dt = DateTime.MinValue;
                }
                else
                {
                    isDemo = true;
                    if (TrialChecker.IsSoftKeyOverdue(dtLimit, out dt))
                    {
                        ret = false;
                    }
                }
                license = license.Remove(license.Length - 10);
            }

            // dt is overwritten with the decoded limit. Callers get MaxValue for unlimited
            // licenses and MinValue on failure, not the times set above.
            dt = dtLimit;
            return ret;
        }
    }
}
