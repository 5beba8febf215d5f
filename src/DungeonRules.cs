/*
 * Reads the dungeon rules JSON once and keeps the parsed object, rejecting any file that breaks
 * the route, map, terrain, encounter, AI or presentation constraints by throwing
 * InvalidDataException on the first failed group. DungeonRandom is a seeded xorshift stream whose
 * starting state is hashed from a seed and a stream name, so the same pair always replays the same
 * sequence.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace LabScavs {
/// <summary>Loads and validates the dungeon map graph and encounter rules.</summary>
public static class DungeonRules {
    /// <summary>
    /// Stays null until Current is first read; if Load throws, nothing is stored and the next read
    /// tries again.
    /// </summary>
    static DungeonRulesData current;
    public static DungeonRulesData Current => current ?? (current = Load(TuningJson.Read("dungeon-rules.json")));

    /// <summary>
    /// Checks run group by group, each with its own message, so the message names the first section
    /// that failed; the parsed object itself is returned unchanged.
    /// </summary>
    public static DungeonRulesData Load(string json) {
        // An RGBA array needs exactly four components, each finite and within 0 to 1.
        bool ColorValid(float[] at) => at != null && at.Length == 4 && at.All(value => float.IsFinite(value) && value >= 0f && value <= 1f);
        DungeonRulesData r = JsonUtility.FromJson<DungeonRulesData>(json);
        // Schema version, generator version and backpack slots must match exact constants; the
        // elite pool needs exactly three distinct ids.
        if (r == null || r.schemaVersion != 10 || r.generatorVersion != 3 || r.backpackSlots != 12 || r.pickupRange <= 0f || r.shopPrice <= 0 ||
            r.shopRefreshPrice <= 0 || r.openingSelections < 1 || r.skillRerollBaseCost <= 0 || r.skillRerollIncrement <= 0 ||
            r.campHealthFraction <= 0f || r.campHealthFraction > 1f || r.healthPerExtraPlayer < 0f || r.nodes == null || r.encounters == null ||
            r.elitePool == null || r.elitePool.Distinct().Count() != 3 || r.map == null || !float.IsFinite(r.thirdEliteChance) || r.thirdEliteChance < 0f || r.thirdEliteChance > 1f) throw new InvalidDataException("Invalid dungeon rules.");
        // The null-conditional makes a missing aiming or bossStun block fail the same way as one
        // whose Valid is false.
        if (r.ai == null || r.ai.aiming?.Valid != true || r.ai.bossStun?.Valid != true || r.ai.initialSpawnCandidateLimit < 16 ||
            r.ai.initialSpawnCandidateLimit > 512 || r.ai.initialSpawnSearchBudget < 128 || r.ai.initialSpawnSearchBudget > 65536) throw new InvalidDataException("Invalid initial NPC spawn search budget.");
        DungeonEnvironmentRules env = r.environment;
        // Every hazard node must be unique and name an existing combat node; a flame tick no
        // longer than the active phase lets at least one tick land, and every listed size, damage
        // and timing value must be finite and above zero.
        if (env?.nodes == null || env.nodes.Length < 1 || env.nodes.Distinct().Count() != env.nodes.Length || env.nodes.Any(n => r.Node(n)?.Combat != true) ||
            env.barrelHits < 1 || env.barrelHits > 20 || env.placementCandidates < 16 || env.placementCandidates > 2048 || env.flameBurnStacks < 1 ||
            env.flameTickSeconds > env.flameActiveSeconds || new[]{env.barrelWidth,env.barrelHeight,env.barrelDamage,env.barrelRadius,env.flameWidth,env.flameHeight,env.flameRadius,
            env.flameWarningSeconds,env.flameActiveSeconds,env.flameRestSeconds,env.flameTickSeconds,env.exitClearance,env.propSpacing,env.bodyMargin,env.labelHeight,env.burstSeconds}.Any(v => !float.IsFinite(v) || v <= 0f) ||
            !ColorValid(env.barrelColor) || !ColorValid(env.warningColor) || !ColorValid(env.restColor)) throw new InvalidDataException("Invalid dungeon environment prototype rules.");
        DungeonPresentation pre = r.presentation;
        if (pre == null || !float.IsFinite(pre.npcMissileImpactSeconds) || pre.npcMissileImpactSeconds <= 0f ||
            !float.IsFinite(pre.npcProjectileArcHeight) || pre.npcProjectileArcHeight <= 0f) throw new InvalidDataException("Invalid NPC missile timeline presentation.");
        // Ranged attacks must be prioritised, the reward marker and action text must be off, and
        // ordinary health bars must scale strictly between 0 and 1.
        if (r.ai == null || !r.ai.rangedAttackFirst || pre == null ||
            !ColorValid(pre.npcMeleeColor) || !ColorValid(pre.npcImpactColor) || !ColorValid(pre.fireAreaColor) ||
            !float.IsFinite(pre.ordinaryHealthBarScale) || pre.ordinaryHealthBarScale <= 0f || pre.ordinaryHealthBarScale >= 1f ||
            !float.IsFinite(pre.npcCueWidth) || pre.npcCueWidth <= 0f || !float.IsFinite(pre.npcCueSeconds) || pre.npcCueSeconds <= 0f ||
            pre.npcCuePoints < 8 || pre.npcCuePoints > 128 || pre.showRewardMarker || pre.showActionText) throw new InvalidDataException("Invalid NPC feedback presentation/action priority.");
        // The fallback facing is a finite three-component vector whose y must be exactly 0.
        if (r.ai.initialFacingMode != "NearestLivingPlayer" || r.ai.initialFacingFallback?.Length != 3 ||
            r.ai.initialFacingFallback.Any(v => !float.IsFinite(v)) || r.ai.initialFacingFallback[1] != 0f) throw new InvalidDataException("Invalid NPC initial facing rule.");
        Vector3 f = new Vector3(r.ai.initialFacingFallback[0],0f,r.ai.initialFacingFallback[2]);
        // A squared length under 0.000001 (length under 0.001) gives no usable direction; for
        // example (0,0,1) has squared length 1 and passes.
        if (f.sqrMagnitude < 0.000001f) throw new InvalidDataException("Invalid NPC initial facing rule.");
        if (r.ai?.coordination?.Valid != true || !float.IsFinite(r.map.largeBodyPassageMargin) ||
            r.map.largeBodyPassageMargin <= 0f || r.map.largeBodyPassageMargin > 1f)
            throw new InvalidDataException("Invalid dungeon coordination/large body passage rules.");
        if (r.practice == null || r.practice.maxHealth != 500 ||
            !float.IsFinite(r.practice.respawnSeconds) || r.practice.respawnSeconds <= 0f ||
            !float.IsFinite(r.practice.exitTriggerDepth) || r.practice.exitTriggerDepth <= 0f)
            throw new InvalidDataException("Invalid dungeon practice/exit rules.");
        // Exactly three difficulties with distinct ids are required, the first being normal;
        // health, damage and gold must be positive, while armor and magic defense may be zero.
        if (r.difficulties == null || r.difficulties.Length != 3 || r.difficulties[0].id != "normal" ||
            r.difficulties.Select(d=>d.id).Distinct().Count() != 3 || r.difficulties.Any(d=>string.IsNullOrWhiteSpace(d.name) ||
            !float.IsFinite(d.health) || d.health<=0f || !float.IsFinite(d.damage) || d.damage<=0f || !float.IsFinite(d.gold) || d.gold<=0f ||
            !float.IsFinite(d.armor) || d.armor<0f || !float.IsFinite(d.magicDefense) || d.magicDefense<0f)) throw new InvalidDataException("Invalid dungeon difficulty.");
        if (r.nodes.Select(n => n.id).Distinct().Count() != r.nodes.Length || r.encounters.Select(e => e.id).Distinct().Count() != r.encounters.Length) {
            throw new InvalidDataException("Duplicate dungeon IDs.");
        }
        // Nodes are walked in layer order, so every node in earlier layers has already added its
        // exits before a node is checked; layer 1 seeds the set. A layer-2 node missing from every
        // layer-1 next list is unreachable and throws.
        HashSet<string> reachable = new HashSet<string>();
        foreach (DungeonNode n in r.nodes.OrderBy(n => n.layer)) {
            if (n.layer == 1) reachable.Add(n.id);
            if (!reachable.Contains(n.id) || r.Encounter(n.encounter) == null || n.gold < 0 || n.equipment < 0 || n.selections < 0 ||
                n.next == null || !new[] { "Combat","Elite","Shop","Camp","Boss" }.Contains(n.kind)) throw new InvalidDataException("Invalid/unreachable dungeon node: " + n.id);
            // Only the layer-12 boss may have no exits.
            if (n.next.Length == 0 && (n.layer != 12 || n.kind != "Boss")) throw new InvalidDataException("Premature route end.");
            foreach (string next in n.next) {
                // An unknown id gives a null layer, which fails the comparison just like an edge
                // that skips or repeats a layer.
                if (r.Node(next)?.layer != n.layer + 1) throw new InvalidDataException("Dungeon edge skips or repeats a layer.");
                reachable.Add(next);
            }
        }
        // Layers 3, 7 and 11 must be reward-free non-combat layers with exactly one shop and one
        // camp each; every other layer is combat. Layer 8 is a single combat node. Boss nodes
        // grant 0 selections, elites 2, other combat nodes 1.
        if (r.nodes.Count(n => n.layer == 1) != 1 || r.nodes.Count(n => n.kind == "Boss") != 1 || r.RouteLayers != 12 ||
            r.nodes.Any(n => new[] { 3, 7, 11 }.Contains(n.layer) ? n.Combat || n.selections != 0 || n.gold != 0 || n.equipment != 0 : !n.Combat) ||
            r.nodes.Count(n => n.layer == 8) != 1 || r.nodes.Single(n => n.layer == 8).kind != "Combat" || new[] { 3, 7, 11 }.Any(layer => r.nodes.Count(n => n.layer==layer&&n.kind=="Shop")!=1 || r.nodes.Count(n=>n.layer==layer&&n.kind=="Camp")!=1) ||
            r.nodes.Any(n => n.Combat && n.selections != (n.kind == "Boss" ? 0 : n.kind=="Elite" ? 2 : 1))) throw new InvalidDataException("Dungeon requires twelve layers, three service choices and the mandatory eighth battle.");
        // A room span must be finite with 24 ≤ min ≤ max ≤ 60.
        bool Span(float min,float max)=>float.IsFinite(min)&&float.IsFinite(max)&&min>=24f&&max>=min&&max<=60f;
        DungeonMapRules m=r.map; if(!float.IsFinite(m.cellSize)||m.cellSize<=0f||m.cellSize>2f||m.boundaryPaddingCells<1||!Span(m.normalMinSpan,m.normalMaxSpan)||!Span(m.eliteMinSpan,m.eliteMaxSpan)||!Span(m.bossMinSpan,m.bossMaxSpan)||!Span(m.serviceMinSpan,m.serviceMaxSpan)||m.depthRatioMin<.65f||m.depthRatioMax<m.depthRatioMin||m.depthRatioMax>1.2f||m.contourJitter<0||m.contourJitter>.2f||m.obstacleClusters<0||m.obstacleClusters>8||m.obstacleCellsMax<1||m.obstacleCellsMax>4||m.waterChance<0||m.waterChance>1||!float.IsFinite(m.concaveSpanMultiplier)||m.concaveSpanMultiplier<1||m.concaveSpanMultiplier>1.6f||!float.IsFinite(m.areaScale)||m.areaScale<0.25f||m.areaScale>1||m.spawnSpacing<1.5f||m.attempts<1||m.attempts>100) throw new InvalidDataException("Invalid dungeon geometry budget.");
        // Each weight list must have one entry per shape, per orientation (four) or per terrain
        // profile, each within 0 to 1000 and not all zero, so any weighted pick has at least one
        // candidate.
        DungeonTerrainRules t=m.terrain; if(m.outlineWeights==null||
            m.outlineWeights.Length!=DungeonMap.ShapeIds.Length||m.outlineWeights.Any(w=>w<0||w>1000)||m.outlineWeights.Sum()==0||m.orientationWeights==null||m.orientationWeights.Length!=4||m.orientationWeights.Any(w=>w<0||w>1000)||m.orientationWeights.Sum()==0||t==null||t.passageCells<2||t.passageCells>4||t.minimumBlockedCells<2||t.minimumBlockedCells>24||t.placementAttempts<1||t.placementAttempts>32||t.largeBodyRepairCells<1||t.largeBodyRepairCells>8||!float.IsFinite(t.spawnClearance)||t.spawnClearance<3||t.spawnClearance>8||!float.IsFinite(t.maxBlockedFraction)||t.maxBlockedFraction<.05f||t.maxBlockedFraction>.3f||!float.IsFinite(t.structureSpanRatio)||t.structureSpanRatio<.4f||t.structureSpanRatio>1f||!float.IsFinite(t.minimumStructureCoverage)||t.minimumStructureCoverage<.5f||t.minimumStructureCoverage>1f||!float.IsFinite(t.maximumStructureSpan)||t.maximumStructureSpan<16f||t.maximumStructureSpan>32f||t.layouts==null||t.layouts.Length!=DungeonTerrain.ProfileIds.Length||t.layouts.Select(p=>p.id).Distinct().Count()!=DungeonTerrain.ProfileIds.Length||t.layouts.Any(p=>!DungeonTerrain.ProfileIds.Contains(p.id)||p.weight<0||p.weight>1000||p.widthCells<1||p.widthCells>6||!float.IsFinite(p.lengthRatio)||p.lengthRatio<.15f||p.lengthRatio>.8f)||t.layouts.Sum(p=>p.weight)==0) throw new InvalidDataException("Invalid dungeon terrain profiles.");
        // An encounter must be used by at least one node, and all of those nodes must agree on
        // being elite and on being combat.
        foreach (DungeonEncounter e in r.encounters) {
            DungeonNode[] nodes = r.nodes.Where(n => n.encounter == e.id).ToArray();
            bool elite = nodes.Any(n => n.kind == "Elite"), combat=nodes.Any(n=>n.Combat);
            // A group holds 1 to 12 units, each resolved through GoblinData.Current; an empty
            // group list passes only when none is required.
            bool groupsValid(DungeonGroup[] groups, bool required) => groups != null && (!required||groups.Length!=0) && groups.All(g => g?.units != null && g.units.Length != 0 && g.units.Length <= 12 && g.units.All(u => GoblinData.Current.Unit(u) != null));
            // Non-elite encounters use plain groups, at least one if combat and none otherwise;
            // elite encounters use no groups but one variant per pool elite, each elite distinct
            // and each with at least one group. Reinforcements are only allowed on combat
            // encounters.
            if (nodes.Length == 0 || nodes.Any(n => (n.kind == "Elite") != elite) || nodes.Any(n=>n.Combat!=combat) ||
                (!elite ? (e.variants!=null&&e.variants.Length!=0)||!groupsValid(e.groups,combat)||(!combat&&e.groups.Length!=0) :
                (e.groups != null && e.groups.Length != 0) || e.variants?.Length != r.elitePool.Length || e.variants.Select(v=>v.elite).Distinct().Count()!=r.elitePool.Length ||
                e.variants.Any(v=>!r.elitePool.Contains(v.elite)||!groupsValid(v.groups,true))) || (e.HasReinforcement && (!combat || e.reinforcement.minPlayers < 1 ||
                e.reinforcement.minPlayers > 8 || e.reinforcement.count < 1 || e.reinforcement.count > 12 || GoblinData.Current.Unit(e.reinforcement.unit) == null))) throw new InvalidDataException("Invalid dungeon encounter: " + e.id);
        }
        return r;
    }
}

/// <summary>Small deterministic generator stream.</summary>
public sealed class DungeonRandom {
    /// <summary>
    /// Must stay nonzero: xorshift maps zero to zero forever.
    /// </summary>
    uint state;
    public DungeonRandom(int seed, string stream) {
        // FNV-1a style hashing: the offset basis is mixed with the seed, then each character is
        // XORed in and multiplied by the FNV prime, wrapping in uint, so different stream names
        // give different sequences from one seed.
        state = (uint)(seed ^ unchecked((int)2166136261));
        foreach (char c in stream) state = (state ^ c) * 16777619;
        // A hash that lands on zero is moved to 1.
        if (state == 0) state = 1;
    }
    public uint Next() {
        // Marsaglia's 13/17/5 xorshift cycles through every nonzero 32-bit state, so it never
        // returns 0.
        state ^= state << 13; state ^= state >> 17; state ^= state << 5;
        return state;
    }
    public int Index(int count) {
        if (count <= 0) throw new ArgumentOutOfRangeException(nameof(count));
        // The threshold equals 2^32 mod count, and rejecting values below it leaves a multiple of
        // count accepted values, so the modulo is unbiased. For count 10 the threshold is 6,
        // leaving 4294967290 values.
        uint bound = unchecked ((uint)count), threshold = unchecked ((uint) (-bound) % bound), value;
        do value = Next(); while (value < threshold); return (int)(value % bound);
    }
    /// <summary>
    /// Range(5,8) returns 5 + Index(3), so 5, 6 or 7; maxExclusive must exceed min or Index throws.
    /// </summary>
    public int Range(int min, int maxExclusive) => min + Index(maxExclusive - min);
    /// <summary>
    /// The top 24 bits times 2^-24 give a value in [0,1) in steps of 1/16777216; 24 bits fit a
    /// float exactly, so the result never rounds up to 1.
    /// </summary>
    public float Value => (Next() >> 8) * (1f / (1u << 24));
}
}
