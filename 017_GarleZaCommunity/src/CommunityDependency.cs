namespace GarleZa.Community;

/// <summary>Another community mod a mod needs loaded alongside it.</summary>
public sealed record CommunityDependency
{
    /// <summary>Initialises the dependency.</summary>
    /// <param name="PackageId">The package id the dependency publishes under.</param>
    /// <param name="ModId">The mod id the dependency installs as, when known.</param>
    /// <param name="Title">The dependency's display title, when known.</param>
    /// <param name="Version">The version of the dependency.</param>
    /// <param name="Bundled">Whether the dependency ships inside the same archive.</param>
    public CommunityDependency(string PackageId, string? ModId, string? Title, string Version, bool Bundled)
    {
        // Record equality compares all five values, so two entries for the same package that
        // differ only in Title or Bundled are not equal.
        this.PackageId = PackageId;
        this.ModId = ModId;
        this.Title = Title;
        this.Version = Version;
        this.Bundled = Bundled;
    }

    /// <summary>The package id the dependency publishes under.</summary>
    public string PackageId { get; init; }

    /// <summary>The mod id the dependency installs as, or <see langword="null"/> when it is
    /// not known.</summary>
    public string? ModId { get; init; }

    /// <summary>The dependency's display title, for messages a player reads.</summary>
    public string? Title { get; init; }

    /// <summary>The version of the dependency.</summary>
    public string Version { get; init; }

    /// <summary>Whether the dependency ships inside the same archive rather than coming from
    /// the catalogue.</summary>
    public bool Bundled { get; init; }

    /// <summary>Splits the dependency into its parts.</summary>
    public void Deconstruct(out string PackageId, out string? ModId, out string? Title, out string Version, out bool Bundled)
    {
        // Out parameters keep the constructor's order, so positional deconstruction mirrors
        // positional construction; keep both lists in step when adding a property.
        PackageId = this.PackageId;
        ModId = this.ModId;
        Title = this.Title;
        Version = this.Version;
        Bundled = this.Bundled;
    }
}
