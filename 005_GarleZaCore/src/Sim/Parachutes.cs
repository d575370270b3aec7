/*
 * Describes parachute state. A fixed block of per-canopy physics sits inline in a rigging struct
 * that also holds the carrier's position, velocity, body, ages and detachment. Deploy results and
 * reefed or full deployment stages complete the vocabulary.
 */
using GarleZa.Core.Maths;

namespace GarleZa.Core.Sim;

/// <summary>
/// InlineArray gives exactly four canopy slots stored inside the struct with no heap array, so
/// copying a rigging copies all four states; the Count field beside it doesn't change the slot
/// count.
/// </summary>
[System.Runtime.CompilerServices.InlineArray(4)]
public struct ParachuteCanopyBuffer
{
    private ParachuteCanopyState _element;
}

public struct ParachuteCanopyState
{
    public Vec2D Offset;
    public Vec2D RelativeVelocity;
    public Vec2D TailOffset;
    public Vec2D TailRelativeVelocity;
    public double Angle;
    public double AngularVelocity;
    public double Inflation;
    public double Load;
    public double Shear;
    public double Tension;
    public double ContactSeconds;
    public double RopeLength;
    public double CompressionLeft;
    public double CompressionRight;
}

public enum ParachuteDeployResult
{
    Success,
    AlreadyDeployed,
    AlreadyCut,
    NotSemiDeployed,
    NoAtmosphere,
    TooFast,
    TooSlow,
    TooHigh,
    NotAParachute,
    NoSuchPart,
    InsideFairing,
    BurnedWithGas,
    SeveredByShroud,
    Severed,
    Culled,
}

public enum ParachuteDeployment : byte
{
    Reefed,
    Full,
}

public struct ParachuteRigging
{
    public int Count;
    public ParachuteCanopyBuffer Canopies;
    public Vec2D CarrierPosition;
    public Vec2D CarrierVelocity;
    public string BodyId;
    public double Age;
    public double DetachedAge;
    public bool Detached;
}
