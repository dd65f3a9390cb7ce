using System;
using Conflux.Sim;

namespace Conflux.Game;

/// <summary>
/// What Conflux remembers about one member between runs: the class they chose,
/// how much screen they want shaken, the window they like, their key bindings,
/// their sound levels and their cosmetics. Lives under persistentDataPath.
///
/// Plain fields on purpose - JsonUtility cannot see properties. Defaults live in
/// the field initialisers.
/// </summary>
[Serializable]
public sealed class ProfileData
{
    /// <summary>The version this build writes, and the newest one it will open.</summary>
    public const int CurrentVersion = 4;

    /// <summary>"No class chosen", as a number: 0 is a real class.</summary>
    public const int NoClass = -1;

    /// <summary>Frame caps the settings offer.</summary>
    public static readonly int[] FrameCaps = { 60, 120, 144, 0 };

    /// <summary>The steps the other-player effects setting offers, as whole percents.</summary>
    public static readonly int[] EffectPercents = { 25, 50, 75, 100 };

    /// <summary>
    /// A file without this field parses as 0 and the store sets it aside as not a profile.
    /// </summary>
    public int version = CurrentVersion;
    public int classId = NoClass;
    public ShakeLevel shake = ShakeLevel.Full;
    public WindowMode windowMode = WindowMode.Borderless;
    public bool vsync = true;
    public bool seenTitle;
    public int width;
    public int height;
    public bool displaySet;
    /// <summary>
    /// 0 is the unlimited entry among FrameCaps.
    /// </summary>
    public int frameCap;
    public bool performanceOverlay;
    public bool hitchCapture;
    public bool touchMirrored;
    public bool disableShadows;

    /// <summary>How strongly other players' own effects read, as a whole percent.</summary>
    public int othersEffectsPercent = 100;

    public int touchScalePercent = 100;
    public int touchOpacityPercent = 80;
    public int touchAimSensitivityPercent = 100;
    public MobileGraphicsQuality mobileGraphicsQuality = MobileGraphicsQuality.Balanced;
    /// <summary>
    /// Empty means the shipped bindings.
    /// </summary>
    public string bindings = string.Empty;
    public string playerName = string.Empty;
    public int masterVolume = 50;
    public int musicVolume = 50;
    public int sfxVolume = 50;
    public int uiVolume = 50;

    public bool muteWhenUnfocused = true;
    public bool damageNumbers = true;
    /// <summary>
    /// The richer local choice for all floating damage numbers: Off, Self, or On. -1 until
    /// chosen, when the older on/off setting decides.
    /// </summary>
    public int damageNumberVisibility = -1;

    /// <summary>The chosen visibility, or the older on/off setting's where none was chosen.</summary>
    public FloatingTextVisibility DamageNumberVisibility => damageNumberVisibility is >= 0 and <= 2
        ? (FloatingTextVisibility)damageNumberVisibility
        : damageNumbers ? FloatingTextVisibility.On : FloatingTextVisibility.Off;

    /// <summary>Whether reaction labels float over the fight.</summary>
    public FloatingTextVisibility reactionLabelVisibility = FloatingTextVisibility.On;

    /// <summary>How strong a hit's own flash reads on screen.</summary>
    public FlashLevel hitFlash = FlashLevel.Full;

    /// <summary>The outline drawn over enemies, and its colour.</summary>
    public EnemyOutlineColour enemyOutline = EnemyOutlineColour.Off;

    public string[] achievements = Array.Empty<string>();
    public string achievementsOwner = "";
    public string[] seenAchievements = Array.Empty<string>();
    public string title = "";
    /// <summary>
    /// Pre-sized so a new profile already has a slot set for every class.
    /// </summary>
    public ClassCosmetics[] cosmetics = Padded(null);

    /// <summary>
    /// Fills in whatever the file did not say: the effects percent snaps to the nearest
    /// offered step, missing lists and strings become empty ones, and every class gets
    /// a full set of cosmetic slots.
    /// </summary>
    public void Pad()
    {
        // On a tie the earlier, smaller step wins: 62 snaps to 50, 63 to 75. Long math keeps
        // extreme stored values from overflowing.
        var nearest = EffectPercents[0];
        foreach (var taken in EffectPercents)
            if (Math.Abs((long)taken - othersEffectsPercent) < Math.Abs((long)nearest - othersEffectsPercent)) nearest = taken;
        othersEffectsPercent = nearest;

        achievements = Clean(achievements);
        seenAchievements = Clean(seenAchievements);
        achievementsOwner ??= "";
        title ??= "";
        cosmetics = Padded(cosmetics);
    }
    static string[] Clean(string[]? ids) => ids ?? Array.Empty<string>();

    static ClassCosmetics[] Padded(ClassCosmetics[]? have)
    {
        // Lengths only grow: a saved profile with more classes or slots than this build keeps its
        // extra entries.
        var classes = Enum.GetValues(typeof(ClassId)).Length;
        var width = Enum.GetValues(typeof(CosmeticSlot)).Length;

        var result = new ClassCosmetics[Math.Max(classes, have?.Length ?? 0)];
        for (var i = 0; i < result.Length; i++)
        {
            string[] who;
            if (have is null || i >= have.Length || have[i] is null) who = Array.Empty<string>();
            else who = have[i].slots ?? Array.Empty<string>();
            var slots = new string[Math.Max(width, who.Length)];
            for (var slot = 0; slot < slots.Length; slot++)
                slots[slot] = slot < who.Length && who[slot] is not null ? who[slot]! : "";
            result[i] = new ClassCosmetics { slots = slots };
        }
        return result;
    }
}

/// <summary>The cosmetic choices saved for one class, as slot id strings ("" for none).</summary>
[Serializable]
public sealed class ClassCosmetics
{
    public string[] slots = Array.Empty<string>();
}
