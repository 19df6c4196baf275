/*
 * NavLinks joins separately captured NavMeshes with bidirectional links. Add and AddOwned create
 * one link per agent type, keep every created link in Instances, and record each seam's two ends
 * and width in Ends. A Harmony prefix on NPCMovement.Update checks Ends to tell our links from
 * others. It moves the NPC across by hand, completes the link, and passes the crossing to Record
 * for the pacing count. Clear removes every link and resets the counters, while a Lease removes
 * only the seam it created.
 */
using HarmonyLib;
using Il2CppScheduleOne.NPCs;
using UnityEngine;
using UnityEngine.AI;

namespace MapExpansions.Source;

/// <summary>
/// NavMesh links between the meshes of captured scenes. An agent that reaches one of
/// our links is walked across it by hand and the link is completed at the far end;
/// crossings are counted per NPC, and an NPC that keeps crossing the same seam back
/// and forth toward the same destination gets a warning.
/// </summary>
internal static class NavLinks
{
    private const float FallbackSpeed = 1.5f;
    private const float SnapRadius = 1.5f;
    private const int PacingReversals = 4;
    /// <summary>
    /// Both thresholds are compared against squared distances, so a value of 1 means points within
    /// 1 m.
    /// </summary>
    private const float SameSpot = 1f;
    private const float SameEnd = 1f;

    private static int _crossings;

    private static readonly List<NavMeshLinkInstance> Instances = new();
    /// <summary>
    /// Holds the seam ends and width exactly as the caller passed them, before any snapping. IsOurs
    /// matches against these values, and Count reports seams rather than link instances.
    /// </summary>
    private static readonly List<(Vector3, Vector3, float)> Ends = new();
    private static readonly Dictionary<string, Tally> Tallies = new();

    public static int Count => Ends.Count;

    /// <summary>
    /// Reversals counts only unbroken alternation toward one goal. For example, crossings A→B, B→A,
    /// A→B, B→A and A→B toward the same destination give 4 reversals and a warning. Any crossing
    /// that does not reverse the previous one, or that heads elsewhere, resets the count to 0.
    /// </summary>
    private static void Record(string npc, Vector3 from, Vector3 to, Vector3 destination)
    {
        _crossings++;
        if (!Tallies.TryGetValue(npc, out var tally))
        {
            Tallies[npc] = new Tally { LastFrom = from, LastTo = to, LastDestination = destination, Total = 1 };
            Core.Log.Msg($"nav link: {npc} crossed a seam for the first time ({from} -> {to}); further crossings are counted, not logged");
            return;
        }

        tally.Total++;
        var reversed = (from - tally.LastTo).sqrMagnitude < SameSpot && (to - tally.LastFrom).sqrMagnitude < SameSpot;
        var sameGoal = (destination - tally.LastDestination).sqrMagnitude < SameEnd;
        tally.Reversals = reversed && sameGoal ? tally.Reversals + 1 : 0;
        tally.LastFrom = from;
        tally.LastTo = to;
        tally.LastDestination = destination;
        if (tally.Reversals < PacingReversals) return;

        // Warns at most once per NPC for any destination within 1 m of one already warned. Tallies
        // are keyed by object name, so NPCs that share a name share a tally.
        foreach (var warned in tally.WarnedDestinations)
        {
            if ((warned - destination).sqrMagnitude < SameEnd) return;
        }

        tally.WarnedDestinations.Add(destination);
        Core.Log.Warning($"nav link: {npc} crossed the seam {from} -> {to} back and forth {tally.Reversals + 1} times in a row toward {destination} " +
                         $"({tally.Total} crossings in total); it may be stuck walking back and forth");
    }

    internal static string Describe() => $"{_crossings} seam crossings by {Tallies.Count} NPCs";

    /// <summary>
    /// Snaps each end to the agent type's mesh within 1.5 m. If no mesh is found, it keeps the raw
    /// point and reports it afterwards. A failed AddLink is only logged, and the seam still goes
    /// into Ends even when no agent type got a link.
    /// </summary>
    public static void Add(Vector3 a, Vector3 b, float width, IEnumerable<int> agentTypes)
    {
        var added = 0;
        var unsnapped = new List<string>();
        foreach (var agent in agentTypes)
        {
            var filter = new NavMeshQueryFilter { agentTypeID = agent, areaMask = -1 };

            Vector3 Snap(Vector3 p, string end)
            {
                if (NavMesh.SamplePosition(p, out var hit, SnapRadius, filter))
                    return hit.position;
                unsnapped.Add(end + " for " + NavMesh.GetSettingsNameFromID(agent));
                return p;
            }

            // A negative costModifier leaves the cost to area 0. The link can be traversed in both
            // directions.
            var link = NavMesh.AddLink(new NavMeshLinkData
            {
                startPosition = Snap(a, "start"),
                endPosition = Snap(b, "end"),
                width = width,
                costModifier = -1f,
                bidirectional = true,
                area = 0,
                agentTypeID = agent
            });
            if (!link.valid)
            {
                Core.Log.Error($"nav link {a} -> {b}: AddLink failed for agent {NavMesh.GetSettingsNameFromID(agent)} ({agent})");
            }
            else
            {
                Instances.Add(link);
                added++;
            }
        }

        Ends.Add((a, b, width));
        Core.Log.Msg($"nav link {a} -> {b} width {width}: added for {added} agent types");
        if (unsnapped.Count > 0)
            Core.Log.Warning($"nav link {a} -> {b}: no NavMesh within {SnapRadius} m of the {string.Join(", ", unsnapped)}; that end may not connect");
    }

