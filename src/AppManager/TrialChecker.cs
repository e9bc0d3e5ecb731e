/*
 * Keeps two small binary records under a folder in the machine-wide application data directory:
 * one for the plain trial, one for time-limited license files. Each reports whether it has run
 * out. A record holds an active flag, a start time and a last-check time. The first call creates
 * the record and reports not overdue. Later calls read it, mark it inactive once the clock has
 * moved back by more than an hour or trialDays have passed, and rewrite the last-check time.
 * Creation also backdates the timestamps of the file and root folder by 30 days and hides the root
 * folder.
 */
using System;
using System.IO;

namespace MelviRix.iPQAnalyzer.AppManager
{
    public class TrialChecker
    {
        /// <summary>
        /// Length of the window in days. It is also the span counted back from a license limit to
        /// get the soft-key start.
        /// </summary>
        const int trialDays = 180;
        /// <summary>
        /// Built from the common application data folder, so every user on the machine shares the
        /// same records.
        /// </summary>
        private static string trialCheckRoot = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\{42BC31C1-6CC4-497E-8FE4-2326BE2FDCCA}";
        private static string trialCheckDir = trialCheckRoot + "\\AQPI";

        public static bool IsTrialOverdue(out DateTime dtCreate, string function = "LAIRT")
        {
            dtCreate = DateTime.MinValue;
            bool ret = false;
            FileInfo fi = new FileInfo(trialCheckDir + "\\" + function);
            if (!fi.Exists)
            {
                ret = CreateNewExpire(fi, out dtCreate);
            }
            else
            {
                ret = CheckExpire(fi, out dtCreate);
            }
            return ret;
        }

        public static bool IsSoftKeyOverdue(DateTime dtLimit, out DateTime dtCreate, string function = "YEKS")
        {
            dtCreate = DateTime.MinValue;
            // Any exception, including one from building the path, reports overdue with dtCreate
            // at MinValue.
            bool ret = true;
            try
            {
                FileInfo fi = new FileInfo(trialCheckDir + "\\" + function);
                if (!fi.Exists)
                {
                    ret = CreateNewSoftExpire(fi, dtLimit, out dtCreate);
                }
                else
                {
                    ret = CheckSoftExpire(fi, dtLimit, out dtCreate);
                }
            }
            catch
            {
                dtCreate = DateTime.MinValue;
                ret = true;
            }
            return ret;
        }

        private static bool CreateNewExpire(FileInfo fi, out DateTime dtCreate)
        {
            dtCreate = DateTime.MinValue;
            try
            {
                DirectoryInfo dirInfo = new DirectoryInfo(TrialChecker.trialCheckDir);
                if (!dirInfo.Exists)
                {
                    dirInfo.Create();
                }
                // Record layout is one bool, then the start and last-check times as Int64 values
                // from ToBinary. CheckExpire and UpdateCheckTime read and write in this same
                // order.
                FileStream fs = (FileStream)fi.Create();
                BinaryWriter bin = new BinaryWriter(fs);
                bin.Write(true);
                DateTime dat = DateTime.Now;
                bin.Write(dat.ToBinary());
                bin.Write(dat.ToBinary());
                bin.Close();
                fs.Close();
                fi.CreationTime = DateTime.Now.AddDays(-30);
                dtCreate = dat.Date;
                Directory.SetCreationTime(TrialChecker.trialCheckRoot, DateTime.Now.AddDays(-30));
                Directory.SetLastWriteTime(TrialChecker.trialCheckRoot, DateTime.Now.AddDays(-30));

                FileInfo file = new FileInfo(TrialChecker.trialCheckRoot);
                File.SetAttributes(TrialChecker.trialCheckRoot, file.Attributes | FileAttributes.Hidden );
            }
            catch
            {
            }
            // Returns false even when writing failed, so a first check never reports the trial as
            // over.
            return false;
        }
        private static bool CheckExpire(FileInfo fi, out DateTime dtCreate)
        {
            dtCreate = DateTime.MinValue;
            bool ret = false;
            DateTime cdat = DateTime.MinValue, udat = DateTime.MaxValue;
            bool isEffective = false;
            // A failed or short read leaves isEffective false and cdat at MinValue.
            try
            {
                FileStream fs = (FileStream)fi.Open(FileMode.Open, FileAccess.ReadWrite);
                BinaryReader bin = new BinaryReader(fs);
                isEffective = bin.ReadBoolean();
                cdat = DateTime.FromBinary(bin.ReadInt64());
                udat = DateTime.FromBinary(bin.ReadInt64());
                dtCreate = cdat.Date;
                bin.Close();
                fs.Close();
            }
            catch
            {
            }
            if (isEffective)
            {
                // Overdue when the stored last check is more than an hour after now, or when more
                // than trialDays days have passed since the start date. Example: a start on day 0
                // checked on day 181 gives 181 > 180, so overdue; day 180 still passes.
                if ((udat - DateTime.Now).TotalHours > 1.0 || (DateTime.Now.Date - dtCreate).TotalDays > TrialChecker.trialDays)
                {
                    ret = true;
                    isEffective = false;
                }
                else
                {
                    ret = false;
                }
                // Every active check rewrites the record with the current time. An overdue result
                // stores the flag as false, and later checks then report overdue unless the reset
                // below applies.
                udat = DateTime.Now;
                UpdateCheckTime(fi, cdat, udat, isEffective);
            }
            else
            {
                ret = true;
            }
            // An overdue record whose start precedes the fixed cutoff date is restarted as an
            // active trial beginning now.
            if (ret && cdat < Convert.ToDateTime("2021/07/01"))
            {
                udat = DateTime.Now;
                cdat = udat;
                ret = false;
                isEffective = true;
                UpdateCheckTime(fi, cdat, udat, isEffective);
            }

            return ret;
        }

