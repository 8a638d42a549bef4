/*
 * Null counts as empty, and the result is always -1, 0 or 1. Each string keeps its own index,
 * because digit runs of different lengths are consumed as one unit.
 */
using System;

namespace ValteMex.NPM.BusinessLayer
{
    /// <summary>
    /// The logical string order of the shell: runs of digits compare by their number, so that
    /// "Port 2" comes before "Port 10"; other characters compare case-insensitively.
    /// </summary>
    internal static class UnsafeNativeMethods
    {
        public static int StrCmpLogicalW(string psz1, string psz2)
        {
            psz1 = psz1 ?? string.Empty;
            psz2 = psz2 ?? string.Empty;
            int i = 0, j = 0;
            while (i < psz1.Length && j < psz2.Length)
            {
                if (char.IsDigit(psz1[i]) && char.IsDigit(psz2[j]))
                {
                    int start1 = i, start2 = j;
                    while (i < psz1.Length && char.IsDigit(psz1[i])) i++;
                    while (j < psz2.Length && char.IsDigit(psz2[j])) j++;
                    // Leading zeros are dropped, then a longer run is a larger number and equal
                    // lengths compare ordinally, so no parsing or overflow occurs: 2 against 10
                    // gives -1, and 007 against 7 gives 0.
                    string number1 = psz1.Substring(start1, i - start1).TrimStart('0');
                    string number2 = psz2.Substring(start2, j - start2).TrimStart('0');
                    int result = number1.Length != number2.Length
                        ? number1.Length.CompareTo(number2.Length)
                        : string.CompareOrdinal(number1, number2);
                    if (result != 0)
                        return Math.Sign(result);
                }
                else
                {
                    int result = string.Compare(psz1[i].ToString(), psz2[j].ToString(), StringComparison.CurrentCultureIgnoreCase);
                    if (result != 0)
                        return Math.Sign(result);
                    i++;
                    j++;
                }
            }
            // When either string runs out, the one with fewer characters left sorts first: ab
            // against abc gives -1.
            return Math.Sign((psz1.Length - i).CompareTo(psz2.Length - j));
        }
    }
}
