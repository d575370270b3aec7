using System.Text.Json.Nodes;

namespace GarleZa.Core.Codec;

public static class JsonCells
{
    /// <summary>
    /// Strict integer JSON extraction. Unlike a raw narrowing cast, this rejects
    /// NaN, infinity, fractions, and other finite values that do not fit in a long.
    /// </summary>
    public static bool TryLong(JsonNode? node, out long result)
    {
        result = 0;
        if (node is not JsonValue value) return false;
        // Exact integer reads come first; the double path then admits whole-number forms such as
        // 3.0 or 1e3.
        if (value.TryGetValue<long>(out result)) return true;
        // A value built in code from int, short or uint reads only as its own type, so each is
        // tried.
        if (value.TryGetValue<int>(out int i)) { result = i; return true; }
        if (value.TryGetValue<short>(out short shortValue)) { result = shortValue; return true; }
        if (value.TryGetValue<uint>(out uint unsigned)) { result = unsigned; return true; }
        // ±9.2e18 lies inside long's range, so the cast cannot overflow; larger whole doubles are
        // rejected.
        if (value.TryGetValue<double>(out double number)
            && double.IsFinite(number) && number == Math.Floor(number)
            && number >= -9.2e18 && number <= 9.2e18)
        {
            result = (long)number;
            return true;
        }
        return false;
    }
}
