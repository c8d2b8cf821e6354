/*
 * Makes random guid strings whose first character marks them as synced or not: synced ones start
 * with a letter and non-synced ones with a digit, and IsSyncGuid reads that mark back.
 */
using System;

namespace GarraNor
{
    public class GuidManager
    {
        public GuidManager()
        {
        }

        public static string GenSyncedGuid()
        {
            bool numeric = false;
            string guid;
            do
            {
                guid = Guid.NewGuid().ToString();
                // The default guid text is lowercase hex, so its first character is 0-9, which
                // parses and forces a retry here, or a-f, which ends the loop.
                numeric = int.TryParse(guid[0].ToString(), out _);
            }
            while (numeric);
            return guid;
        }

        public static string GenNonSyncedGuid()
        {
            bool numeric = false;
            string guid;
            do
            {
                guid = Guid.NewGuid().ToString();
                numeric = int.TryParse(guid[0].ToString(), out _);
            }
            while (!numeric);
            return guid;
        }

        public static bool IsSyncGuid(string guid)
        {
            if (string.IsNullOrEmpty(guid))
            {
                return false;
            }
            // Null or empty counts as not synced; e.g. "3f2a..." gives false and "b7c1..." gives
            // true.
            bool isNum = int.TryParse(guid[0].ToString(), out _);
            if (isNum) return false;
            return true;
        }
    }
}
