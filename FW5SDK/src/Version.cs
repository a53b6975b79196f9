/*
 * Holds a version as four integers, parsed from dotted text or given directly, and orders two
 * versions by comparing those integers in turn, where the first unequal pair decides.
 */
using System;
using System.Linq;

namespace FW5SDK
{
    /// <summary>
    /// A four-part version "a.b.c.d"; missing parts are 0.
    /// </summary>
    public class Version
    {
        private int[] m_parts;

        public Version(string a_version)
        {
            string[] l_parts = a_version.Trim().Split('.');
            m_parts = new int[4];
            for (int i = 0; i < l_parts.Length && i < 4; i++)
                m_parts[i] = int.Parse(l_parts[i].Trim());
        }

        public Version(int a_major, int a_minor, int a_build, int a_revision)
        {
            m_parts = new int[] { a_major, a_minor, a_build, a_revision };
        }

        private static int Compare(Version a_left, Version a_right)
        {
            for (int i = 0; i < 4; i++)
            {
                if (a_left.m_parts[i] != a_right.m_parts[i])
                    return a_left.m_parts[i].CompareTo(a_right.m_parts[i]);
            }
            return 0;
        }

        public static bool operator <(Version a_left, Version a_right) { return Compare(a_left, a_right) < 0; }

        public static bool operator >(Version a_left, Version a_right) { return Compare(a_left, a_right) > 0; }

        public override string ToString()
        {
            return string.Join(".", m_parts.Select(p => p.ToString()).ToArray());
        }
    }
}
