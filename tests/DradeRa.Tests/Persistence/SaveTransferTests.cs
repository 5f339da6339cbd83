/*
 * Tests moving a whole save as a FantasySaveTransfer.Package: capture to JSON, Validate, Apply,
 * cloud replacement with a local backup, and completing a replacement interrupted before a
 * restart. Validate's rules are listed as named malformed packages, and each one must also leave
 * the existing save untouched when passed to Apply. SaveEnvironment.Restart is used between steps
 * so that results are read back from the files on disk rather than from memory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DradeRa.Creatures.Dragonettes;
using DradeRa.Persistence;
using UnityEngine;
using Xunit;
using Entry = FantasySaveTransfer.Entry;
using Package = FantasySaveTransfer.Package;

namespace DradeRa.Tests.Persistence
{
    [Collection("Engine")]
    public class SaveTransferTests
    {
        [Fact]
        public void AnExportedPackageImportsIntoAnEmptySaveAndAMalformedOneIsRefused()
        {
            SaveEnvironment.Fresh();
            DradeRaSave.StartNewGame(3, "Gold");
            DradeRaSave.AddFishSpecies(FantasyFishSpecies.Clownfish, 2);
            DradeRaSave.MarkCanonicalActivity(5);
            // The export is the JSON of every synced save key in this folder.
            string exported = JsonUtility.ToJson(SyncedPlayerPrefs.Capture());

            // A new empty folder stands for another install receiving the exported save.
            SaveEnvironment.Fresh();
            Assert.False(DradeRaSave.HasAnySave);
            // Apply returns a receipt package that includes the active slot entry it wrote.
            Package receipt = FantasySaveTransfer.Apply(JsonUtility.FromJson<Package>(exported));
            Assert.Contains(receipt.entries, e => e.key == "DradeRa.SaveSlots.Active" && e.intValue == 3);

            // Restarting makes the checks below read what Apply persisted, not cached values.
            SaveEnvironment.Restart();
            Assert.Equal(3, DradeRaSave.ActiveSlotIndex);
            Assert.Equal("Gold", DradeRaSave.ActiveSlotName);
            Assert.True(DradeRaSave.HasSave);
            Assert.Equal(2, DradeRaSave.FishInventory);
            Assert.True(DradeRaSave.TryPeekRawFishSpecies(out FantasyFishSpecies first) && first == FantasyFishSpecies.Clownfish);
            Assert.True(DradeRaSave.HasCanonicalActivity(5));

            Package malformed = JsonUtility.FromJson<Package>(exported);
            // Without the active slot entry, the package is rejected.
            malformed.entries = malformed.entries.Where(e => e.key != "DradeRa.SaveSlots.Active").ToArray();
            Assert.Throws<InvalidDataException>(() => FantasySaveTransfer.Validate(malformed));
        }

        /// <summary>
        /// The smallest valid package: version 1 with active slot 1, followed by any extra entries.
        /// </summary>
        static Package Valid(params Entry[] more) => new Package
        {
            version = 1,
            entries = new[] { new Entry { key = "DradeRa.SaveSlots.Active", type = "int", intValue = 1 } }.Concat(more).ToArray()
        };

        /// <summary>
        /// Each row pairs a readable reason, used as the assertion message, with a package that
        /// Validate must refuse.
        /// </summary>
        public static IEnumerable<object[]> MalformedPackages()
        {
            yield return new object[] { "no package", null };
            Package version = Valid(); version.version = 2;
            yield return new object[] { "version 2", version };
            yield return new object[] { "no entries", new Package { version = 1, entries = new Entry[0] } };
            yield return new object[] { "duplicate key", Valid(new Entry { key = "DradeRa.SaveSlots.Active", type = "int" }) };
            // Slots 0 to 4 exist, so a key under slot 5 is refused.
            yield return new object[] { "slot 5", Valid(new Entry { key = "DradeRa.SaveSlotV2.5.Gold", type = "int" }) };
            // A slot key needs a name after the slot number.
            yield return new object[] { "empty name", Valid(new Entry { key = "DradeRa.SaveSlotV2.2.", type = "int" }) };
            yield return new object[] { "foreign key", Valid(new Entry { key = "Other.Key", type = "int" }) };
            yield return new object[] { "unknown type", Valid(new Entry { key = "DradeRa.SaveSlotV2.0.Gold", type = "bool" }) };
            yield return new object[] { "NaN float", Valid(new Entry { key = "DradeRa.SaveSlotV2.0.Gold", type = "float", floatValue = float.NaN }) };
            yield return new object[] { "infinite float", Valid(new Entry { key = "DradeRa.SaveSlotV2.0.Gold", type = "float", floatValue = float.PositiveInfinity }) };
            // Keys to remove must be save keys too.
            Package removal = Valid(); removal.removeKeys = new[] { "PlayerName" };
            yield return new object[] { "foreign removal", removal };
            yield return new object[] { "no active slot", new Package { version = 1, entries = new[] { new Entry { key = "DradeRa.SaveSlotV2.0.Gold", type = "int" } } } };
            // This changes the active slot entry in place to the out-of-range value 5.
            Package slotOut = Valid(); slotOut.entries[0].intValue = 5;
            yield return new object[] { "active slot 5", slotOut };
            Package slotType = Valid(); slotType.entries[0].type = "string";
            yield return new object[] { "active slot as text", slotType };
        }

        [Theory]
        [MemberData(nameof(MalformedPackages))]
        public void ValidateRefusesMalformedPackagesAndApplyThenChangesNothing(string why, Package package)
        {
            SaveEnvironment.Fresh();
            DradeRaSave.StartNewGame(0, "Kept");
            // Apply refuses the same package with the same exception, and the check below shows it
            // wrote nothing.
            Assert.Throws<InvalidDataException>(() => FantasySaveTransfer.Validate(package));
            Assert.Throws<InvalidDataException>(() => FantasySaveTransfer.Apply(package));
            Assert.True(DradeRaSave.HasSave, why);
            Assert.Equal("Kept", DradeRaSave.ActiveSlotName);
        }

        [Fact]
        public void ApplyRemovesBeforeItWritesSoAKeyInBothListsKeepsItsNewValue()
        {
            SaveEnvironment.Fresh();
            // Gold is listed both to remove and to write; it ends at 9 only because removals run
            // first.
            SyncedPlayerPrefs.SetInt("DradeRa.SaveSlotV2.0.Old", 1);
            Package package = Valid(new Entry { key = "DradeRa.SaveSlotV2.0.Gold", type = "int", intValue = 9 });
            package.removeKeys = new[] { "DradeRa.SaveSlotV2.0.Old", "DradeRa.SaveSlotV2.0.Gold" };
            FantasySaveTransfer.Apply(package);
            Assert.False(SyncedPlayerPrefs.HasKey("DradeRa.SaveSlotV2.0.Old"));
            Assert.Equal(9, SyncedPlayerPrefs.GetInt("DradeRa.SaveSlotV2.0.Gold"));
        }

        [Fact]
        public void ACloudReplacementBacksUpTheLocalSaveAndLeavesExactlyTheIncomingKeys()
        {
            SaveEnvironment.Fresh();
            DradeRaSave.StartNewGame(0, "Local");
            DradeRaSave.AddFish(4);
            Package incoming = Valid(new Entry { key = "DradeRa.SaveSlotV2.1.DisplayName", type = "string", stringValue = "Cloud" });

            // Replaces every local save key with exactly the incoming package.
            SyncedPlayerPrefs.ReplaceFromCloud(incoming);

            Assert.Equal(1, DradeRaSave.ActiveSlotIndex);
            Assert.Equal("Cloud", DradeRaSave.ActiveSlotName);
            // Slot 0 from the local game no longer exists, and the capture holds only the two
            // incoming keys, in this order.
            Assert.False(DradeRaSave.GetSlotInfo(0).Exists);
            Assert.Equal(new[] { "DradeRa.SaveSlotV2.1.DisplayName", "DradeRa.SaveSlots.Active" }, SyncedPlayerPrefs.Capture().entries.Select(e => e.key));
            // The backup folder is named after BackupOwner, which Restart sets to "unlinked";
            // exactly one backup file holds the replaced local save, including its 4 fish.
            string backup = Directory.GetFiles(Path.Combine(SaveEnvironment.Folder, "CloudSaveBackups", "unlinked")).Single();
            Assert.Contains(JsonUtility.FromJson<Package>(File.ReadAllText(backup)).entries, e => e.key == "DradeRa.SaveSlotV2.0.Fish.Raw" && e.intValue == 4);
            // The pending-replacement file is gone once the replacement completes.
            Assert.False(File.Exists(Path.Combine(SaveEnvironment.Folder, "pending-save-replacement.json")));
        }

        [Fact]
        public void AnInterruptedReplacementIsCompletedOnTheNextStart()
        {
            SaveEnvironment.Fresh();
            SyncedPlayerPrefs.SetInt("DradeRa.SaveSlotV2.0.Stale", 1);
            Package pending = Valid(new Entry { key = "DradeRa.SaveSlotV2.1.Gold", type = "int", intValue = 7 });
            pending.removeKeys = new[] { "DradeRa.SaveSlotV2.0.Stale" };
            // Writing the pending file directly stands in for a replacement cut off before it
            // finished.
            File.WriteAllText(Path.Combine(SaveEnvironment.Folder, "pending-save-replacement.json"), JsonUtility.ToJson(pending));

            SaveEnvironment.Restart();
            // Recovery applies the file's removals and entries, then deletes the file.
            SyncedPlayerPrefs.RecoverPendingReplacement();

            Assert.False(SyncedPlayerPrefs.HasKey("DradeRa.SaveSlotV2.0.Stale"));
            Assert.Equal(7, SyncedPlayerPrefs.GetInt("DradeRa.SaveSlotV2.1.Gold"));
            Assert.False(File.Exists(Path.Combine(SaveEnvironment.Folder, "pending-save-replacement.json")));
        }

        [Theory]
        [InlineData("DradeRa.SaveSlots.Active", true)]
        [InlineData("DradeRa.SaveSlotsV2.LegacyMigrated", true)]
        [InlineData("DradeRa.SaveSlotV2.3.Gold", true)]
        [InlineData("DradeRa.SaveSlotV2.4.Controller.Deadzone", true)]
        [InlineData("DradeRa.SaveSlotV2.5.Gold", false)]
        [InlineData("DradeRa.SaveSlotV2.3.", false)]
        [InlineData("DradeRa.SaveSlotV2.x.Gold", false)]
        [InlineData("DradeRa.ContractTest.Review.Gold", false)]
        [InlineData(null, false)]
        public void OnlySlotKeysAndTheSlotMetadataAreSaveKeys(string key, bool saveKey)
        {
            // Valid keys are the active-slot key, the migration flag and keys under slots 0 to 4
            // with a non-empty name; a missing name, a non-numeric slot, contract-test keys and
            // null are refused.
            Assert.Equal(saveKey, FantasySaveTransfer.IsSaveKey(key));
        }
    }
}
