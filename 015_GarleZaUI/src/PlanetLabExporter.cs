using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using GarleZa.Core.Bodies;
using GarleZa.Core.Galaxy;
using GarleZa.Mods;
using Godot;

namespace GarleZa.UI;

/// <summary>Where the planet lab sends an orbital body once its knobs are worth keeping.</summary>
internal sealed class PlanetLabExporter
{
    /// <summary>
    /// One export slot and one bake slot. Each is cleared only by its own poll, once the task has
    /// set Done.
    /// </summary>
    private Job? _job;
    private PictureJob? _pictureJob;

    /// <summary>True while an export or a bake is in flight or not yet collected.</summary>
    public bool Busy => _job != null || _pictureJob != null;

    /// <summary>
    /// Bakes the body's current appearance at <paramref name="size"/> pixels for the studio's
    /// reference picture. <paramref name="orientation"/> is the preview camera's rotation
    /// row-major, which tilts the bake to show the same face the player was looking at.
    /// </summary>
    public void BeginPicture(BodyGeneratedArt art, BodyAppearance appearance, float[] orientation, int size)
    {
        // A bake is dropped without notice while an export or another bake is still pending or
        // uncollected.
        if (Busy)
        {
            return;
        }

        // The orientation is cloned, so later writes to the caller's array change neither the bake
        // nor the view returned with it.
        var job = new PictureJob
        {
            View = (float[])orientation.Clone(),
        };
        _pictureJob = job;
        // The task captures the local job rather than the field, so clearing the field on poll
        // doesn't affect the running work.
        Task.Run(() =>
        {
            try
            {
                var (faceLon, faceLat, _) = PlanetArtBaker.FaceOf(job.View);
                var view = art.WithFace(faceLon, faceLat, 0.0);
                // A shaded picture: the bake carries its own light, as the studio shows it.
                var rgba = PlanetArtBaker.Bake(view, appearance, size, null);
                var image = Image.CreateFromData(size, size, false, Image.Format.Rgba8, rgba);
                job.Png = image.SavePngToBuffer();
            }
            catch (Exception error)
            {
                // Failures are stored rather than thrown; the poll that collects the job reports
                // them.
                job.Failure = error;
            }
            finally
            {
                // Done is volatile and written last, so a poller that sees it true also sees Png
                // or Failure.
                job.Done = true;
            }
        });
    }

    /// <summary>The finished bake, paired with the camera orientation it was taken from; null while still in flight.</summary>
    public byte[] PollPicture(out bool failed, out float[]? view)
    {
        failed = false;
        // The view is reported even while the bake is running. It is null only when no bake was
        // started.
        view = _pictureJob?.View;
        var job = _pictureJob;
        if (job == null || !job.Done)
        {
            return null;
        }
        // The slot is freed on failure too, so the next bake can start.
        _pictureJob = null;
        if (job.Failure != null)
        {
            GD.PushWarning("Planet lab picture bake failed: " + job.Failure);
            failed = true;
            return null;
        }
        return job.Png;
    }

    /// <summary>Kicks the export off; the baking happens in a task, the writing once it is polled.</summary>
    public void Begin(string name, PlanetLabModel model, BodyDef body,
        float[] orientation, int pictureSize)
    {
        // Only another export blocks this; a picture bake in flight does not.
        if (_job != null)
        {
            return;
        }
        // This throws on the caller's thread before a job is registered, so the export slot stays
        // free.
        var art = body.Appearance?.GeneratedArt
            ?? throw new InvalidOperationException("This planet has no painted picture to export.");
        // The name is trimmed once here, so the toast and the written mod use the same name.
        var job = new Job
        {
            Name = name.Trim(),
            Json = model.CurrentJson(),
            Art = art,
            Appearance = body.Appearance!,
            Orientation = (float[])orientation.Clone(),
            Seed = model.Seed,
        };
        _job = job;
        Task.Run(() =>
        {
            try
            {
                // One bake: the PNG the mod ships with is taken from the orientation the camera was at.
                var size = pictureSize;
                var (faceLon, faceLat, _) = PlanetArtBaker.FaceOf(job.Orientation);
                var view = job.Art.WithFace(faceLon, faceLat, 0.0);
                var rgba = PlanetArtBaker.Bake(view, job.Appearance, size);
                var image = Image.CreateFromData(size, size, false, Image.Format.Rgba8, rgba);
                job.Png = image.SavePngToBuffer();
            }
            catch (Exception error)
            {
                job.Failure = error;
            }
            finally
            {
                job.Done = true;
            }
        });
    }

    /// <summary>
    /// The finished export's toast, or null while it is still running. <paramref name="succeeded"/>
    /// says whether a mod was actually written.
    /// </summary>
    public string Poll(out bool succeeded)
    {
        succeeded = false;
        var job = _job;
        if (job == null || !job.Done)
        {
            return null;
        }
        // The slot is cleared before writing, so a write that throws still frees it for the next
        // export.
        _job = null;
        if (job.Failure != null)
        {
            GD.PushWarning("Planet lab export failed: " + job.Failure);
            return Loc.T("Export failed. See the log for details.");
        }
        try
        {
            // Writing happens on the polling thread, not in the bake task.
            Write(job);
            succeeded = true;
            return Loc.F("Exported \"{0}\". Enable it under Mods to fly there.", job.Name);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException
            or InvalidOperationException or ArgumentException)
        {
            return Loc.F("Export failed: {0}", error.Message);
        }
    }

    private static string Write(Job job)
    {
        var stock = new HashSet<string>();
        foreach (var body in SolarSystem.DefaultCatalog())
        {
            stock.Add(body.Id);
        }
        var mods = new ModStore(null, "mods");
        return PlanetLabExport.WriteMod(mods, job.Name, job.Json, job.Seed, job.Orientation,
            job.Png, stock);
    }

    /// <summary>
    /// The task writes Png and Failure, and they are read only after Done.
    /// </summary>
    private sealed class Job
    {
        public byte[] Png;
        public Exception Failure;
        public volatile bool Done;
        public required string Name { get; init; }
        public required JsonObject Json { get; init; }
        public required BodyGeneratedArt Art { get; init; }
        public required BodyAppearance Appearance { get; init; }
        public required float[] Orientation { get; init; }
        public required ulong Seed { get; init; }
    }

    private sealed class PictureJob
    {
        public byte[] Png;
        public Exception Failure;
        public volatile bool Done;
        public required float[] View { get; init; }
    }
}
