/*
 * Tests licence and trial handling against this machine's real serial number and the real trial
 * record under the common application data folder. Each test starts with the trial files deleted,
 * so no trial is on record. Helpers issue a licence with all twenty flags set into a per-instance
 * temp path, or write a trial record directly with chosen times. The tests then check the licence
 * format, the licence file, soft-key acceptance, unlimited and timed licences, the fallback trial
 * rights and when the trial counts as overdue.
 */
using System;
using System.IO;
using System.Linq;
using MelviRix.iPQAnalyzer.AppManager;
using Xunit;

namespace MelviRix.iPQAnalyzer.Tests
{
    // The trial and timed-licence files are shared state: all tests stay in this one class, so none run in parallel.
    public class AuthorityManagerTests
    {
        /// <summary>
        /// The folder of the trial record files, built with Windows path separators.
        /// </summary>
        static readonly string TrialCheckDir = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData)
                                               + "\\{42BC31C1-6CC4-497E-8FE4-2326BE2FDCCA}\\AQPI\\";
        /// <summary>
        /// Twenty bytes all set to 1, so every right is granted and the returned flags can be
        /// compared as a whole.
        /// </summary>
        static readonly byte[] AllFlags = Enumerable.Repeat((byte)1, 20).ToArray();
        /// <summary>
        /// A new GUID per test instance, so licence files from different tests never share a path.
        /// </summary>
        readonly string tempDir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

        /// <summary>
        /// xUnit creates a new instance for each test, so this runs before every test and clears
        /// the trial state left by earlier ones.
        /// </summary>
        public AuthorityManagerTests()
        {
            File.Delete(TrialCheckDir + "LAIRT");
            File.Delete(TrialCheckDir + "YEKS");
        }

        /// <summary>
        /// Fails the calling test if no serial number can be read.
        /// </summary>
        static string ThisSerialNo()
        {
            string serialNo;
            Assert.True(AuthorityManager.GetSerialNo(out serialNo));
            return serialNo;
        }

        string WriteLicence(string serialNo, bool isNoLimit, DateTime limitDate)
        {
            string license;
            Assert.True(AuthorityManager.CreateLicense("PTPQANAL", serialNo, AllFlags, out license));
            string path = Path.Combine(tempDir, "iPQLicense.lic");
            Assert.True(AuthorityManager.WriteLicenseFile(path, serialNo, license, isNoLimit, limitDate));
            return path;
        }

        /// <summary>
        /// Record layout: a true flag, then the creation time and the last-check time, each as a
        /// 64-bit DateTime.ToBinary value.
        /// </summary>
        static void WriteTrialFile(DateTime created, DateTime lastChecked)
        {
            Directory.CreateDirectory(TrialCheckDir);
            using (var bin = new BinaryWriter(File.Create(TrialCheckDir + "LAIRT")))
            {
                bin.Write(true);
                bin.Write(created.ToBinary());
                bin.Write(lastChecked.ToBinary());
            }
        }

        [Fact]
        public void SerialNoIsAnMd5Hash()
        {
            // Exactly 32 uppercase hex digits, which is 16 bytes.
            Assert.Matches("^[0-9A-F]{32}$", ThisSerialNo());
        }

        [Fact]
        public void LicenseIsAHashOfSerialAndPasswordFollowedByTheFlags()
        {
            byte[] flags = new byte[20];
            flags[3] = 1;
            string license, other;
            AuthorityManager.CreateLicense("PTPQANAL", "0123456789ABCDEF0123456789ABCDEF", flags, out license);
            AuthorityManager.CreateLicense("PTPQANAL", "FEDCBA9876543210FEDCBA9876543210", flags, out other);
            // Expected: 32 hex digits, then one digit per flag; with only flag 3 set, the tail
            // reads 0001 followed by sixteen zeros.
            Assert.Matches("^[0-9A-F]{32}00010000000000000000$", license);
            // Same flags but a different serial must change the licence, so the hash depends on
            // the serial.
            Assert.NotEqual(license, other);
        }

        [Fact]
        public void WriteLicenseFileWrites21LinesOrLogsAndFails()
        {
            Assert.Equal(21, File.ReadAllLines(WriteLicence(ThisSerialNo(), true, DateTime.MinValue)).Length);

            string log = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Log.txt");
            File.Delete(log);
            // An empty path cannot be written, so the call returns false and logs the failure;
            // deleting the log first ensures the text found comes from this call.
            Assert.False(AuthorityManager.WriteLicenseFile("", "SERIAL", "LICENSE", true, DateTime.MinValue));
            Assert.Contains("Failed to write license file", File.ReadAllText(log));
        }

