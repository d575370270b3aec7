/*
 * Declares an internal JSON output interface whose writes are all keyed, along with several option
 * enums.
 */
using System.Text.Json.Nodes;

namespace GarleZa.Persistence;

/// <summary>
/// Every call takes a key, so each value, node, object or array is written as a named entry.
/// Objects and arrays are opened and closed by separate Start and End calls.
/// </summary>
internal interface IJsonSink
{
    void StartObject(string key);
    void EndObject();
    void StartArray(string key);
    void EndArray();
    void Value(string key, string value);
    void Value(string key, bool value);
    void Value(string key, int value);
    void Value(string key, uint value);
    void Value(string key, long value);
    void Value(string key, double value);
    void Value(string key, float value);
    void Node(string key, JsonNode node);
    void NodeCopy(string key, JsonNode node);
}

/// <summary>
/// These enums use default ordinals starting at zero, so inserting a member changes the numeric
/// value of every member after it.
/// </summary>
public enum AntiAliasingLevel
{
    Off,
    Balanced,
    Quality
}

public enum BodyStudioOrbitShape
{
    Apsides,
    SemiMajorAxis,
    Period
}

public enum ChatDisplayMode
{
    Recent,
    Always,
    Hidden
}

public enum DesktopPlatform
{
    Windows,
    Linux,
    MacOS
}

public enum PlacementPrecision
{
    Grid,
    Tenth,
    Twentieth,
    Centi,
    Free
}

public enum SavedCraftPlacement
{
    Keep,
    Ground,
    Park
}

public enum ScreenOrientationMode
{
    Portrait,
    Landscape,
    Auto
}

public enum TemperatureUnit
{
    Celsius,
    Fahrenheit
}
