/*
 * Holds three related values; Agents.Add(IEnumerable) builds one per agent for bulk adding.
 */
namespace Corrade.Cache;

public class CacheObject<TA, TB, TC> {
    public CacheObject(TA a, TB b, TC c) {
        A = a;
        B = b;
        C = c;
    }

    public TA A { get; set; }

    public TB B { get; set; }

    public TC C { get; set; }
}
