/*
 * Bounds a parsed JSON tree by walking it depth-first with one shared node budget and rejecting
 * any array over the length limit.
 */
using System.Text.Json.Nodes;

namespace GarleZa.Net;

internal static class JsonShape
{
    /// <summary>
    /// Whether a parsed document stays within a node budget and an array length limit.
    /// </summary>
    public static bool Within(JsonNode node, int maximumNodes, int maximumArray)
    {
        int budget = maximumNodes;
        return Walk(node, ref budget, maximumArray);
    }

    static bool Walk(JsonNode node, ref int budget, int maximumArray)
    {
        if (--budget < 0) return false;
        if (node is JsonArray array)
        {
            // A container with more children than the remaining budget fails before any child is
            // visited: with a budget of 3, a three-element array leaves 2 after counting itself
            // and is rejected at once.
            if (array.Count > maximumArray || array.Count > budget) return false;
            for (int i = 0; i < array.Count; i++)
                if (!Walk(array[i]!, ref budget, maximumArray)) return false;
            return true;
        }
        if (node is JsonObject obj)
        {
            if (obj.Count > budget) return false;
            foreach (var (_, child) in obj)
                if (!Walk(child!, ref budget, maximumArray)) return false;
        }
        return true;
    }
}
