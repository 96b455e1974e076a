using System;

namespace GoNetCommon
{
    public static class Extensions
    {
        public static string Left(this string s, int n) => s?.Substring(0, Math.Min(n, s.Length));

        public static int ToIntDef(this string s, int def) => int.TryParse(s, out int v) ? v : def;

        public static bool GetBit(this int v, int bit) => ((v >> bit) & 1) == 1;
    }
}

namespace GoNetCommon.Consts
{
    /// <summary>Status of an export order (EKSPHEAD) and of its rows (EKSPDETAIL).</summary>
    public enum EKSPSTAT
    {
        PROCEEDED = 1,
        DONE = 2
    }

    /// <summary>Bit numbers of option fields.</summary>
    public static class EW
    {
        /// <summary>EKSPKONF.OPCJE: send a message to the order's author when it is skipped.</summary>
        public const int EKSPKONF_OPCJE_POWIAD_AUTORA_OSTRZ = 0;
    }

    /// <summary>Command line switches, given as -NAME=value or -NAME.</summary>
    public static class CmdLineArgs
    {
        public const string DBHOST = "DBHOST";
        public const string DBPATH = "DBPATH";
        public const string LOGLEVEL = "LOGLEVEL";
        public const string NOCLOSE = "NOCLOSE";
        public const string TEST = "TEST";
        public const string EKSPKONF_ID = "EKSPKONF_ID";
        public const string ZWZADANIA_ID = "ZWZADANIA_ID";
    }
}

namespace GoNetCommon.Utils
{
    public static class String
    {
        /// <summary>Polish plural: 1 pozycja, 2-4 (not 12-14) pozycje, else pozycji.</summary>
        public static string Odmien(int n, string jeden, string kilka, string wiele, bool zLiczba)
        {
            int a = Math.Abs(n);
            string s = a == 1 ? jeden : a % 10 >= 2 && a % 10 <= 4 && (a % 100 < 12 || a % 100 > 14) ? kilka : wiele;
            return zLiczba ? $"{n} {s}" : s;
        }
    }

    public static class StringList
    {
        /// <summary>The value of the first KEY=VALUE line of the text, else the default.</summary>
        public static string ValueNL(string lines, string key, string def)
        {
            foreach (string line in (lines ?? "").Split('\n'))
            {
                string[] kv = line.Split('=', 2);
                if (kv.Length == 2 && kv[0].Trim().Equals(key, StringComparison.OrdinalIgnoreCase))
                    return kv[1].Trim();
            }
            return def;
        }
    }
}
