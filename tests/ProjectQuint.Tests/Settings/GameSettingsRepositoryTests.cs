/*
 * Round-trips GameSettings through GameSettingsRepository and SettingsFileStore. The tests cover a
 * plain save and load, the one-time move of legacy PlayerPrefs values into the settings file, and
 * a settings file that cannot be parsed. They also cover the rule for handing a key to scratch
 * when a lane takes it. Each test that touches files gets its own TempHome, which points HOME at a
 * fresh folder for the length of the test.
 */
using System.IO;
using ProjectQuint.Core.Charts;
using ProjectQuint.Settings;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace ProjectQuint.Tests.Settings
{
    public class GameSettingsRepositoryTests
    {
        [Fact]
        public void SavedSettingsLoadBack()
        {
            using var home = new TempHome();
            // The path sits in a data folder that TempHome has not created, so Save has to make
            // that folder before writing.
            var store = new SettingsFileStore(home.PathOf("data", "settings.json"));
            var settings = new GameSettings { NoteSpeed = 7.25f, MasterVolumePercent = 55, LaneModifier = LaneModifier.Mirror };

            new GameSettingsRepository(store).Save(settings);
            // A second repository is built for the load, so the values can only come back through
            // the file and not from the first repository's memory.
            GameSettings loaded = new GameSettingsRepository(store).Load();

            Assert.Equal(7.25f, loaded.NoteSpeed);
            Assert.Equal(55, loaded.MasterVolumePercent);
            Assert.Equal(LaneModifier.Mirror, loaded.LaneModifier);
        }

        [Fact]
        public void LegacyPlayerPrefsAreMigratedOnceIntoTheFile()
        {
            using var home = new TempHome();
            PlayerPrefs.SetFloat("settings.noteSpeed", 6.5f);
            PlayerPrefs.SetInt("settings.masterVolumePercent", 40);
            PlayerPrefs.SetString(UpdateCheckStore.SkippedVersionKey, "1.2.3");
            PlayerPrefs.SetString(MusicSelectCompanionPrefs.Key, nameof(MusicSelectCompanion.Mira));
            // No settings file exists yet, which is what makes Load fall back to the PlayerPrefs
            // keys set above.
            var store = new SettingsFileStore(home.PathOf("settings.json"));

            GameSettings migrated = new GameSettingsRepository(store).Load();

            Assert.Equal(6.5f, migrated.NoteSpeed);
            Assert.Equal(40, migrated.MasterVolumePercent);
            Assert.Equal("1.2.3", migrated.SkippedUpdateVersion);
            Assert.Equal(MusicSelectCompanion.Mira, migrated.MusicSelectCompanion);
            Assert.True(store.Exists);
            // The migration writes the file and removes the legacy key, so the legacy value is
            // left in one place only.
            Assert.False(PlayerPrefs.HasKey("settings.noteSpeed"));

            // Once the file exists, later PlayerPrefs values are no longer read.
            PlayerPrefs.SetInt("settings.masterVolumePercent", 10);
            Assert.Equal(40, new GameSettingsRepository(store).Load().MasterVolumePercent);
        }

        [Fact]
        public void AnUnreadableFileIsSetAsideAndTheLegacyValuesUsed()
        {
            using var home = new TempHome();
            // This text is not valid JSON, so the first Load has to deal with an unreadable file.
            string path = home.WriteText("settings.json", "{ broken");
            PlayerPrefs.SetInt("settings.masterVolumePercent", 30);

            GameSettings loaded = new GameSettingsRepository(new SettingsFileStore(path)).Load();

            Assert.Equal(30, loaded.MasterVolumePercent);
            // The unreadable file is renamed with a corrupt- suffix rather than deleted, and
            // exactly one such copy is expected.
            Assert.Single(Directory.GetFiles(home.Root, "settings.json.corrupt-*"));
            // A fresh repository on the same path still yields 30 after the set-aside.
            Assert.Equal(30, new GameSettingsRepository(new SettingsFileStore(path)).Load().MasterVolumePercent);
        }

        [Fact]
        public void ALaneTakesTheScratchKeyOnlyWhenScratchCanHaveTheLanesOldKeyAlone()
        {
            // By default four-key lane 0 is D and scratch is LeftShift, as the asserts below
            // confirm.
            var settings = new GameSettings();

            // D is a lane key of the four- and five-key layouts, so scratch cannot take it.
            Assert.False(settings.AssignProfileKey(4, 0, Key.LeftShift));
            // The refused assignment leaves both the lane key and the scratch key as they were.
            Assert.Equal(Key.D, settings.FourKeyLaneKeys[0]);
            Assert.Equal(Key.LeftShift, settings.ScratchKey);

            // Space is used by no other lane, so it goes to scratch.
            Assert.True(settings.AssignProfileKey(7, 3, Key.LeftShift));
            Assert.Equal(Key.LeftShift, settings.SevenKeyLaneKeys[3]);
            Assert.Equal(Key.Space, settings.ScratchKey);
        }
    }
}
