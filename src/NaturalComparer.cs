/*
 * Orders strings so that runs of digits compare by numeric value, e.g. a2 before a10, with spaces
 * ignored. Each string's split pieces are cached in a dictionary until Dispose clears it.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace EvraRio
{
    public class NaturalComparer : Comparer<string>, System.IDisposable
    {
        Dictionary<string, string[]> table = new Dictionary<string, string[]>();

        public void Dispose()
        {
            table.Clear();
            table = null;
        }

        public override int Compare(string x, string y)
        {
            // Identical strings return 0 without touching the cache.
            if (x == y) 
                return 0;

            string[] x1, y1;
            if (!table.TryGetValue(x, out x1))
            {
                // Because the pattern has a capturing group, the digit runs are kept: a10b splits
                // into a, 10, b.
                x1 = Regex.Split(x.Replace(" ", ""), "([0-9]+)");
                table.Add(x, x1);
            }

            if (!table.TryGetValue(y, out y1))
            {
                y1 = Regex.Split(y.Replace(" ", ""), "([0-9]+)");
                table.Add(y, y1);
            }

            for (int i = 0; i < x1.Length && i < y1.Length; i++)
            {
                if (x1[i] != y1[i])
                    return PartCompare(x1[i], y1[i]);
            }
            // When every shared piece is equal, the string with more pieces sorts first.
            if (y1.Length > x1.Length)
            {
                return 1;
            }
            else if (x1.Length > y1.Length)
            {
                return -1;
            }
            else
            {
                return 0;
            }
        }

        static int PartCompare(string left, string right)
        {
            // If either piece is not an int, including digit runs too long for int, the two pieces
            // are compared as culture-sensitive strings.
            if (!int.TryParse(left, out var x))
                return left.CompareTo(right);

            return int.TryParse(right, out var y)
                ? x.CompareTo(y)
                : left.CompareTo(right);
        }
    }
}
