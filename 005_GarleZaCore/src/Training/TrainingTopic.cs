namespace GarleZa.Core.Training;

/// <summary>One topic of the training ground's library, listed by the browser.</summary>
public sealed record TrainingTopic(string Id, string Title, string Summary);
