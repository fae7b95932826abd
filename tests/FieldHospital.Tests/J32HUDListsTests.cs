using System;
using System.Collections.Generic;
using Base;
using FieldHospital;
using UnityEngine;
using UnityEngine.StandIn;
using UnityEngine.UI;
using Xunit;

namespace FieldHospital.Tests
{
    // J32 HUD, the world icons, the compendium, the lists and cards.
    public class J32HUDListsTests : IDisposable
    {
        public void Dispose()
        {
            PlayerLoop.Reset();
            PlayersManager.FlushPlayers();
        }

        // The icon layer of the HUD canvas: HUDIcons with its standard and custom-camera parents.
        private static HUDIcons Icons()
        {
            GameObject hud = new GameObject("HUD", typeof(RectTransform));
            hud.AddComponent<Canvas>();
            GameObject go = J07Rig.Inactive("Icons", hud.transform);
            HUDIcons icons = go.AddComponent<HUDIcons>();
            foreach (string parent in new[] { "standardParent", "customCameraStateParent" })
            {
                HUDIcons.IconsParentHolder holder = new HUDIcons.IconsParentHolder
                {
                    connections = new GameObject(parent + "Connections", typeof(RectTransform)).transform,
                    iconsParent = new GameObject(parent, typeof(RectTransform)).transform,
                    canvasGroup = new GameObject(parent + "Group").AddComponent<CanvasGroup>(),
                };
                holder.highPriority.field = new GameObject("High", typeof(RectTransform)).transform;
                holder.normalPriority.field = new GameObject("Normal", typeof(RectTransform)).transform;
                holder.lowPriority.field = new GameObject("Low", typeof(RectTransform)).transform;
                PlayerLoop.SetField(icons, parent, holder);
            }
            go.SetActive(true);
            return icons;
        }

        private static void IconPrefab(string pool)
        {
            GameObject go = new GameObject(pool, typeof(RectTransform));
            go.SetActive(false);
            HUDIconInstance instance = go.AddComponent<HUDIconInstance>();
            PlayerLoop.SetField(instance, "icon", go.AddComponent<Image>());
            PlayerLoop.SetField(instance, "priority", HUDIconInstance.PriorityType.medium);
            ObjectPool.RegisterPrefab(pool, go);
        }

        private static Sprite[] IconSprites(params string[] names)
        {
            IconContainer container = ScriptableObject.CreateInstance<IconContainer>();
            Sprite[] sprites = Array.ConvertAll(names, n => { Sprite s = Sprite.Create(null, new Rect(0, 0, 1, 1), Vector2.zero); s.name = n; return s; });
            PlayerLoop.SetField(container, "icons", sprites);
            PlayerLoop.RegisterAsset("IconContainer", container);
            typeof(ScriptableSingleton<IconContainer>).GetField("_instance", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).SetValue(null, null);
            return sprites;
        }

        [Fact]
        public void An_actor_gets_its_world_icon_when_it_joins_the_player_and_loses_it_when_disposed()
        {
            PlayerHuman player = J09World.Start();
            Sprite[] sprites = IconSprites("icon_doctor", "icon_nurse");
            IconPrefab("HUD_IconAllies");
            HUDIcons icons = Icons();
            PlayerLoop.Frame();

            ActorHuman doctor = player.Actors.CreateRandomActor("doctor_t1");
            ActorHuman nurse = player.Actors.CreateRandomActor("nurse_t1");
            PlayerLoop.Frame();
            HUDIconInstance doctorIcon = icons.FindHandle(doctor);
            HUDIconInstance nurseIcon = icons.FindHandle(nurse);
            Assert.NotNull(doctorIcon);
            Assert.NotNull(nurseIcon);
            Assert.Same(sprites[0], PlayerLoop.GetField<Image>(doctorIcon, "icon").sprite);
            Assert.Same(sprites[1], PlayerLoop.GetField<Image>(nurseIcon, "icon").sprite);
            Assert.Same(PlayerLoop.GetField<HUDIcons.IconsParentHolder>(icons, "standardParent").normalPriority.field, doctorIcon.transform.parent);

            doctor.DisposeActor();
            PlayerLoop.Frame();
            Assert.Null(icons.FindHandle(doctor));
            Assert.False(doctorIcon.Poolable.Taken);
            Assert.Same(nurseIcon, icons.FindHandle(nurse));
        }
    }
}
