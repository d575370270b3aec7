/*
 * Runs probe steps one after another on a thread-pool task, writes each outcome into that step's
 * slot of the returned run, then judges all results into a report. The run holds the stop token,
 * the results and the stage text, and one context carries the device and relay factory to every
 * step.
 */
using System.Diagnostics;

namespace GarleZa.Net.Diagnostics;

/// <summary>
/// Runs the connection test in the background.
/// </summary>
public static class ConnectionTestRunner
{
    public static ConnectionTestRun Start(
        DeviceSnapshot device,
        Func<Task<RelayClient>> relayFactory,
        IReadOnlyList<ProbeStep>? steps = null)
    {
        steps ??= ConnectionTestSteps.Default();

        var run = new ConnectionTestRun(steps);
        var context = new ConnectionTestContext { Device = device, RelayFactory = relayFactory };

        // The start time is taken on the caller's thread, and Finished is set before the run is
        // returned, so callers can await it at once.
        run.Finished = Task.Run(() => ExecuteAsync(run, steps, context, DateTime.UtcNow));
        return run;
    }

    private static async Task ExecuteAsync(
        ConnectionTestRun run,
        IReadOnlyList<ProbeStep> steps,
        ConnectionTestContext context,
        DateTime started)
    {
        for (var i = 0; i < steps.Count; i++)
        {
            var step = steps[i];
            if (run.Token.IsCancellationRequested)
            {
                // After a stop, each remaining step still gets a Skip result, so every slot is
                // filled before the report is built.
                run.Set(i, ProbeResult.Skip(step.Id, step.Title, Loc.T("Stopped before this step.")));
                continue;
            }

            run.Set(i, ProbeResult.Running(step.Id, step.Title, ""));
            context.Stage = run.SetStage;

            var stopwatch = Stopwatch.StartNew();
            // Linking to the run token lets either a user stop or this step's own timeout cancel
            // the step.
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(run.Token);
            ProbeResult result;
            try
            {
                deadline.CancelAfter(step.Timeout);

                result = await step.Run(context, deadline.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (run.Token.IsCancellationRequested)
            {
                // This filter is checked first: on a user stop the linked deadline is cancelled
                // too, so the step is reported as Skip, not as a timeout.
                result = ProbeResult.Skip(step.Id, step.Title, Loc.T("Stopped."));
            }
            catch (OperationCanceledException) when (deadline.IsCancellationRequested)
            {
                result = ProbeResult.Failed(
                    step.Id,
                    step.Title,
                    Loc.F("Took longer than {0:0} s and was stopped.", step.Timeout.TotalSeconds),
                    Loc.T("A step that never finishes usually means the traffic is being blocked or dropped."));
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                // A cancellation from neither token, such as a request's own timeout, lands here.
                result = ProbeResult.Failed(
                    step.Id,
                    step.Title,
                    Loc.F("Could not run: {0}", ex is OperationCanceledException ? Loc.T("a request got no answer in time.") : ex.Message),
                    null);
            }

            run.Set(i, result with { Seconds = stopwatch.Elapsed.TotalSeconds });
        }

        run.SetStage("");

        var results = run.Snapshot();
        var verdict = HostVerdict.Judge(results);
        run.Complete(new ConnectionTestReport(started, context.Device, results, verdict));
    }
}
