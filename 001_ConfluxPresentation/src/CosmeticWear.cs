using System;
using UnityEngine;
using Conflux.Characters;
using Conflux.Game;
using Conflux.Sim;

namespace Conflux.Presentation {
  /// <summary>Owns the three cosmetic slots, what is worn in each, and the ultimate's hat glow.
  /// Equipping all slots is one call.</summary>
  public sealed class CosmeticWear : MonoBehaviour {
    public const string UltimateName = "Ultimate";

    [Serializable] public sealed class Piece {
      public string Id;
      public CosmeticSlot Slot;
      public GameObject Root;
      /// <summary>Cast glow worn with this staff.</summary>
      public StaffGlow Cast;
      /// <summary>This staff's head.</summary>
      public Transform Head;
      /// <summary>Material swapped into this hat's glow slot during the ultimate.</summary>
      public Material UltimateGlow;
      /// <summary>Loose mesh for this hat, handed to the props.</summary>
      public Mesh Loose;
      public Vector3 LooseCentre;
      public Vector3 LooseSpot;
      /// <summary>Particle systems and their authored emission rates;
      /// <see cref="CosmeticWear.Rescale"/> scales them for a non-local actor.</summary>
      public ParticleSystem[] Ambient = Array.Empty<ParticleSystem>();
      public float[] Rates = Array.Empty<float>();
      public ParticleSystem[] Ultimate = Array.Empty<ParticleSystem>();
      public float[] UltimateRates = Array.Empty<float>();
    }

    [SerializeField] private Piece[] _pieces = Array.Empty<Piece>();
    [SerializeField] private GameObject[] _defaults = new GameObject[3];
    [SerializeField] private MageProps _props;
    // What was asked for each slot.
    private readonly string[] _asked = { "", "", "" };
    private bool _local = true;
    private Piece _staff, _hat;
    private bool _ultimate;
    private Material _calmGlow;
    private const int GlowSlot = 1;

    /// <summary>The cast glow on whatever staff is worn — or none.</summary>
    public StaffGlow CastGlow => _staff?.Cast;

    /// <summary>Where the worn staff's head is, in world space.</summary>
    public bool CastHead(out Vector3 head) {
      bool has = _staff != null && _staff.Head != null;
      head = has ? _staff.Head.position : default;
      return has;
    }

    public string Worn(CosmeticSlot slot) => _asked[(int)slot];

    /// <summary>Wear a whole loadout in one call — what each slot's <see cref="PlayerLook"/> row
    /// chose for this class.</summary>
    public void Wear(ClassId cls, PlayerLook look, bool local) {
      look ??= PlayerLook.Default;
      Wear(cls, look.Item(cls, CosmeticSlot.Cape), look.Item(cls, CosmeticSlot.Hat), look.Item(cls, CosmeticSlot.Staff), local);
    }

    /// <param name="cape">A cape id, or "" for the default one.</param>
    public void Wear(ClassId cls, string cape, string hat, string staff, bool local) {
      _local = local; _asked[0] = cape ?? ""; _asked[1] = hat ?? ""; _asked[2] = staff ?? "";
      for (int i = 0; i < _asked.Length; i++) {
        var slot = (CosmeticSlot)i;
        var def = CosmeticCatalog.Get(_asked[i]);
        // An unknown id, an id for the wrong slot, or a piece that does not fit the class resolves
        // to "", which selects the default.
        string id = def != null && def.Slot == slot && CosmeticCatalog.Fits(def, cls) ? def.Id : "";
        Piece found = null;
        foreach (var p in _pieces) {
          if (p == null || p.Root == null || p.Slot != slot) continue;
          bool on = p.Id == id;
          if (on) found = p;
          // Active state is written only when it changes, which avoids redundant SetActive calls
          // on re-equip.
          if (p.Root.activeSelf != on) p.Root.SetActive(on);
        }
        // A slot with nothing worn shows its default; a worn piece hides it.
        var fallback = i < _defaults.Length ? _defaults[i] : null;
        if (fallback != null && fallback.activeSelf != (found == null)) fallback.SetActive(found == null);
        if (slot == CosmeticSlot.Hat) {
          // The ultimate is turned off before the hat changes, so the old hat gets its calm glow
          // back and the new one does not start with leftover ultimate state.
          if (!ReferenceEquals(_hat, found)) { Ultimate(false); _hat = found; }
          if (_props != null) {
            if (found == null) _props.UseHat(null, null, default, default);
            else _props.UseHat(found.Root.GetComponent<SkinnedMeshRenderer>(), found.Loose, found.LooseCentre, found.LooseSpot);
          }
        }
        if (slot == CosmeticSlot.Staff) {
          _staff = found;
          if (_props != null) _props.UseStaff(found != null ? found.Root.GetComponent<MeshFilter>() : null);
        }
      }
      Rescale();
    }

    /// <summary>Turns the ultimate look on the worn hat on or off: its glow material and its
    /// ultimate particles.</summary>
    public void Ultimate(bool on) {
      // This guard makes repeated calls do nothing, so the calm glow captured when it turned on is
      // not overwritten by the ultimate material.
      if (on == _ultimate) return;
      _ultimate = on;
      if (_hat == null) return;
      Rescale();
      var hat = _hat.Root.GetComponent<SkinnedMeshRenderer>();
      if (hat == null || _hat.UltimateGlow == null) return;
      // sharedMaterials returns an array copy, so the edited copy has to be assigned back.
      var mats = hat.sharedMaterials;
      if (mats.Length <= GlowSlot) return;
      if (on) { _calmGlow = mats[GlowSlot]; mats[GlowSlot] = _hat.UltimateGlow; }
      else if (_calmGlow != null) mats[GlowSlot] = _calmGlow;
      hat.sharedMaterials = mats;
    }

    /// <summary>
    /// Rescaling again on every preference change keeps other actors' particle rates in step with
    /// OthersEffectsAlpha.
    /// </summary>
    private void OnEnable() => Preferences.Changed += Rescale;
    private void OnDisable() => Preferences.Changed -= Rescale;

    private void Rescale() {
      // The player's own wear keeps full presence; another actor's is scaled by OthersEffectsAlpha.
      float k = _local ? 1f : Preferences.OthersEffectsAlpha;
      foreach (var p in _pieces) {
        if (p == null) continue;
        Scale(p.Ambient, p.Rates, k);
        // Ultimate particles run only on the worn hat while the ultimate is on.
        Scale(p.Ultimate, p.UltimateRates, _ultimate && ReferenceEquals(p, _hat) ? k : 0f);
      }
    }

    private static void Scale(ParticleSystem[] systems, float[] rates, float alpha) {
      // Systems with no matching rate, and rates with no matching system, are skipped; the shorter
      // array sets the count.
      for (int j = 0; j < systems.Length && j < rates.Length; j++) {
        if (systems[j] == null) continue;
        // The emission module writes through to the system even though it is a struct copy, so no
        // assignment back is needed.
        var em = systems[j].emission;    // struct: a copy unless written back
        em.rateOverTimeMultiplier = rates[j] * alpha;
      }
    }
  }
}
