/*
 * Compares dotted version strings part by part as integers, returning -1, 0 or 1.
 */
namespace Torritia;

// What the numbers say: the same rule the worker runs on
public static class Versions
{
    /// <summary>
    /// For example, 2.9.0 against 2.10.0 stops at the second part where 9 &lt; 10, giving -1; a
    /// null string or a non-numeric part counts as 0.
    /// </summary>
    public static int Compare(string a, string b)
    {
        static int[] Parts(string s) =>
            (s ?? "").Split('.').Select(p => int.TryParse(p, out var n) ? n : 0).ToArray();
        var pa = Parts(a); var pb = Parts(b);
        for (int i = 0; i < Math.Max(pa.Length, pb.Length); i++)
        {
            int x = i < pa.Length ? pa[i] : 0, y = i < pb.Length ? pb[i] : 0;
            if (x != y) return x < y ? -1 : 1;
        }
        return 0;
    }
}
