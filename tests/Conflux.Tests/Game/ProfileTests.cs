using System;
using System.IO;
using Conflux.Game;
using Conflux.Sim;
using UnityEngine;
using Xunit;

namespace Conflux.Tests.Game
{
    /// <summary>
    /// Tests in one xUnit collection run one at a time; these share the engine's static state.
    /// </summary>
    [Collection("Engine")]
    public class ProfileTests
    {
        static string NewProfile() => Path.Combine(Rig.Fresh("profile"), "profile.json");

        [Fact]
        public void PreferencesKeepWhatChangedForTheNextStart()
        {
            string path = NewProfile();
            try
            {
                // Preferences are pointed at a fresh file in a new folder.
                Preferences.Use(new ProfileStore(path));
                string name = Preferences.PlayerName;             // named, and saved, at the first start
                Preferences.SetClass(ClassId.Stormcaller);
                Preferences.Change(d => d.shake = ShakeLevel.Low);
                Preferences.Preview(d => d.masterVolume = 7);     // shown, not yet saved

                // Reopening reads the file again, so only what was saved carries over.
                Preferences.Use(new ProfileStore(path));
                Assert.Equal(name, Preferences.PlayerName);
                Assert.Equal(ClassId.Stormcaller, Preferences.Class);
                // ShakeLevel.Low reads back as a scale of 0.5.
                Assert.Equal(0.5f, Preferences.ShakeScale);
                // The previewed 7 was never saved, so 50 comes back.
                Assert.Equal(50, Preferences.Current.masterVolume);
            }
            finally
            {
                // Back on the profile the engine's boot reads, for the tests that follow.
                Preferences.Use(new ProfileStore(ProfileStore.DefaultPath(Environment.GetCommandLineArgs())));
            }
        }

        [Fact]
        public void AnOlderProfileIsBroughtUpToThisVersion()
        {
            string path = NewProfile();
            // A version 1 profile; bringing it up turns 150 into 300, Low into Medium and 63 into
            // 75.
            var old = new ProfileData { version = 1, touchAimSensitivityPercent = 150, hitFlash = FlashLevel.Low, othersEffectsPercent = 63 };
            File.WriteAllText(path, JsonUtility.ToJson(old));

            var loaded = new ProfileStore(path).Load();
            Assert.Equal(ProfileData.CurrentVersion, loaded.version);
            Assert.Equal(300, loaded.touchAimSensitivityPercent);
            Assert.Equal(FlashLevel.Medium, loaded.hitFlash);
            Assert.Equal(75, loaded.othersEffectsPercent);
            // Cosmetics end up with one entry per ClassId value.
            Assert.Equal(Enum.GetValues(typeof(ClassId)).Length, loaded.cosmetics.Length);
        }

        [Fact]
        public void AProfileThatCannotBeUsedIsSetAsideForTheDefaults()
        {
            string path = NewProfile();
            var store = new ProfileStore(path);
            // Unreadable JSON: Load returns the defaults and copies the file as it was to
            // BackupPath.
            File.WriteAllText(path, "{ not a profile");
            var loaded = store.Load();
            Assert.Equal(ProfileData.NoClass, loaded.classId);
            Assert.Equal("{ not a profile", File.ReadAllText(store.BackupPath));

            // A profile from a newer version is set aside the same way, and it overwrites the
            // earlier backup.
            string newer = JsonUtility.ToJson(new ProfileData { version = ProfileData.CurrentVersion + 1, classId = 2 });
            File.WriteAllText(path, newer);
            Assert.Equal(ProfileData.NoClass, store.Load().classId);
            Assert.Equal(newer, File.ReadAllText(store.BackupPath));

            // The store keeps working after a set-aside.
            store.Save(new ProfileData { classId = 1 });
            Assert.Equal(1, store.Load().classId);
        }

        [Fact]
        public void AProfileThatMayNotBeReadGivesTheDefaults()
        {
            string path = NewProfile();
            // A file this process may not read, even as root: a write-only kernel setting.
            File.CreateSymbolicLink(path, "/proc/sys/vm/drop_caches");
            // Load gives the defaults instead of throwing. The /proc path ties this test to Linux.
            Assert.Equal(ProfileData.NoClass, new ProfileStore(path).Load().classId);
        }
    }
}
