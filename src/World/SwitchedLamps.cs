using System;
using System.Collections.Generic;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Misc;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace MapExpansions.World;

// Some decorations light up only while a switch is on: a street lamp's
// bulb, the storefront signs above a shop sign. Their switch does not travel
// with them, so its lights, which do, would never match it: a lit lamp under
// a dark switch, or one that no longer reacts at all.
//
// Following keeps the vanilla objects untouched. Every lamp light is switched
// through its OptimizedLight where it has one and directly otherwise, and
// every glowing surface gets the emissive or dark material of its
// ToggleableLight, all while the switch is on. Only material slots and light
// states change.
internal static class SwitchedLamps
{
    // Five polls a second are fast next to a switch a player flicks.
    private const float Interval = 0.2f;

    // A main lamp has its own bulb under the same independent-visual discipline
    // as its furniture, so it gets its own visual first and the copied mesh
    // becomes the searched fallback.
    private const string IndependentVisual = "MapExpansions independent visual";

    // A light switch inside the expansion follows its freshly spawned twin by
    // copy id instead of an original-world path.
    internal const string CopyPrefix = "copy:";

    // How long a lamp waits for its spawned switch before the wait is reported
    // once.
    private const float CopyWaitWarning = 30f;
    private static float _next;
    private static readonly List<Group> Groups = new List<Group>();

    internal static List<Surface> Capture(GameObject copy)
    {
        var surfaces = new List<Surface>();
        // Inactive children are included. Each mesh becomes its own Surface sharing its
        // ToggleableLight's slot index and materials.
        foreach (var toggled in copy.GetComponentsInChildren<ToggleableLight>(true))
        {
            var meshes = toggled.lightSurfacesMeshes;
            if (meshes == null)
                continue;
            foreach (var mesh in meshes)
                if (mesh != null)
                    surfaces.Add(new Surface
                    {
                        Renderer = mesh,
                        Index = toggled.MaterialIndex,
                        On = toggled.lightOnMat,
                        Off = toggled.lightOffMat,
                    });
        }
        return surfaces;
    }

    internal static void Follow(string name, string expansion, string owner, GameObject copy, string path,
        List<Surface> surfaces)
    {
        ModularSwitch sw = null;
        string copyId = null;
        if (path.StartsWith(CopyPrefix, StringComparison.Ordinal))
        {
            copyId = path.Substring(CopyPrefix.Length).Trim();
            // Trimming means an id of only spaces counts as empty too.
            if (copyId.Length == 0)
            {
                Core.Log.Error($"lamps: {name}: light switch '{path}' names no copy; its lamps keep their state");
                return;
            }
        }
        else
        {
            var target = MainCopies.FindMain(path);
            sw = target != null ? target.GetComponent<ModularSwitch>() : null;
            if (sw == null)
            {
                Core.Log.Error($"lamps: {name}: no ModularSwitch at '{path}'; its lamps keep their state");
                return;
            }
        }

        // A copied mesh that was turned off in favour of its independent
        // visual hands its surface to that visual.
        foreach (var surface in surfaces)
        {
            // Only a disabled renderer is redirected, and only when it has a child with that exact
            // name and a MeshRenderer.
            if (surface.Renderer.enabled)
                continue;
            var visual = surface.Renderer.transform.Find(IndependentVisual);
            var mesh = visual != null ? visual.GetComponent<MeshRenderer>() : null;
            if (mesh != null)
                surface.Renderer = mesh;
        }

        // Lights are gathered once, inactive ones included. Lights added to the copy later are not
        // switched.
        var lights = copy.GetComponentsInChildren<Light>(true);
        // The group is still added, so its removal is logged like any other.
        if (lights.Length == 0 && surfaces.Count == 0)
            Core.Log.Warning($"lamps: {name}: the copy has nothing to switch");
        Groups.Add(new Group
        {
            Name = name,
            Path = path,
            Owner = copy,
            Switch = sw,
            Lights = lights,
            Surfaces = surfaces,
            Expansion = copyId == null ? null : expansion,
            StateOwner = owner,
            CopyId = copyId,
            WaitingSince = Time.unscaledTime,
        });
        Core.Log.Msg(copyId == null
            ? $"lamps: {name} follows '{path}' with {lights.Length} lights and {surfaces.Count} glowing surfaces"
            : $"lamps: {name} follows the copied switch '{copyId}' with {lights.Length} lights and {surfaces.Count} glowing surfaces, once it is spawned");
    }

    internal sealed class Surface
    {
        public MeshRenderer Renderer;
        public int Index;
        public Material On;
        public Material Off;
    }

