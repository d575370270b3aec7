namespace GarleZa.Core.Rocket.Blueprint;

/// <summary>A part's four faces in the direction order the grid uses (0 top, 1 right, 2 bottom, 3 left).</summary>
public enum BuildFace { Top, Right, Bottom, Left }
