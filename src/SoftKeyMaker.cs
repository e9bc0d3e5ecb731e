/*
 * Writes a license file in the row layout that LoadSoftKey reads, surrounding the meaningful
 * fields with random filler. Row 0 is the serial padded to 52 characters, rows 1–9 are filler and
 * row 10 is the license. Row 11 is the limit and row 12 the limit key, each padded, and rows 13–20
 * are filler. Filler is 32 hex characters followed by 20 characters of 0 or 1.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Threading;
using MelviRix.Log;


namespace MelviRix.iPQAnalyzer
{
    class SoftKeyMaker
    {
        private Random rand = new Random();
        /// <summary>
        /// MakeRandomChar indexes all 16 entries, while MakeRandomChar01 uses only the first two.
        /// </summary>
        private char[] charArray = new char[] { '0', '1', '2', '3', '4', '5', '6', '7', '8', '9', 'A', 'B', 'C', 'D', 'E', 'F' };

        public void WriteLicenseFile(String path,
                                    String serialNo,
                                    String license,
                                    Boolean isNoLimit,
                                    DateTime limitDate)

        {
            List<string> lines = new List<string>();
            string str = serialNo;
            // Pads the serial to 52 characters; a longer serial is written unchanged.
            for (int i = str.Length; i < 52; i++)
            {
                str += MakeRandomChar().ToString();
                Thread.Sleep(3);
            }
            lines.Add(str);

            for (int r = 1; r < 10; r++)
            {
                str = "";
                for (int i = 0; i < 32; i++)
                {
                    str += MakeRandomChar().ToString();
                    Thread.Sleep(3);
                }
                for (int i = 32; i < 52; i++)
                {
                    str += MakeRandomChar01().ToString();
                    Thread.Sleep(1);
                }
                lines.Add(str);
            }

            lines.Add(license);

            SoftKeyChecker chk = new SoftKeyChecker();
            string limit = "";
            string limitkey = "";
            // An unlimited limit starts with 4E, which GetLimitDate treats as no expiry since it
            // lacks the 01 prefix. A dated limit is 01 plus the eight digits from CreateLimit.
            // Both are ten characters long.
            if (isNoLimit)
            {
                limit = "4E";
                for (int i = 2; i < 10; i++)
                {
                    limit += MakeRandomChar().ToString();
                    Thread.Sleep(2);
                }
                str = limit;
                for (int i = 10; i < 32; i++)
                {
                    str += MakeRandomChar().ToString();
                    Thread.Sleep(2);
                }
                for (int i = 32; i < 52; i++)
                {
                    str += MakeRandomChar01().ToString();
                    Thread.Sleep(1);
                }
                lines.Add(str);
            }
            else
            {
                limit = "01";
                limit += chk.CreateLimit(limitDate);
                str = limit;
                for (int i = 10; i < 32; i++)
                {
                    str += MakeRandomChar().ToString();
                    Thread.Sleep(2);
                }
                for (int i = 32; i < 52; i++)
                {
                    str += MakeRandomChar01().ToString();
                    Thread.Sleep(1);
                }
                lines.Add(str);
            }
            // The key is the MD5 hex of the ten-character limit alone, which CheckLisence
            // recomputes and compares.
            chk.CreateLicense("", limit, new byte[] { }, out limitkey);
            str = limitkey;
            for (int i = 32; i < 52; i++)
            {
                str += MakeRandomChar01().ToString();
                Thread.Sleep(1);
            }
            lines.Add(str);

            for (int r = 13; r < 21; r++)
            {
                str = MakeRandomLines();
                lines.Add(str);
            }

            try
            {
                // Creates the parent folder if needed. Any failure is logged and then thrown on to
                // the caller.
                string dir = Path.GetDirectoryName(path);
                if (!Directory.Exists(dir)) 
                    Directory.CreateDirectory(dir);

                System.IO.File.WriteAllLines(path, lines);
            }
            catch(Exception ex)
            {
                LogWriter.Instance.WriteToLog(EventLogEntryType.Information, string.Format(
                        "Failed to write license file. Path:{0}, SerialNo:{1}, Exception:{2}", path, serialNo, ex));
                throw ex;
            }
        }

        private char MakeRandomChar()
        {
            int rndValue = rand.Next(0, 16);
            return charArray[rndValue];
        }
        private char MakeRandomChar01()
        {
            int rndValue = rand.Next(0, 2);
            return charArray[rndValue];
        }
        private string MakeRandomLines()
        {
            string str = "";
            for (int j = 0; j < 32; j++)
            {
                str += MakeRandomChar().ToString();
                Thread.Sleep(2);
            }
            for (int j = 32; j < 52; j++)
            {
                str += MakeRandomChar01().ToString();
                Thread.Sleep(1);
            }
            return str;
        }
    }
}
