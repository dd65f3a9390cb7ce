using System;
using Conflux.Sim;
using UnityEngine;

namespace Conflux.Game;

/// <summary>
/// The one place the running game reads its settings from. A setting nothing reads
/// is not a setting, and a setting read in two places drifts: the dialog writes it,
/// and the renderer, the input reader and the hit feedback each keep their own copy,
/// so the game does one thing while the dialog says another.
///
/// Everything here reads the profile loaded at boot, and every write
/// goes through <see cref="Change"/> or <see cref="Preview"/>, so the running game
/// and the saved profile cannot part company.
/// </summary>
public static class Preferences
{
    static ProfileData _data = new();
    static ProfileStore? _store;

    /// <summary>The loaded data. Read-only by convention; <see cref="Change"/> edits it.</summary>
    public static ProfileData Current => _data;
    /// <summary>
    /// Stored 75..150 percent maps to 0.9..1.8: 100 percent gives 1.2 times the base size.
    /// </summary>
    public static float TouchScale => 1.2f * Mathf.Clamp(_data.touchScalePercent, 75, 150) / 100f;
    public static float TouchOpacity => Mathf.Clamp(_data.touchOpacityPercent, 35, 100) / 100f;
    /// <summary>
    /// Stored 50..400 percent maps to 0.25..2.0, with the default 100 giving 0.5; the stored scale
    /// is twice the older one.
    /// </summary>
    public static float TouchAimSensitivity => Mathf.Clamp(_data.touchAimSensitivityPercent, 50, 400) / 200f;
    public static bool TouchMirrored => _data.touchMirrored;
    public static event Action? Changed;

    /// <summary>
    /// Open the store and read the profile from it. Boot does this at startup;
    /// a test does it against a store of its own.
    /// </summary>
    public static void Use(ProfileStore? store)
    {
        _store = store;
        // Without a store, the defaults are used and every save is skipped.
        _data = store is null ? new ProfileData() : store.Load();
        // Naming here goes through Change, so a fresh name is saved at once and Changed fires
        // before the final Changed below.
        if (!PlayerNames.IsValid(_data.playerName)) NameFreshly();
        Changed?.Invoke();
    }

    /// <summary>
    /// Your player name. There is always one. The first time you play there is none,
    /// so you are named there and then; every time after, what you already are -
    /// except here, too, if one somehow is not.
    /// </summary>
    public static string PlayerName
    {
        get
        {
            // A name made invalid after load, for example by a Preview edit, is replaced on the
            // next read rather than returned.
            if (!PlayerNames.IsValid(_data.playerName)) NameFreshly();
            return _data.playerName;
        }
    }

    /// <summary>
    /// Adopt <paramref name="name"/>, cleaned, as the player's, and say whether that happened.
    /// A name that is not one leaves the current name unchanged.
    /// </summary>
    public static bool SetPlayerName(string? name)
    {
        // A rejected name returns false without touching the profile; an unchanged name returns
        // true without a save.
        if (PlayerNames.Problem(name, out var clean) is not null) return false;
        if (_data.playerName != clean) Change(d => d.playerName = clean);
        return true;
    }

    /// <summary>Give the player a fresh name, and save it.</summary>
    static void NameFreshly()
    {
        var rolled = PlayerNames.Roll(null);
        Change(d => d.playerName = rolled);
    }

    /// <summary>Edit the settings, save them as a whole, and tell the game they changed.</summary>
    public static void Change(Action<ProfileData> edit) { edit?.Invoke(_data); Save(); Changed?.Invoke(); }

    /// <summary>
    /// Preview an edit immediately without writing it. Slider drags keep the running
    /// game responsive; <see cref="Save"/> writes it later.
    /// </summary>
    public static void Preview(Action<ProfileData> edit)
    {
        // Listeners see the edit at once, but the disk keeps the old value until Save or the next
        // Change writes the whole profile.
        edit?.Invoke(_data);
        Changed?.Invoke();
    }

    /// <summary>Persist the current in-memory settings.</summary>
    public static void Save()
    {
        // Only IO and permission errors are caught; the in-memory edit stands either way, and any
        // other exception reaches the caller.
        try { _store?.Save(_data); }
        catch (Exception e) when (e is System.IO.IOException or UnauthorizedAccessException)
        {
            Debug.LogWarning($"[Profile] could not save ({e.Message}); the change holds for this session only");
        }
    }

    /// <summary>
    /// The class the play menu starts you on, if one was picked.
    ///
    /// The stored number is checked first: -1 is the profile's "no class yet"
    /// sentinel, and any number that names no class reads as none.
    /// </summary>
    public static ClassId? Class =>
        _data.classId >= 0 && Enum.IsDefined(typeof(ClassId), _data.classId) ? (ClassId)_data.classId : null;

    /// <summary>Remember the class <paramref name="cls"/>, and write it down.</summary>
    public static void SetClass(ClassId cls)
    {
        // Re-picking the same class skips the write and the Changed event.
        if (_data.classId == (int)cls) return;
        Change(d => d.classId = (int)cls);
    }

    /// <summary>How much the screen shakes, 0..1, at the chosen level.</summary>
    public static float ShakeScale => ShakeScaleOf(_data.shake);

    /// <summary>The amount a shake level stands for. Off is none at all; Full is all of it.</summary>
    public static float ShakeScaleOf(ShakeLevel level) => level switch
    {
        ShakeLevel.Off => 0f,
        ShakeLevel.Low => 0.5f,
        ShakeLevel.Medium => 0.70710677f,
        ShakeLevel.High => 0.8660254f,
        _ => 1f,
    };

    /// <summary>How strongly a hit's own flash reads, 0..1, from the chosen level. Off is none at all.</summary>
    public static float FlashScale => FlashScaleOf(_data.hitFlash);

    /// <summary>The amount a flash level stands for. Off is none at all; Full is all of it.</summary>
    public static float FlashScaleOf(FlashLevel level) => level switch
    {
        FlashLevel.Off => 0f,
        FlashLevel.Low => 0.25f,
        FlashLevel.Medium => 0.5f,
        FlashLevel.High => 0.75f,
        _ => 1f,
    };

    /// <summary>How strongly other players' effects read, 0..1.</summary>
    public static float OthersEffectsAlpha => Mathf.Clamp(_data.othersEffectsPercent, 0, 100) / 100f;

    // Reads the profile before the first scene loads, then applies its display
    // settings together with the launch arguments.
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    static void Boot()
    {
        // Use runs first so the display settings applied below come from the loaded profile, not
        // from defaults.
        Use(new ProfileStore(ProfileStore.DefaultPath(Environment.GetCommandLineArgs())));
        DisplayOptions.ApplyAtBoot(_data, Environment.GetCommandLineArgs());
    }

    /// <summary>For tests: drop the loaded profile and read defaults the next time.</summary>
    public static void ResetForTests() { _store = null; _data = new ProfileData(); }

}
