/*
 * Holds the visual tuning values for the arena, characters and lighting, read from art-tuning.json
 * through JsonUtility. ArtTuning.Current loads and validates the file once and caches the result.
 * Invalid values throw InvalidDataException instead of being clamped. The nested classes group
 * arena-model, motion, rendering and backdrop settings.
 */
using System;
using System.IO;
using UnityEngine;
using UnityEngine.Rendering;

namespace LabScavs
{
    /// <summary>
    /// Public fields so that JsonUtility maps each JSON key to the field of the same name. A key
    /// missing from the file leaves its field at 0, null or default, and for many required values
    /// that fails validation.
    /// </summary>
    [Serializable]
    public sealed class ArtTuning
    {
        public string notes;
        public float wallModuleLength;
        public float wallVisualHeight;
        public float wallVisualDepth;
        public float groundSaturation;
        public float shoreWidth;
        public float crateBraceWidth;
        public float crateBraceDepth;
        public float floorTextureTileSize;
        public float tileWidth;
        public float tileJitter;
        public float tileSurfaceHeight;
        public float tileThickness;
        public float tileLift;
        public int tileDensityModulus;
        public int rockCount;
        public int bushCount;
        public float rockSize;
        public float bushSize;
        public float decorationOffset;
        public float shadowOpacity;
        public float teamRingWidth;
        public float characterBlendSeconds;
        public float moveThreshold;
        public float runReferenceSpeed;
        public float swordLength;
        public float swordGripFraction;
        public Vector3 swordGripRotation;
        public Vector3 lightRotation;
        public Color ambientColor;
        public Color lightColor;
        public Color waterColor;
        public Color foamColor;
        public Color crateBraceColor;
        public float lightIntensity;
        public ArenaKitTuning arenaKit;
        public CharacterMotionTuning motion;
        public SwordBindingTuning swordBinding;
        public ArenaRenderTuning arenaRender;
        public ArenaBackdropTuning arenaBackdrop;
        /// <summary>
        /// Set only after validation succeeds. A throwing Load caches nothing, so the next read of
        /// Current tries loading again.
        /// </summary>
        private static ArtTuning current;

        public static ArtTuning Current => current ?? (current = Load());

        private static ArtTuning Load()
        {
            var value = JsonUtility.FromJson<ArtTuning>(TuningJson.Read("art-tuning.json"));
            // Core sizes must be positive. Rock and bush counts are limited to 0–64 and 0–96, and
            // tileDensityModulus must be at least 1. Fields not listed here, such as the colours,
            // shadowOpacity or decorationOffset, are accepted with any value.
            if (value == null || value.wallModuleLength <= 0 || value.wallVisualHeight <= 0
                || value.wallVisualDepth <= 0 || value.floorTextureTileSize <= 0 || value.tileWidth <= 0
                || value.tileDensityModulus < 1 || value.rockCount < 0 || value.rockCount > 64
                || value.bushCount < 0 || value.bushCount > 96 || value.characterBlendSeconds < 0
                || value.runReferenceSpeed <= 0 || value.swordLength <= 0)
                throw new InvalidDataException("Invalid local art tuning.");
            // The water surface must lie below zero and the bed below the water. For example, a
            // waterLevel of -0.3 with a bedLevel of -1.2 passes, while a bedLevel of -0.2 fails.
            // Water mesh subdivisions must be between 1 and 16. The density fields must each be at
            // least 1.
            if (value.arenaKit == null || value.arenaKit.waterLevel >= 0 || value.arenaKit.bedLevel >= value.arenaKit.waterLevel
                || value.arenaKit.bankWidth <= 0 || value.arenaKit.grassPatchSize <= 0 || value.arenaKit.wallHeight <= 0
                || value.arenaKit.waterDepthFade <= 0 || value.arenaKit.waterMeshSubdivisions < 1
                || value.arenaKit.waterMeshSubdivisions > 16 || value.arenaKit.pavingDensity < 1
                || value.arenaKit.shoreGrassDensity < 1 || value.arenaKit.crateGrassDensity < 1)
                throw new InvalidDataException("Invalid arena model art tuning.");
            // effectHeightFraction must be strictly between 0 and 1. rollRecoverySeconds must be
            // within 0 to 1 and runMinimumPlaybackSpeed within just above 0 to 1.6.
            if (value.motion == null || value.motion.effectHeightFraction <= 0 || value.motion.effectHeightFraction >= 1f
                || value.motion.hitReactionSeconds <= 0 || value.motion.poseBlendSeconds <= 0
                || value.motion.hitBlendSeconds < 0
                || value.motion.rollRecoverySeconds < 0 || value.motion.rollRecoverySeconds > 1
                || value.motion.runMinimumPlaybackSpeed <= 0 || value.motion.runMinimumPlaybackSpeed > 1.6f)
                throw new InvalidDataException("Invalid character motion art tuning.");
            // A null swordBinding is allowed. If one is present, its mode must be single or
            // twoHand, and it must name two different, non-empty bones. Both bones are required
            // even in single mode.
            if (value.swordBinding != null && ((value.swordBinding.mode != "single" && value.swordBinding.mode != "twoHand")
                || string.IsNullOrEmpty(value.swordBinding.primaryBone) || string.IsNullOrEmpty(value.swordBinding.secondaryBone)
                || value.swordBinding.primaryBone == value.swordBinding.secondaryBone))
                throw new InvalidDataException("Invalid sword hand binding.");
            // This check reads arenaKit.bedLevel, so it relies on the arenaKit null check above
            // running first. foundationDepth must be greater than the depth of the bed. For
            // example, a bedLevel of -1.2 requires a foundationDepth above 1.2. arenaRender
            // carries its own groundSaturation and lightIntensity, which are validated here. The
            // top-level fields with the same names are not checked.
            if (value.arenaRender == null || value.arenaRender.bandSoftness <= 0 || value.arenaRender.bandSoftness > 0.3f
                || value.arenaRender.shadowStrength < 0 || value.arenaRender.shadowStrength > 1
                || value.arenaRender.contactOpacity < 0 || value.arenaRender.contactOpacity > 1
                || value.arenaRender.shorePiecesPerEdge < 1 || value.arenaRender.shorePiecesPerEdge > 4
                || value.arenaRender.submergedRocksPerCell < 0 || value.arenaRender.submergedRocksPerCell > 3
                || value.arenaRender.waterWaveScale <= 0 || value.arenaRender.waterWaveSpeed < 0
                || value.arenaRender.exteriorMargin < 0 || value.arenaRender.exteriorMargin > 6
                || value.arenaRender.foundationDepth <= -value.arenaKit.bedLevel
                || value.arenaRender.groundTextureContrast < 0 || value.arenaRender.groundTextureContrast > 1
                || value.arenaRender.surfaceSmoothness < 0 || value.arenaRender.surfaceSmoothness > 1
                || value.arenaRender.lanternIntensity < 0 || value.arenaRender.lanternRange <= 0
                || value.arenaRender.lanternEmission < 0 || value.arenaRender.shadowDistance <= 0
                || value.arenaRender.shadowDistance > 150
                || value.arenaRender.groundSaturation <= 0 || value.arenaRender.lightIntensity <= 0)
                throw new InvalidDataException("Invalid arena rendering art tuning.");
            // The backdrop is optional. If present, it needs a non-null list of at most 64
            // placements, and each placement must use one of the five accepted ids and have a
            // positive size on every axis.
            if (value.arenaBackdrop != null)
            {
                var backdrop = value.arenaBackdrop;
                if (backdrop.textureMaxSize < 256 || backdrop.textureMaxSize > 4096 || backdrop.smoothness < 0
                    || backdrop.smoothness > 1 || backdrop.lanternHeightFraction < 0
                    || backdrop.lanternHeightFraction > 1 || backdrop.placements == null
                    || backdrop.placements.Length > 64) throw new InvalidDataException("Invalid arena backdrop art tuning.");
                foreach (var placement in backdrop.placements)
                    if (placement == null || (placement.id != "S01" && placement.id != "S02" && placement.id != "S03" && placement.id != "V01" && placement.id != "V02")
                        || placement.size.x <= 0 || placement.size.y <= 0 || placement.size.z <= 0)
                        throw new InvalidDataException("Invalid arena backdrop placement.");
            }
            return value;
        }
    }

