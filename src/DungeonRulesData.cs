/*
 * Holds the dungeon's rules as plain serializable data classes, plus one component that moves an
 * NPC missile along its path. Each rule class is a bag of public fields, and several carry a Valid
 * check for the ranges their values must keep. DungeonRulesData is the root: it holds the nested
 * rule groups and arrays and offers lookups by id. DungeonMissileVisual reads the arc height from
 * DungeonRules.Current, so that must be set before any missile updates.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using UnityEngine;

namespace LabScavs
{
public static class DungeonProbe
{
    public static bool Enabled => false;
}

/// <summary>
/// Computes its position from scratch each frame out of the network server time and the launch
/// time, so it keeps no velocity or progress state of its own.
/// </summary>
public sealed class DungeonMissileVisual : MonoBehaviour
{
    Vector3 start,direction;
    float distance,speed;
    bool arc;
    double started;
    NetworkRoom room;

    public void Configure(NetworkRoom owner,Vector3 from,Vector3 toward,float length,float velocity,bool tar,double at)
    {
        // Calls Update straight away so the missile is placed correctly on the frame it is
        // configured, not one frame later.
        room=owner;start=from;direction=toward;distance=length;speed=velocity;arc=tar;started=at;Update();
    }

    void Update()
    {
        // With no room there is no server clock to read, so the missile stays wherever it was last
        // placed.
        if(room==null)return;
        // Clamped at zero so a launch time slightly ahead of the local server clock keeps the
        // missile at its start instead of moving it backwards.
        var elapsed=Mathf.Max(0f,(float)(room.NetworkManager.ServerTime.Time-started));
        // Capped at the full length, so the missile stops at its end point: with speed 10 and
        // distance 5, at 0.8 seconds travelled is 5, not 8.
        var travelled=Mathf.Min(distance,elapsed*speed);
        // The arc adds a sine bump that is 0 at both ends and peaks at the halfway point. At
        // distance 10 and travelled 5, Sin(PI/2) = 1, giving the full arc height. The distance
        // check avoids dividing by zero. If direction is not unit length, the path scales with it.
        transform.position=start+direction*travelled+(arc&&distance>0f
            ?Vector3.up*Mathf.Sin(Mathf.PI*travelled/distance)*DungeonRules.Current.presentation.npcProjectileArcHeight:Vector3.zero);
    }
}

[Serializable]
public sealed class DungeonDifficulty
{
    public string id,name;
    public float health,armor,magicDefense,damage,gold;
    /// <summary>
    /// Rounds half up: base 10 with multiplier 1.25 gives 12.5 + 0.5 = 13.
    /// </summary>
    public int Gold(int baseGold) => Mathf.FloorToInt(baseGold*gold+.5f);
    /// <summary>
    /// Scales only the raw amount and carries kind, critical, source and statistics id across
    /// unchanged; the fifth and sixth arguments are always set to false and 0.
    /// </summary>
    public DamageResult Damage(DamageResult value)=>new(value.RawAmount*damage,value.Kind,value.Critical,
        value.Source,false,0,value.StatisticsId);
}

[Serializable]
public sealed class DungeonNode
{
    public string id,name,kind,encounter;
    public int layer,gold,equipment,selections;
    public string[] next;
    /// <summary>
    /// Exact, case-sensitive match against three kinds; any other kind string is non-combat.
    /// </summary>
    public bool Combat => kind=="Combat"||kind=="Elite"||kind=="Boss";
}

[Serializable]
public sealed class DungeonGroup
{
    public string[] units;
}

[Serializable]
public sealed class DungeonEliteVariant
{
    public string elite;
    public DungeonGroup[] groups;
}

[Serializable]
public sealed class DungeonReinforcement
{
    public int minPlayers,count;
    public string unit;
}

[Serializable]
public sealed class DungeonEncounter
{
    public string id;
    public DungeonGroup[] groups;
    public DungeonEliteVariant[] variants;
    public DungeonReinforcement reinforcement;
    /// <summary>
    /// A reinforcement object whose count, minPlayers and unit are all zero or empty counts as
    /// absent, so a default-filled object is not taken for a real one.
    /// </summary>
    public bool HasReinforcement=>reinforcement!=null&&(reinforcement.count!=0||reinforcement.minPlayers!=0||
        !string.IsNullOrEmpty(reinforcement.unit));
}

[Serializable]
public sealed class DungeonMapRules
{
    public int boundaryPaddingCells,obstacleClusters,obstacleCellsMax,attempts,navigationBudget;
    public int[] outlineWeights,orientationWeights;
    public DungeonTerrainRules terrain;
    public float cellSize,wallHeight,wallThickness,floorThickness,spawnHeight,spawnSpacing,navigationStep;
    public float normalMinSpan,normalMaxSpan,eliteMinSpan,eliteMaxSpan,bossMinSpan,bossMaxSpan,serviceMinSpan,
        serviceMaxSpan,depthRatioMin,depthRatioMax,contourJitter,waterChance,concaveSpanMultiplier,areaScale,
        largeBodyPassageMargin;
}

[Serializable]
public sealed class DungeonTerrainProfile
{
    public string id;
    public int weight,widthCells;
    public float lengthRatio;
}

[Serializable]
public sealed class DungeonTerrainRules
{
    public int passageCells,minimumBlockedCells,placementAttempts,largeBodyRepairCells;
    public float spawnClearance,maxBlockedFraction,structureSpanRatio,minimumStructureCoverage,maximumStructureSpan;
    public DungeonTerrainProfile[] layouts;
}

[Serializable]
public sealed class DungeonAiRules
{
    public bool rangedAttackFirst;
    public string initialFacingMode;
    public float[] initialFacingFallback;
    public DungeonCoordinationRules coordination;
    public DungeonAimRules aiming;
    public DungeonBossStunRules bossStun;
    public float alertRange,decisionSeconds,groupActivationRange,rangedRetreatLimit,
        rallySpawnDistance,rallyFailureSeconds;
    public int rallyPlacementAttempts;
    public int initialSpawnCandidateLimit,initialSpawnSearchBudget;
}

[Serializable]
public sealed class DungeonAimRules
{
    public float predictionSeconds,predictionMaxDistance,maxObservedSpeed,maxSampleAge,
        sampleSeconds;

    /// <summary>
    /// The prediction time and distance may be zero, but the other three must be strictly positive,
    /// and the sample window may not exceed the maximum sample age. The finite checks reject NaN
    /// and infinity.
    /// </summary>
    public bool Valid=>float.IsFinite(predictionSeconds)&&
        predictionSeconds>=0f&&float.IsFinite(predictionMaxDistance)&&
        predictionMaxDistance>=0f&&
        new[]{maxObservedSpeed,maxSampleAge,sampleSeconds}
            .All(v=>float.IsFinite(v)&&v>0f)&&
        sampleSeconds<=maxSampleAge;
}

[Serializable]
public sealed class DungeonBossStunRules
{
    public float windowSeconds,minimumRatio;
    public float[] ratios;

    /// <summary>
    /// Ratios need at least two entries, must start at exactly 1, stay within [minimumRatio, 1] and
    /// never increase. With minimumRatio 0.5, {1, 0.7, 0.7, 0.5} passes and {1, 0.6, 0.8} fails.
    /// </summary>
    public bool Valid=>float.IsFinite(windowSeconds)&&windowSeconds>0f&&
        float.IsFinite(minimumRatio)&&minimumRatio>0f&&minimumRatio<=1f&&
        ratios!=null&&ratios.Length>1&&ratios[0]==1f&&
        ratios.All(v=>float.IsFinite(v)&&v>=minimumRatio&&v<=1f)&&
        Enumerable.Range(1,ratios.Length-1).All(i=>ratios[i]<=ratios[i-1]);
}

[Serializable]
public sealed class DungeonCoordinationRules
{
    public bool enabled;
    public int candidateAngles,candidateRings,pathCandidateBudget,majorDangersPerPlayer;
    public float positionHoldSeconds,targetMoveThreshold,arrivalDistance,bodySpacing,ringStep;
    public float frontAngle,flankAngle,rearOffset,frontRangeFraction;
    public float movementWeight,angleWeight,rangedSeparation;

    /// <summary>
    /// Integer counts are bounded on both sides, and every float must be finite and positive, with
    /// upper caps on hold time, the two angles and the range fraction.
    /// </summary>
    public bool Valid=>candidateAngles>=8&&candidateAngles<=24&&
        candidateRings>=1&&candidateRings<=5&&
        pathCandidateBudget>=1&&pathCandidateBudget<=24&&
        majorDangersPerPlayer>=1&&majorDangersPerPlayer<=4&&
        new[]{positionHoldSeconds,targetMoveThreshold,arrivalDistance,bodySpacing,ringStep,
            frontAngle,flankAngle,rearOffset,frontRangeFraction,movementWeight,angleWeight,
            rangedSeparation}.All(n=>float.IsFinite(n)&&n>0f)&&
        positionHoldSeconds<=5f&&frontAngle<=90f&&flankAngle<=150f&&
        frontRangeFraction<=1f;
}

[Serializable]
public sealed class DungeonPresentation
{
    public float[] npcMeleeColor,npcImpactColor,fireAreaColor;
    public float ordinaryHealthBarScale,npcCueWidth,npcCueSeconds,npcMissileImpactSeconds,
        npcProjectileArcHeight;
    public int npcCuePoints;
    public bool showRewardMarker,showActionText;
    public float[] floorColor,wallColor,scoutColor,warriorColor,archerColor,shamanColor,doctorColor,
        chiefColor;
    public float telegraphWidth,healthBarWidth,healthBarHeight,itemHeight,itemScale,ritualPulseSeconds,
        exitWidth,exitHeight;
}

[Serializable]
public sealed class DungeonPracticeRules
{
    public int maxHealth;
    public float respawnSeconds,exitTriggerDepth;
}

[Serializable]
public sealed class DungeonEnvironmentRules
{
    public string[] nodes;
    public int barrelHits,placementCandidates,flameBurnStacks;
    public float barrelWidth,barrelHeight,barrelDamage,barrelRadius,flameWidth,flameHeight,flameRadius,
        flameWarningSeconds,flameActiveSeconds,flameRestSeconds,flameTickSeconds,exitClearance,
        propSpacing,bodyMargin,labelHeight,burstSeconds;
    public float[] barrelColor,warningColor,restColor;
}

[Serializable]
public sealed class DungeonRulesData
{
    public int schemaVersion,generatorVersion,backpackSlots,openingSelections,shopPrice,shopRefreshPrice,
        skillRerollBaseCost,skillRerollIncrement;
    public string notes,pickupKey,backpackKey;
    public float pickupRange,preparationSeconds,campHealthFraction,healthPerExtraPlayer,thirdEliteChance;
    public bool pickupLineOfSight;
    public DungeonMapRules map;
    public DungeonAiRules ai;
    public DungeonPresentation presentation;
    public DungeonPracticeRules practice;
    public DungeonEnvironmentRules environment;
    public DungeonNode[] nodes;
    public DungeonEncounter[] encounters;
    public string[] elitePool;
    public DungeonDifficulty[] difficulties;

    /// <summary>
    /// An unknown id falls back to the first difficulty. An empty array throws on the index and a
    /// null array throws in FirstOrDefault.
    /// </summary>
    public DungeonDifficulty Difficulty(string id)=>difficulties.FirstOrDefault(d=>d.id==id)??difficulties[0];
    /// <summary>
    /// This is the highest layer number, not a count of layers, and Max throws if nodes is empty.
    /// </summary>
    public int RouteLayers=>nodes.Max(n=>n.layer);
    /// <summary>
    /// Returns null when no node matches; with duplicate ids the first one wins.
    /// </summary>
    public DungeonNode Node(string id)=>nodes.FirstOrDefault(n=>n.id==id);
    public DungeonEncounter Encounter(string id)=>encounters.FirstOrDefault(n=>n.id==id);
    /// <summary>
    /// Widening to long before the multiply keeps large counts from overflowing int: base 50,
    /// increment 25 and 3 successes give 125.
    /// </summary>
    public long SkillRerollCost(int successful)=>skillRerollBaseCost+(long)skillRerollIncrement*successful;
}
}
