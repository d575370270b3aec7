/*
 * Extension helpers that read a JSON number, reject NaN and infinities, and put the node's path in
 * the error message. The save and blueprint variants differ only in the exception type.
 */
using System.Text.Json.Nodes;

namespace GarleZa.Persistence;

internal static class JsonNumericValidation
{
    internal static double GetFiniteSaveDouble(this JsonNode node)
    {
        var value = node.GetValue<double>();
        return double.IsFinite(value)
            ? value
            : throw new SavegameCodecException("Number at " + node.GetPath() + " must be finite.");
    }

    internal static double GetFiniteBlueprintDouble(this JsonNode node)
    {
        return FiniteBlueprintDouble(node.GetValue<double>(), node);
    }

    /// <summary>
    /// Lets a caller that already holds the double check it against the node's path.
    /// </summary>
    internal static double FiniteBlueprintDouble(double value, JsonNode node)
    {
        return double.IsFinite(value)
            ? value
            : throw new BlueprintCodecException("Number at " + node.GetPath() + " must be finite.");
    }
}
