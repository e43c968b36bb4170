using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace JoinFS
{
    static class Program
    {
        /// <summary>
        /// Null and empty input come back unchanged. Any other input loses the characters outside
        /// '!'..'~' at both ends, such as spaces and control characters, before the transform.
        /// </summary>
        public static String Obfuscate_String(String s, bool reverse, Int32 seed)
        {
            if (s == null)
                return null;
            if (s.Length == 0)
                return s;
            System.Text.StringBuilder newString = new System.Text.StringBuilder(s); // allow for modifying
            // trim start and end
            int i;
            // Scan backward for the last printable character. If there is none, i ends at -1 and
            // the whole buffer is removed.
            int n = newString.Length - 1;
            for (i = n; i >= 0; --i)
            {
                if (newString[i] >= '!' && newString[i] <= '~')
                    break;
            }
            if (i != n)
                newString.Remove(i + 1, newString.Length - i - 1);
            n = newString.Length - 1;
            for (i = 0; i <= n; ++i)
            {
                if (newString[i] >= '!' && newString[i] <= '~')
                    break;
            }
            if (i != 0)
                newString.Remove(0, i);
            // A string made only of spaces or control characters is empty here and skips the
            // transform.
            if (newString.Length == 0)
                return newString.ToString();

            // finally, obfuscate
            String table = "THEFIVBOXNGWZARDSJUMPQCKLYmywaftvexdzoquipsblchngjrk1407329685!\"#$%&'()*+,-./:;<=>?@[\\]^_`{|}~";
            n = newString.Length - 1;
            // The forward direction first replaces each character with '!' plus its position in
            // table. Characters not found in table stay as they are.
            if (!reverse) // replace chars
            {
                for (i = 0; i <= n; ++i)
                {
                    int index;
                    if (newString[i] < '!' || newString[i] > '~')
                        continue;
                    index = table.IndexOf(newString[i]);
                    if (index < 0)
                        continue;
                    newString[i] = (char)((Int32)'!' + index);
                }
            }
            Int32 direction = 0;
            // The fixed seed makes the offsets repeat for the same seed. One value is drawn per
            // printable character on each of the 11 passes, so a different character count shifts
            // the whole sequence.
            Random rnd = new Random(seed);
            for (int x = 0; x < 11; ++x)
            {
                int start, end;
                int val;
                // 11 - x - 1 and x always share parity, so both directions walk from the end on
                // even passes and from the start on odd ones.
                if ((((reverse ? x : 11 - x - 1) & 1) == 0))
                {
                    start = n;
                    end = -1;
                    direction = -1;
                }
                else
                {
                    start = 0;
                    end = n + 1;
                    direction = 1;
                }
                for (int j = start; j != end; j += direction)
                {
                    if (newString[j] < '!' || newString[j] > '~')
                        continue;
                    val = (Int32)newString[j] - (Int32)'!';
                    if (reverse)
                        val = (Int32)'~' - (Int32)'!' - val;

                    if (reverse)
                        val += rnd.Next((Int32)'~' - (Int32)'!'); // calculate a random offset for the next char we're updating
                    else
                        val -= rnd.Next((Int32)'~' - (Int32)'!');

                    // Values stay in 0..93, the 94 printable codes, and rnd.Next(93) gives 0..92,
                    // so one add or subtract of 94 restores the range. Example: 'A' (val 32) going
                    // forward with offset 40 gives -8, which wraps to 86 and is then mirrored to
                    // 93 - 86 = 7, writing '('.
                    if (val >= ((Int32)'~' - (Int32)'!' + 1))
                        val -= ((Int32)'~' - (Int32)'!' + 1);
                    else if (val < 0)
                        val += ((Int32)'~' - (Int32)'!' + 1);
                    if (!reverse)
                        val = (Int32)'~' - (Int32)'!' - val;
                    newString[j] = (char)(val + (Int32)'!');
                }
            }
            // The reverse direction finishes by replacing each printable character with the table
            // entry at its offset from '!'.
            if (reverse) // replace chars
            {
                for (i = 0; i <= n; ++i)
                {
                    if (newString[i] < '!' || newString[i] > '~')
                        continue;
                    int val = (Int32)newString[i] - (Int32)'!';
                    newString[i] = table[val];
                }
            }

            return newString.ToString();
        }

        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            // Headless and Update are read right after construction, so whatever the constructor
            // sets chooses the branch below.
            Main main = new Main();
            if (main.Headless)
            {
                // Headless runs have no message loop, so this thread polls every 100 ms until
                // Update is non-null.
                while (main.Update == null)
                    System.Threading.Thread.Sleep(100);
            }
            else if (main.Update == null)
            {
                // These settings must be applied before any window is created, which is why they
                // come before Initialize.
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                main.Initialize();
                Application.Run(main.MainForm);
            }
            // A null or empty Update skips _Update, while Close runs on every path.
            if (main.Update != null && main.Update.Length > 0)
                main._Update(main.Update);
            main.Close();
        }
    }
}