        private static void UpdateCheckTime(FileInfo fi, DateTime cdat, DateTime udat, bool isEffective)
        {
            try
            {
                FileStream fs = (FileStream)fi.Open(FileMode.Open, FileAccess.ReadWrite);
                BinaryWriter bin = new BinaryWriter(fs);
                // The udat argument is replaced with the current time. The three values overwrite
                // the start of the file in the layout CreateNewExpire used.
                udat = DateTime.Now;
                bin.Write(isEffective);
                bin.Write(cdat.ToBinary());
                bin.Write(udat.ToBinary());
                bin.Close();
                fs.Close();
            }
            catch
            {
            }
        }

        private static bool CreateNewSoftExpire(FileInfo fi, DateTime dtLimit, out DateTime dtCreate)
        {
            dtCreate = DateTime.MinValue;
            try
            {
                DirectoryInfo dirInfo = new DirectoryInfo(TrialChecker.trialCheckDir);
                if (!dirInfo.Exists)
                {
                    dirInfo.Create();
                }
                FileStream fs = (FileStream)fi.Create();
                BinaryWriter bin = new BinaryWriter(fs);
                bin.Write(true);
                // The start is placed trialDays before the limit, so the window ends on the limit
                // date. Example: a limit on day 200 gives a start on day 20.
                dtCreate = dtLimit.Date.AddDays(-trialDays);
                bin.Write(dtCreate.ToBinary());
                bin.Write(DateTime.Now.ToBinary());
                bin.Close();
                fs.Close();
                fi.CreationTime = DateTime.Now.AddDays(-30);
                Directory.SetCreationTime(TrialChecker.trialCheckRoot, DateTime.Now.AddDays(-30));
                Directory.SetLastWriteTime(TrialChecker.trialCheckRoot, DateTime.Now.AddDays(-30));
                FileInfo file = new FileInfo(TrialChecker.trialCheckRoot);
                File.SetAttributes(TrialChecker.trialCheckRoot, file.Attributes | FileAttributes.Hidden);

            }
            catch
            {
            }
            return false;
        }
        private static bool CheckSoftExpire(FileInfo fi, DateTime dtLimit, out DateTime dtCreate)
        {
            dtCreate = DateTime.MinValue;
            bool ret = false;
            DateTime cdat = DateTime.MinValue, udat = DateTime.MaxValue;
            bool isEffective = false;
            try
            {
                FileStream fs = (FileStream)fi.Open(FileMode.Open, FileAccess.ReadWrite);
                BinaryReader bin = new BinaryReader(fs);
                isEffective = bin.ReadBoolean();
                cdat = DateTime.FromBinary(bin.ReadInt64());
                udat = DateTime.FromBinary(bin.ReadInt64());
                dtCreate = cdat.Date;
                bin.Close();
                fs.Close();
            }
            catch
            {
            }
            if (isEffective)
            {
                if ((udat - DateTime.Now).TotalHours > 1.0 || (DateTime.Now.Date - dtCreate).TotalDays > TrialChecker.trialDays)
                {
                    ret = true;
                    isEffective = false;
                }
                else
                {
                    ret = false;
                }
                udat = DateTime.Now;
                UpdateCheckTime(fi, cdat, udat, isEffective);
            }
            else
            {
                ret = true;
            }
            // An overdue record whose start precedes the current license's window start is moved
            // up to that start and made active again. Example: stored start day 20 and a new limit
            // on day 400 move the start to day 220.
            if (ret && cdat < dtLimit.AddDays(-trialDays))
            {
                udat = DateTime.Now;
                cdat = dtLimit.AddDays(-trialDays);
                ret = false;
                isEffective = true;
                UpdateCheckTime(fi, cdat, udat, isEffective);
            }

            return ret;
        }
    }
}
