/*
 * Checks that finishing building upgrades unlocks their achievements, and that unlocking every
 * other achievement unlocks achievement_1 exactly once. Each test begins with the world reset, the
 * saved achievements deleted and the level hosted, and Dispose clears the world and achievements
 * again. Unlock state is read back from the semicolon-separated "Achievements" string in
 * PlayerPrefs, not asked of AchievementManager.
 */
using System;
using Base;
using FieldHospital;
using FSM;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace FieldHospital.Tests
{
    // J08: a building's upgrade finishing raises what AchievementHelper listens to; AchievementManager records the unlock.
    public class J08AchievementTests : IDisposable
    {
        public J08AchievementTests()
        {
            J03Level.ResetWorld();
            // Achievements are forgotten before the level is hosted, so no unlock left by an
            // earlier test is present while the new level starts.
            ForgetAchievements();
            J03Level.Host();
        }

        public void Dispose()
        {
            J03Level.ResetWorld();
            ForgetAchievements();
        }

        private static void ForgetAchievements()
        {
            PlayerPrefs.DeleteKey("Achievements");
            // Deleting the saved key alone leaves AchievementManager's static _unlocked field as
            // it was, so it is set to null by reflection too.
            typeof(AchievementManager).GetField("_unlocked", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).SetValue(null, null);
        }

        private static bool IsUnlocked(string name)
        {
            // Whole entries are matched, so "achievement_2" is not found inside "achievement_25";
            // with no saved key the empty default splits to a single empty entry and every name
            // reads as locked.
            return Array.IndexOf(PlayerPrefs.GetString("Achievements", "").Split(';'), name) >= 0;
        }

        private static BuildingRoom Room(string building)
        {
            // The room is looked up among player 0's actors.
            return (PlayersManager.GetPlayerAgent(0) as PlayerGameAgent).Actors.FindBuildingRoom(building, true);
        }

        private static void Upgrade(string building, string upgrade)
        {
            BuildingRoom room = Room(building);
            // Construction is begun before it is finished; finishing is the step expected to raise
            // what the achievement code reacts to.
            room.BeginConstruction(upgrade);
            room.FinishConstruction(upgrade);
        }

        [Fact]
        public void Finishing_the_red_warehouse_upgrade_and_the_last_housing_one_unlock_their_achievements()
        {
            Upgrade("warehouse", "WH_U1");
            Assert.False(IsUnlocked("achievement_25"));
            // The chapter built the staff lodging's first tier; "all housing built" waits for its second.
            Assert.False(IsUnlocked("achievement_9"));
            Upgrade("staff_lodging", "SL_U1");
            Assert.True(IsUnlocked("achievement_9"));

            // Only this third red warehouse upgrade unlocks achievement_25; WH_U1 above left it
            // locked.
            Upgrade("warehouse", "RWH_U3");
            Assert.True(IsUnlocked("achievement_25"));
            Assert.Contains("achievement_25", PlayerPrefs.GetString("Achievements").Split(';'));
            // Scouting has an upgrade (SCT_U1) that is not built yet: no scouting achievement.
            Assert.False(IsUnlocked("achievement_28"));
        }

        [Fact]
        public void The_last_but_one_achievement_unlocks_the_meta_achievement_once()
        {
            int raised = 0;
            // The handler is attached before any unlock so that it counts every raised unlock,
            // including the one for achievement_1.
            Base.Events.Generic.OnAchievementUnlocked += name => raised++;
            // Unlocks achievement_2 up to one below the total count, leaving achievement_1 to be
            // unlocked by the manager itself.
            for (int i = 2; i < AchievementManager.GetTotalAchievementsCount(); i++)
            {
                AchievementManager.UnlockAchievement("achievement_" + i);
            }
            Assert.False(IsUnlocked("achievement_1"));

            AchievementManager.UnlockAchievement("achievement_29");
            // Unlocking the same name twice must neither record it again nor raise the event a
            // second time.
            AchievementManager.UnlockAchievement("achievement_29");
            Assert.True(IsUnlocked("achievement_1"));
            Assert.Equal(AchievementManager.GetTotalAchievementsCount(), AchievementManager.CountUnlockedAchievements());
            // Raised equals the total only if each achievement, achievement_1 included, raised the
            // event exactly once.
            Assert.Equal(AchievementManager.GetTotalAchievementsCount(), raised);
        }
    }
}
