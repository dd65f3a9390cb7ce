using System;
using System.IO;
using UnityEngine;

namespace Conflux.Game;

/// <summary>
/// One profile file on disk: a JSON document, with a .bak beside it for a file
/// that had to be set aside.
///
/// Atomic writes are the whole of the durability story. The content is written
/// in full to a temp file in the same directory and only then swapped over the
/// profile - File.Replace, or a move for a file that does not exist yet. A crash
/// or a power cut at any point leaves either the old profile or the new one,
/// never half of one.
/// </summary>
public sealed class ProfileStore
{
    /// <param name="path">Full path of the profile file. Must not be empty.</param>
    public ProfileStore(string path)
    {
        if (string.IsNullOrEmpty(path)) throw new ArgumentException("a profile needs a path", nameof(path));
        Path = path;
    }

    /// <summary>The profile file itself.</summary>
    public string Path { get; }

    /// <summary>The copy of a profile this build had to set aside rather than use.</summary>
    public string BackupPath => Path + ".bak";

    string TempPath => Path + ".tmp";

    /// <summary>
    /// Where the game keeps its profile under persistentDataPath: profile.json, or a
    /// file of its own when the launch arguments name a profile.
    /// </summary>
    public static string DefaultPath(string[] args)
    {
        // A null args array is read as no arguments.
        var id = Conflux.Net.Transport.RelayTransport.ProfileFrom(args ?? Array.Empty<string>());
        var file = id is null ? "profile.json" : "profile-" + id + ".json";
        return System.IO.Path.Combine(Application.persistentDataPath, file);
    }

    /// <summary>
    /// Read the profile, never failing. A missing or unreadable file gives
    /// <see cref="ProfileData"/>' defaults; one that does not parse, or was written by
    /// a newer build than this one, is set aside and the defaults are returned: the
    /// member loses their settings, not the game. An older file is brought up to
    /// the current version.
    /// </summary>
    public ProfileData Load()
    {
        // A missing file is the first-run case; it is not set aside and gets no warning.
        if (!File.Exists(Path)) return new ProfileData();

        string json;
        try { json = File.ReadAllText(Path); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Debug.LogWarning($"[Profile] could not read {Path} ({e.Message}); using defaults for this session");
            return new ProfileData();
        }

        ProfileData? data = null;
        // A parse failure leaves data null and falls through to be set aside.
        try { data = JsonUtility.FromJson<ProfileData>(json); }
        catch (ArgumentException) { /* not JSON at all - set aside below */ }

        // Version 0, negative or above CurrentVersion counts as not usable; upgrades below run in
        // order, each raising version one step.
        if (data is not null && data.version is >= 1 and <= ProfileData.CurrentVersion)
        {
            // Version 2 doubled the aim sensitivity's scale.
            if (data.version < 2)
            {
                // The old value is clamped to 50..200 before doubling, so the result always lies
                // in 100..400.
                data.touchAimSensitivityPercent = 2 * Mathf.Clamp(data.touchAimSensitivityPercent, 50, 200);
                data.version = 2;
            }
            if (data.version < 3)
            {
                // Version 3 changed no stored field; only the number moves.
                data.version = 3;
            }
            // Version 4 moved the old Low flash up to Medium.
            if (data.version < 4)
            {
                if (data.hitFlash == FlashLevel.Low) data.hitFlash = FlashLevel.Medium;
                data.version = 4;
            }
            // Padding runs on every loaded file, not only upgraded ones, so hand-edited gaps are
            // filled too.
            data.Pad();
            return data;
        }

        var why = data is null
            ? "it is not a profile"
            : $"it is version {data.version}, newer than this build's {ProfileData.CurrentVersion}";
        KeepAside(why);
        return new ProfileData();
    }

    /// <summary>
    /// Write the profile via temp-and-swap so the file is always whole.
    /// </summary>
    public void Save(ProfileData data)
    {
        if (data is null) throw new ArgumentNullException(nameof(data));

        var dir = System.IO.Path.GetDirectoryName(Path);
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

        // A leftover temp file from an earlier crash is simply overwritten.
        File.WriteAllText(TempPath, JsonUtility.ToJson(data, prettyPrint: true));

        // Replace needs the destination to exist; on the first save there is no
        // file to replace with the temp one.
        if (File.Exists(Path)) File.Replace(TempPath, Path, null);
        else File.Move(TempPath, Path);
    }

    void KeepAside(string why)
    {
        // The backup keeps what was set aside, so an edited file or a file from a
        // newer build is recoverable rather than deleted out from under the member.
        try { File.Copy(Path, BackupPath, overwrite: true); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Debug.LogWarning(
                $"[Profile] {Path} was not used because {why}, and it could not be kept as {BackupPath} ({e.Message}); defaults apply.");
            return;
        }

        Debug.LogWarning($"[Profile] {Path} was not used because {why}. It is kept as {BackupPath}; defaults apply.");
    }
}
