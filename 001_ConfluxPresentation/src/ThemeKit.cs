using System;
using Conflux.Sim;
using UnityEngine;

namespace Conflux.Presentation
{
    /// <summary>
    /// ONE theme's dressing, packaged as an asset, so everything a theme
    /// contributes reaches the room through this one object instead of being authored
    /// into a scene.
    /// </summary>
    [CreateAssetMenu(menuName = "Conflux/Theme Kit")]
    public sealed class ThemeKit : ScriptableObject
    {
        public RoomTheme Theme;

        public ThemeKit[] IdentityKits = Array.Empty<ThemeKit>();
        [Header("Composition and local atmosphere")]
        public ThemePiece[] InteriorFocals = Array.Empty<ThemePiece>();
        public Color KeyLightColor = Color.white;
        [ColorUsage(false, true)] public Color AmbientFill = Color.black;
        [Min(0)] public float KeyLightIntensity = 1.2f;
        public Vector3 KeyLightEuler = new(50f, 25f, 0f);
        public Color ClusterColor = new(1f, 0.72f, 0.4f);
        [Min(0)] public float ClusterIntensity = 4f;
        [Min(0)] public float ClusterRange = 7f;
        [Range(0, 1)] public float KeyShadowStrength = 0.65f;
        [Header("Room atmosphere")]
        public bool OverrideKeyLight;
        public UnityEngine.Rendering.VolumeProfile AtmosphereProfile;
        public bool OverrideKeyDirection;
        public bool ClusterLighting;
        public bool CeremonialFloor;

        [Header("Floor")]
        public ThemePiece[] FloorLarge = Array.Empty<ThemePiece>();
        public ThemePiece FloorSmall;
        /// <summary>The SHAPE of the room's floor (Map↔3D parity): the same index
        /// names the same parquet pattern in every theme.</summary>
        public int FloorPattern;
        public Color FloorTint = Color.white;
        public FloorVariant[] FloorLargeMix = Array.Empty<FloorVariant>();
        public FloorVariant[] FloorSmallMix = Array.Empty<FloorVariant>();
        public FloorVariant[] FloorEdgeMix = Array.Empty<FloorVariant>();
        [Range(0, 100)] public int FloorBreakUp;
        public ThemePiece[] Wall = Array.Empty<ThemePiece>();
        public ThemePiece WallHalf;
        public ThemePiece LowWall;
        public ThemePiece LowWallHalf;
        public ThemePiece Corner;
        public ThemePiece LowCorner;
        public ThemePiece Torch;
        public ThemePiece DoorCrown;
        public ThemePiece InteriorFoundation;

        //— The rift door (one home-rift bay per Identity) —
        [Header("Rift door (the hub's, every kit)")]
        public ThemePiece RiftBay;
        public Material AmbientMaterial;
        public Material GateMaterial;
        public GameObject RiftPortal;
        public float PortalDepth;
        public ThemePiece RiftFloor;
        public ThemePiece FlushArch;
        public float FlushPortalDepth;
        public ThemePiece Brazier;
        public GameObject BrazierFlame;
        public bool BrazierContainsSource;
        public bool OverrideBrazierLight;
        public Color BrazierLightColor = Color.white;
        [Min(0)] public float BrazierLightIntensity = 2f;
        [Min(0)] public float BrazierLightRange = 5f;

        [Header("Door vote (Task 11: the hub's markers, every kit)")]
        public ThemePiece MarkerPlate;
        public Material MarkerMaterial;
        public Mesh MarkerRimMesh;
        public Material MarkerGlow;

        //— The winter identity's dressing: a winter kit paints the floor with its own frost —
        [Header("Permafrost (0.10.0 Task 11, every kit)")]
        public ThemePiece FrostDecal;
        public Material FrostRim;

        //— The forge source: every kit owns a grate on its source spot —
        [Header("Lava floor (0.10.1 Task 11, every kit)")]
        public ThemePiece Grate;

        /// <summary>The lava identity's fill: the grate's rim opens onto a CRUST plane
        /// and a molten glow rises above it, sized by <see cref="ThemePiece.LavaRadius"/> and
        /// <see cref="ThemePiece.LavaHeight"/>.</summary>
        [Header("Lava fill (0.11.1, the forge's cauldrons)")]
        public Material LavaCrust;
        public Material LavaGlow;

        [Header("Obstacle stamps")]
        public StampSkin[] StampPrefabs = Array.Empty<StampSkin>();
        public Color ObstacleTint = Color.white;

        //— theme-specific, max 2, never in a lane —
        [Header("Decoration (small, no box)")]
        public ThemeProp[] WallRunProps = Array.Empty<ThemeProp>();
        public ThemeProp[] FloorProps = Array.Empty<ThemeProp>();
        public ThemeProp[] CornerProps = Array.Empty<ThemeProp>();

        /// <summary>This room's identity variant of this kit:
        /// the kit named by the room index, when it is THIS theme — otherwise the
        /// kit itself, so an unconfigured room behaves exactly as before.</summary>
        public ThemeKit ForIdentity(int index)
        {
            // A kit is swapped in only for a valid index holding a same-theme kit; null slots,
            // other themes and out-of-range indices return this kit.
            if (index >= 0 && IdentityKits != null && index < IdentityKits.Length
                && IdentityKits[index] != null && IdentityKits[index].Theme == Theme) return IdentityKits[index];
            return this;
        }

        /// <summary>The authored stamp skin for an obstacle kind, when the kit carries one.</summary>
        public StampSkin Skin(StampKind kind) =>
            (int)kind >= 0 && (int)kind < StampPrefabs.Length ? StampPrefabs[(int)kind] : default;
    }

    /// <summary>
    /// One authored piece of a kit: a prefab plus the numbers a floorplan needs — the transform
    /// that seats it, and its FOOTPRINT (Size: the rectangle it claims; Bottom: the floor
    /// plane's offset inside it, negative when the base is buried).
    /// </summary>
    [Serializable]
    public struct ThemePiece
    {
        public GameObject Prefab;
        public Vector3 Scale;
        public Vector3 Centre;
        public Vector3 Size;
        public float Bottom;
        public float Yaw;
        /// <summary>The piece FACES the room (the facade direction rule): a
        /// front-sided wall face set toward a TOP-DOWN camera culls against the y spin alone.</summary>
        public bool FacesViewer;
        /// <summary>This theme's identity tint for the piece: a piece shared by
        /// two identities can wear each identity's palette through a per-kit multiplier instead
        /// of a new material.</summary>
        public Color Tint;
        //— the shell hooks: lava cauldron depths and FLUSH
        // portal frames travel with the kit instead of being guessed per theme —

        /// <summary>The lava pool's OPENING radius and its GLOW RISE height. Zero keeps
        /// the kit's own floor material.</summary>
        public float LavaRadius;
        public float LavaHeight;

        //— dressing: the light order and the sconce cluster's attach point —
        public int LightPriority;
        public Vector3 LightAnchor;

        /// <summary>False when the slot is unauthored, so "this theme does not call for a
        /// piece" is a state rather than a null reference.</summary>
        public bool IsSet => Prefab != null;

        /// <summary>The footprint this piece claims once its scale is applied — a
        /// measurement for spacing and gate geometry, never a transform the piece is moved by.</summary>
        public Vector3 ScaledSize => Vector3.Scale(Size, Scale);
    }
}
