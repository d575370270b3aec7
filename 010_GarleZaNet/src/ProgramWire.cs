/*
 * Builds and reads the JSON messages that carry a career program between peers. The state message
 * holds the saved program together with per-contract mission proof, and the result message answers
 * one program action. `Encode` and `Decode` mirror each other. `Encode` writes the version,
 * session, revision, captured program and one proof entry for every active contract. `Decode`
 * checks the version and the proof shape, then restores the program. It then requires exactly one
 * well-formed proof entry for each active contract of that restored program. `Decode` rethrows the
 * library's argument, format and overflow failures as `JsonException`, so callers handle a single
 * exception type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using GarleZa.Core.Career;
using GarleZa.Core.Codec;
using GarleZa.Core.Missions;
using GarleZa.Persistence;

namespace GarleZa.Net
{
    internal static class ProgramWire
    {
        internal const string StateMessage = "program_state";
        internal const string ActionMessage = "program_action";
        internal const string ResultMessage = "program_action_result";
        /// <summary>
        /// `Decode` requires this exact number, so a message written with any other version is
        /// rejected.
        /// </summary>
        internal const int Version = 1;

        // The outcome of a program action, sent back with its session and request number.
        internal static JsonObject ActionResult(ProgramActionOutcome result, Guid session, ulong request)
        {
            JsonObject message = NetProtocol.Message(ResultMessage);
            // The "N" format gives the session as 32 hex digits without hyphens. Both message
            // kinds use this form.
            message["session"] = session.ToString("N");
            message["req"] = request;
            message["action"] = result.Action.ToString();
            message["target"] = result.Target;
            message["success"] = result.Succeeded;
            message["error"] = result.Refusal;
            message["instance"] = result.InstanceId;
            return message;
        }

        internal static JsonObject Encode(ProgramState program, IReadOnlyDictionary<string, MissionState> proof,
            Guid session, ulong revision)
        {
            var contracts = new JsonArray();
            foreach (ProgramContractInstance contract in program.Contracts.Active)
            {
                // A contract with no recorded proof still gets an empty state carrying only its
                // id. This keeps every active contract present in the proof, which `Decode`
                // requires.
                MissionState state = proof.GetValueOrDefault(contract.Id) ?? new MissionState { MissionId = contract.Id };
                var satisfied = new JsonArray();
                foreach (string id in state.SatisfiedObjectiveIds)
                {
                    satisfied.Add(id);
                }
                var progress = new JsonObject();
                foreach (KeyValuePair<string, double> item in state.ObjectiveProgress)
                {
                    progress[item.Key] = item.Value;
                }
                contracts.Add(new JsonObject
                {
                    ["id"] = state.MissionId,
                    ["anchor"] = state.AnchorVesselId,
                    ["satisfied"] = satisfied,
                    ["progress"] = progress
                });
            }
            JsonObject message = NetProtocol.Message(StateMessage);
            message["version"] = Version;
            message["session"] = session.ToString("N");
            message["revision"] = revision;
            // The program is captured into a save form and encoded with the save codec. `Decode`
            // reverses this with the codec's `Decode` followed by `Restore`.
            message["program"] = ProgramSaveCodec.Encode(ProgramSave.Capture(program));
            message["proof"] = contracts;
            return message;
        }

        internal static (ProgramState Program, IReadOnlyDictionary<string, MissionState> Proof) Decode(JsonObject message)
        {
            try
            {
                // The filter below only converts argument, invalid-operation, format and overflow
                // exceptions, such as a `GetValue` call on a node of the wrong type. Other
                // exceptions pass through unchanged.
                return DecodeCore(message);
            }
            catch (Exception exception) when (exception is ArgumentException or InvalidOperationException
                or FormatException or OverflowException)
            {
                throw new JsonException("Invalid program presentation.", exception);
            }
        }

        private static (ProgramState Program, IReadOnlyDictionary<string, MissionState> Proof)
            DecodeCore(JsonObject message)
        {
            // A missing version reads as null, which is not equal to `Version`, so the message is
            // rejected. A proof array with more than 3 entries is also refused before any other
            // parsing.
            if (message["version"]?.GetValue<int>() != Version || message["proof"] is not JsonArray contracts
                || contracts.Count > 3)
            {
                throw new JsonException("Invalid program presentation.");
            }
            // A missing program node or a null codec result ends decoding with a `JsonException`.
            ProgramState program = ProgramSaveCodec.Decode(message["program"])?.Restore()
                ?? throw new JsonException("Missing program presentation.");
            // The ids of the restored program's active contracts, compared ordinally. Every proof
            // entry must name one of these ids.
            var expected = program.Contracts.Active.Select(i => i.Id).ToHashSet(StringComparer.Ordinal);
            var proof = new Dictionary<string, MissionState>(StringComparer.Ordinal);
            foreach (JsonNode node in contracts)
            {
                // Each entry must be an object with a string id from the expected set that has not
                // been seen yet. It must also have a `satisfied` array and a `progress` object,
                // each with at most 64 entries.
                if (node is not JsonObject item || item["id"]?.GetValue<string>() is not { } id
                    || !expected.Contains(id) || proof.ContainsKey(id)
                    || item["satisfied"] is not JsonArray satisfiedNode || item["progress"] is not JsonObject progressNode
                    || satisfiedNode.Count > 64 || progressNode.Count > 64)
                {
                    throw new JsonException("Invalid contract presentation.");
                }
                var satisfied = new HashSet<string>(StringComparer.Ordinal);
                foreach (JsonNode value in satisfiedNode)
                {
                    // `satisfied.Add` returns false for a repeat, so an objective listed twice
                    // rejects the whole message, as does any id that fails
                    // `ProgramContentIds.Valid`.
                    if (value?.GetValue<string>() is not { } objective || !ProgramContentIds.Valid(objective) || !satisfied.Add(objective))
                    {
                        throw new JsonException("Invalid objective presentation.");
                    }
                }
                var progress = new Dictionary<string, double>(StringComparer.Ordinal);
                foreach (KeyValuePair<string, JsonNode> pair in progressNode)
                {
                    // A null progress value becomes NaN, so the finite check rejects it. For
                    // example, 0.5 is accepted, while -1 and infinity are refused.
                    double value = pair.Value?.GetValue<double>() ?? double.NaN;
                    if (!ProgramContentIds.Valid(pair.Key) || !double.IsFinite(value) || value < 0)
                    {
                        throw new JsonException("Invalid objective progress.");
                    }
                    progress.Add(pair.Key, value);
                }
                // The anchor is optional and may be null. If present, it must pass the same id
                // check as the objectives.
                string? anchor = item["anchor"]?.GetValue<string>();
                if (anchor != null && !ProgramContentIds.Valid(anchor))
                {
                    throw new JsonException("Invalid objective anchor.");
                }
                proof.Add(id, new MissionState
                {
                    MissionId = id,
                    SatisfiedObjectiveIds = satisfied,
                    ObjectiveProgress = progress,
                    AnchorVesselId = anchor
                });
            }
            // Unknown ids and duplicates were already refused, so equal counts mean every active
            // contract has an entry. For example, 2 active contracts with 1 proof entry fail as
            // incomplete.
            return proof.Count == expected.Count ? (program, proof)
                : throw new JsonException("Incomplete contract presentation.");
        }
    }
}
