using GarleZa.Net.Transport;

namespace GarleZa.Net;

/// <summary>One reading of the client's wire, prediction and simulation counters.</summary>
public readonly record struct NetworkCounters(
    double Now,
    NetworkRoute Route,
    bool HasRtt,
    double RttSeconds,
    double RttVariationSeconds,
    long BytesReceived,
    long BytesSent,
    long LostMotionUpdates,
    long HeldMotionUpdates,
    int UploadBacklogCharacters,
    int Reconnects,
    int PredictionRebuilds,
    double CorrectionMetres);