    /// <summary>
    /// Rendering parameters for the arena. Only the fields named in ArtTuning.Load have range
    /// checks. The tint and post-processing values, such as saturation, contrast and bloom, are
    /// accepted as given.
    /// </summary>
    [Serializable]
    public sealed class ArenaRenderTuning
    {
        public float groundSaturation;
        public float stoneSaturation;
        public float lightIntensity;
        public float bandSoftness;
        public float shadowStrength;
        public float indirectWeight;
        public float occlusionStrength;
        public Color groundTint;
        public Color stoneTint;
        public Color grassTint;
        public Color bedTint;
        public Color shadowTint;
        public Color ambientColor;
        public Color lightColor;
        public float saturation;
        public float contrast;
        public float postExposure;
        public float bloomIntensity;
        public float bloomThreshold;
        public float bloomScatter;
        public float contactOpacity;
        public float contactSize;
        public float shoreRockSink;
        public float submergedRockSize;
        public float submergedRockHeight;
        public int shorePiecesPerEdge;
        public int submergedRocksPerCell;
        public float waterWaveScale;
        public float waterWaveSpeed;
        public float waterWaveStrength;
        public float waterFoamStrength;
        public float exteriorMargin;
        public float foundationDepth;
        public float groundTextureContrast;
        public Color groundTexturePivot;
        public bool surfaceLighting;
        public float surfaceSmoothness;
        public float lanternIntensity;
        public float lanternRange;
        public float lanternEmission;
        public float shadowDistance;
        public Color lanternColor;
        public Vector3 lightRotation;
    }

    /// <summary>
    /// Character animation timings. All of these fields except effectHeightFraction are in seconds
    /// or playback-speed units, with limits set in ArtTuning.Load.
    /// </summary>
    [Serializable]
    public sealed class CharacterMotionTuning
    {
        public float effectHeightFraction;
        public float hitReactionSeconds;
        public float hitBlendSeconds;
        public float poseBlendSeconds;
        public float rollRecoverySeconds;
        public float runMinimumPlaybackSpeed;
    }

    /// <summary>
    /// Geometry and colour settings for building the arena model. Water and bed levels are heights
    /// relative to zero, and Load requires both to be negative, with the bed below the water.
    /// </summary>
    [Serializable]
    public sealed class ArenaKitTuning
    {
        public float waterLevel;
        public float bedLevel;
        public float bankWidth;
        public float bankHeight;
        public float bankOverlap;
        public float waterDepthFade;
        public Color shallowWater;
        public Color deepWater;
        public float wallHeight;
        public float wallDepth;
        public float pillarHeight;
        public float pillarWidth;
        public float grassPatchSize;
        public float grassPatchOpacity;
        public float grassHeight;
        public float grassWidth;
        public float shoreGrassOffset;
        public float crateGrassOffset;
        public float bedTextureTileSize;
        public float lilySize;
        public int pavingDensity;
        public int shoreGrassDensity;
        public int crateGrassDensity;
        public int waterMeshSubdivisions;
    }
}