        [Fact]
        public void CheckSoftKeyAcceptsThisMachinesLicence()
        {
            string path = WriteLicence(ThisSerialNo(), true, DateTime.MinValue);
            byte[] productInfo; bool isDemo; DateTime dt; string license;
            Assert.True(AuthorityManager.CheckSoftKey(out productInfo, out isDemo, out dt, out license, path));
            Assert.False(isDemo);
            Assert.Equal(AllFlags, productInfo);
            Assert.Equal(42, license.Length);
        }

        [Fact]
        public void UnlimitedLicenceGivesFullRights()
        {
            string path = WriteLicence(ThisSerialNo(), true, DateTime.MinValue);
            byte[] productInfo; bool isDemo; DateTime dt; string license;
            Assert.True(AuthorityManager.CheckAppRight(out productInfo, out isDemo, out dt, out license, path));
            Assert.False(isDemo);
            Assert.Equal(AllFlags, productInfo);
        }

        [Fact]
        public void TimedLicenceRunsAsDemoUntilItsDate()
        {
            string path = WriteLicence(ThisSerialNo(), false, DateTime.Today.AddDays(30));
            byte[] productInfo; bool isDemo; DateTime dt; string license;
            // Run twice, so a second check in the same run must give the same demo answer.
            for (int i = 0; i < 2; i++)
            {
                Assert.True(AuthorityManager.CheckAppRight(out productInfo, out isDemo, out dt, out license, path));
                Assert.True(isDemo);
                Assert.Equal(AllFlags, productInfo);
            }
        }

        [Fact]
        public void TimedLicencePastItsDateIsRefusedAfterTheFirstCheck()
        {
            string path = WriteLicence(ThisSerialNo(), false, DateTime.Today.AddDays(-1));
            byte[] productInfo; bool isDemo; DateTime dt; string license;
            // The first check still passes although the date is yesterday; only the second is
            // refused.
            Assert.True(AuthorityManager.CheckAppRight(out productInfo, out isDemo, out dt, out license, path));
            Assert.False(AuthorityManager.CheckAppRight(out productInfo, out isDemo, out dt, out license, path));
            // A refused timed licence still reports demo mode.
            Assert.True(isDemo);
        }

        [Fact]
        public void NoLicenceFileGivesTheTrialWithDownloadAndUpload()
        {
            byte[] productInfo; bool isDemo; DateTime dt; string license;
            // With no licence file the check falls back to the trial, which with no record starts
            // today.
            Assert.True(AuthorityManager.CheckAppRight(out productInfo, out isDemo, out dt, out license,
                                                       Path.Combine(tempDir, "missing.lic")));
            Assert.True(isDemo);
            Assert.Equal(DateTime.Today, dt);
            // Trial rights: bytes 0 and 1 (Download, Upload) set, the other eighteen zero.
            Assert.Equal(new byte[] { 1, 1 }.Concat(new byte[18]), productInfo);
        }

        [Fact]
        public void OtherMachinesLicenceGivesOnlyTheTrialsRights()
        {
            // A licence issued for another serial is not accepted here, so only the trial's rights
            // apply.
            string path = WriteLicence("0123456789ABCDEF0123456789ABCDEF", true, DateTime.MinValue);
            byte[] productInfo; bool isDemo; DateTime dt; string license;
            Assert.True(AuthorityManager.CheckAppRight(out productInfo, out isDemo, out dt, out license, path));
            Assert.True(isDemo);
            Assert.Equal(new byte[] { 1, 1 }.Concat(new byte[18]), productInfo);
        }

        [Theory]
        [InlineData(-200, 0)]   // the trial period is over
        [InlineData(-10, 48)]   // the clock was set back since the last check
        public void TrialIsOverdue(int createdDaysAgo, int lastCheckedHoursAhead)
        {
            // First case: created 200 days ago. Second case: created 10 days ago, but the last
            // check lies 48 hours in the future.
            WriteTrialFile(DateTime.Now.AddDays(createdDaysAgo), DateTime.Now.AddHours(lastCheckedHoursAhead));
            DateTime dtCreate;
            Assert.True(TrialChecker.IsTrialOverdue(out dtCreate));
            // Asked twice, so an overdue trial stays overdue on the next check.
            Assert.True(TrialChecker.IsTrialOverdue(out dtCreate));
        }

        [Fact]
        public void TrialFromBeforeJuly2021StartsAgain()
        {
            // A record dated 2020, before the July 2021 cut-off named by the test, must not count
            // as overdue, and the trial restarts with today as its creation date.
            WriteTrialFile(new DateTime(2020, 1, 1), new DateTime(2020, 1, 1));
            DateTime dtCreate;
            Assert.False(TrialChecker.IsTrialOverdue(out dtCreate));
            Assert.False(TrialChecker.IsTrialOverdue(out dtCreate));
            Assert.Equal(DateTime.Today, dtCreate);
        }
    }
}