    private sealed class Group
    {
        public string Name;
        public string Path;
        public GameObject Owner;
        public ModularSwitch Switch;
        public Light[] Lights;
        public List<Surface> Surfaces;
        public bool? Last;
        public string Expansion;
        public string StateOwner;

        // While set, the lamp follows the matching copied switch of its
        // expansion instead of the original-world path.
        public string CopyId;
        public float WaitingSince;
        public bool Warned;
    }

    internal static void Tick()
    {
        // Unscaled time keeps polling running while the time scale is changed or zero.
        if (Groups.Count == 0 || Time.unscaledTime < _next)
            return;
        // Counts from now rather than from the last due time, so a long frame never causes
        // catch-up polls.
        _next = Time.unscaledTime + Interval;
        // Walks backwards so that RemoveAt drops a group without skipping the one after it.
        for (var i = Groups.Count - 1; i >= 0; i--)
        {
            var group = Groups[i];
            // A destroyed Unity object compares equal to null here, so this also catches copies
            // that were destroyed.
            if (group.Owner == null)
            {
                Core.Log.Msg($"lamps: {group.Name} is gone and no longer follows '{group.Path}'");
                Groups.RemoveAt(i);
                continue;
            }
            // Copy-id groups start with no switch, so this branch covers both a switch not yet
            // spawned and one that was destroyed.
            if (group.Switch == null && group.CopyId != null)
            {
                // Gone once, or not found yet: wait for the copied switch to
                // be spawned and look again each poll
                if (group.Last != null)
                {
                    Core.Log.Msg($"lamps: the copied switch '{group.CopyId}' of {group.Name} is gone; its lamps wait for it to be spawned again");
                    // Marks the switch as lost. WaitingSince restarts the CopyWaitWarning clock
                    // from now, not from Follow.
                    group.Last = null;
                    group.WaitingSince = Time.unscaledTime;
                }
                if (!FindCopiedSwitch(group))
                    continue;
            }
            else if (group.Switch == null)
            {
                // A deleted world switch is not looked for again
                Core.Log.Warning($"lamps: the switch '{group.Path}' of {group.Name} is gone; its lamps keep their state");
                Groups.RemoveAt(i);
                continue;
            }
            var on = group.Switch.isOn;
            // Last is null until a state has been applied, so the first poll after Follow or after
            // finding a switch always applies, even when the switch is off.
            if (group.Last == on)
                continue;
            group.Last = on;
            Apply(group, on);
            Core.Log.Msg($"lamps: {group.Name} {(on ? "on" : "off")} by '{group.Path}'");
        }
    }

    private static bool FindCopiedSwitch(Group group)
    {
        var switchable = MainCopies.SwitchOfCopy(group.Expansion, group.CopyId);
        if (switchable == null)
        {
            // Loading or a first spawn that has not happened is normal;
            // only a wait longer than CopyWaitWarning is worth a line
            if (!group.Warned && Time.unscaledTime - group.WaitingSince > CopyWaitWarning)
            {
                group.Warned = true;
                Core.Log.Warning($"lamps: {group.Name}: the copied switch '{group.CopyId}' has not arrived after {CopyWaitWarning:0} s; its lamps keep their state until it does");
            }
            return false;
        }
        group.Switch = switchable;
        // Clearing Last makes the next comparison apply the new switch's state, whatever the lamps
        // were showing before.
        group.Last = null;
        // Reset so that a later loss and another long wait can warn again.
        group.Warned = false;
        Core.Log.Msg($"lamps: {group.Name} found the copied switch '{group.CopyId}' at {switchable.transform.position}");
        return true;
    }

    private static void Apply(Group group, bool on)
    {
        foreach (var light in group.Lights)
        {
            if (light == null)
                continue;
            // A light with an OptimizedLight is switched through it, a plain
            // light directly.
            var optimized = light.GetComponent<OptimizedLight>();
            if (optimized != null)
                optimized.Enabled = on;
            else
                light.enabled = on;
        }
        foreach (var surface in group.Surfaces)
        {
            var glow = on ? surface.On : surface.Off;
            // With no material for this state the slot keeps whatever it holds.
            if (surface.Renderer == null || glow == null)
                continue;
            // sharedMaterials hands back a detached array; write it back so
            // the renderer swaps the glowing and the dark material
            var materials = surface.Renderer.sharedMaterials;
            // The slot index comes from the ToggleableLight, but the renderer may now be the
            // independent visual, so it is checked against that renderer's own slots on every
            // apply.
            if (surface.Index < 0 || surface.Index >= materials.Length)
            {
                Core.Log.Warning($"lamps: {group.Name}: '{surface.Renderer.name}' has no material slot {surface.Index}");
                continue;
            }
            materials[surface.Index] = glow;
            surface.Renderer.sharedMaterials = materials;
        }
    }
}