    /// <summary>
    /// A stricter variant that needs both ends on the mesh within 0.6 m for every agent type. Any
    /// miss or failed AddLink throws, and the lease is disposed to remove the links already made.
    /// If that cleanup also throws, both errors are raised together.
    /// </summary>
    internal static Lease AddOwned(Vector3 a, Vector3 b, float width, IEnumerable<int> agents)
    {
        var lease = new Lease { End = (a, b, width) };
        try
        {
            foreach (var agent in agents)
            {
                var filter = new NavMeshQueryFilter { agentTypeID = agent, areaMask = -1 };
                if (!NavMesh.SamplePosition(a, out var start, 0.6f, filter) || !NavMesh.SamplePosition(b, out var end, 0.6f, filter))
                    throw new InvalidOperationException($"state nav seam {a} -> {b}: missing endpoint for agent {agent}");

                var link = NavMesh.AddLink(new NavMeshLinkData
                {
                    startPosition = start.position,
                    endPosition = end.position,
                    width = width,
                    costModifier = -1f,
                    bidirectional = true,
                    area = 0,
                    agentTypeID = agent
                });
                if (!link.valid)
                    throw new InvalidOperationException($"state nav seam {a} -> {b}: AddLink failed for agent {agent}");
                lease.Links.Add(link);
                Instances.Add(link);
            }

            // The seam enters Ends only after every agent type succeeded. Added tells Dispose that
            // this entry exists to remove.
            Ends.Add(lease.End);
            lease.Added = true;
            return lease;
        }
        catch (Exception failure)
        {
            try
            {
                lease.Dispose();
            }
            catch (Exception cleanup)
            {
                throw new AggregateException("state seam and cleanup failed", failure, cleanup);
            }
            // Rethrows the original failure with its stack trace once cleanup succeeded.
            throw;
        }
    }

    public static void Clear()
    {
        foreach (var link in Instances)
            link.Remove();
        Core.Log.Msg($"nav links: removed {Instances.Count} link instances ({Ends.Count} seams), {Describe()}");
        Instances.Clear();
        Ends.Clear();
        Tallies.Clear();
        _crossings = 0;
    }

    /// <summary>
    /// Matches in either direction, comparing only horizontal distance. The tolerance is half the
    /// width plus 1 m, so a 2 m wide seam accepts ends within 2 m.
    /// </summary>
    private static bool IsOurs(Vector3 start, Vector3 end)
    {
        foreach (var (a, b, width) in Ends)
        {
            var tol = width * 0.5f + 1f;
            if ((Near(start, a, tol) && Near(end, b, tol)) || (Near(start, b, tol) && Near(end, a, tol)))
                return true;
        }
        return false;
    }

    private static bool Near(Vector3 p, Vector3 q, float tol)
    {
        var d = p - q;
        d.y = 0f;
        return d.magnitude < tol;
    }

    private sealed class Tally
    {
        internal int Total;
        internal int Reversals;
        internal Vector3 LastFrom;
        internal Vector3 LastTo;
        internal Vector3 LastDestination;
        internal readonly List<Vector3> WarnedDestinations = new();
    }

    internal sealed class Lease : IDisposable
    {
        /// <summary>
        /// Ends.Remove deletes the first equal tuple, so seams with identical ends and width remove
        /// one entry per disposal.
        /// </summary>
        internal (Vector3, Vector3, float) End;
        internal bool Added;
        internal readonly List<NavMeshLinkInstance> Links = new();

        public void Dispose()
        {
            foreach (var link in Links)
            {
                link.Remove();
                Instances.Remove(link);
            }
            Links.Clear();
            if (Added) Ends.Remove(End);
        }
    }

    [HarmonyPatch(typeof(NPCMovement), "Update")]
    private static class CrossPatch
    {
        /// <summary>
        /// Returning false skips vanilla Update for this frame while we move the NPC. If
        /// __runOriginal is already false, another prefix chose to skip, and this one stays out of
        /// the way.
        /// </summary>
        private static bool Prefix(NPCMovement __instance, bool __runOriginal)
        {
            if (!__runOriginal || Ends.Count == 0) return true;
            try
            {
                var agent = __instance._agent;
                if (agent == null || !agent.enabled || !agent.isOnOffMeshLink) return true;

                var data = agent.currentOffMeshLinkData;
                // Links from an OffMeshLink component carry that component; ours come from
                // NavMesh.AddLink and have none.
                if (data.offMeshLink != null) return true;
                if (!IsOurs(data.startPos, data.endPos)) return true;

                var t = agent.transform;
                // The transform sits baseOffset above the mesh point, so the target is raised by
                // the same amount.
                var target = data.endPos + Vector3.up * agent.baseOffset;
                var speed = agent.speed > 0.1f ? agent.speed : FallbackSpeed;
                // Moves at most speed × frame time per call, for example 3.5 m/s over 0.02 s gives
                // 0.07 m per frame.
                t.position = Vector3.MoveTowards(t.position, target, speed * Time.deltaTime);
                var facing = new Vector3(target.x - t.position.x, 0f, target.z - t.position.z);
                if (facing.sqrMagnitude > 0.0001f)
                    t.rotation = Quaternion.LookRotation(facing);
                // 0.0025 is 5 cm squared, so the link completes once the NPC is within 5 cm of the
                // raised end.
                if ((t.position - target).sqrMagnitude < 0.0025f)
                {
                    agent.CompleteOffMeshLink();
                    Record(__instance.gameObject.name, data.startPos, data.endPos, agent.destination);
                }
                return false;
            }
            catch (Exception e)
            {
                // Any exception leaves the crossing to the vanilla Update.
                Core.Log.Warning("nav link: could not walk " + __instance.gameObject.name + " across a seam, vanilla handles it as a ladder: " + e.Message);
                return true;
            }
        }
    }
}
