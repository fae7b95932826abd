/*
 * Checks scene audio: music switching through SceneAudioManager triggers and priority calls, 2D
 * sounds by event, patient voice verses, footstep surfaces and the compendium's video playback.
 * The constructor builds an inactive SceneAudio root with a manager, two music objects and a siren
 * emitter. Each music object pairs an FMODMusicTrigger with a StudioEventEmitter. The root is then
 * activated, so the default calm music starts. Playback is read through each emitter's IsPlaying;
 * the later tests add their own objects, a level or a HUD.
 */
using System;
using Base;
using FieldHospital;
using FMODUnity;
using UnityEngine;
using UnityEngine.StandIn;
using UnityEngine.Video;
using Xunit;

namespace FieldHospital.Tests
{
    // J36 Audio: the scene's audio manager with its music triggers and 2D sound emitters, as a level scene holds them.
    public class J36AudioTests : IDisposable
    {
        /// <summary>
        /// Emitters and the battle trigger are kept from the constructor; the tests read or drive
        /// them directly.
        /// </summary>
        private readonly StudioEventEmitter _calm;
        private readonly StudioEventEmitter _battle;
        private readonly StudioEventEmitter _siren;
        private readonly FMODMusicTrigger _battleTrigger;

        public J36AudioTests()
        {
            PlayerLoop.Reset();
            GameObject root = new GameObject("SceneAudio");
            root.SetActive(false);
            SceneAudioManager manager = root.AddComponent<SceneAudioManager>();
            // Music keeps playing for at least 10 before a switch, and a trigger waits 2; the
            // first test's timings are measured against these.
            PlayerLoop.SetField(manager, "musicMinimalDuration", 10f);
            PlayerLoop.SetField(manager, "musicTriggerDelay", 2f);
            // Calm is the default music, so it plays once the root is active; Battle plays only
            // when triggered.
            _calm = Music(root, "Music_Calm", true, out _);
            _battle = Music(root, "Music_Battle", false, out _battleTrigger);
            GameObject siren = new GameObject("FB_Siren");
            siren.transform.SetParent(root.transform);
            _siren = siren.AddComponent<StudioEventEmitter>();
            // The object name FB_Siren is the name the 2D sound events use to reach this emitter.
            _siren.Event = "event:/SFX/Siren";
            root.SetActive(true);
        }

        public void Dispose()
        {
            PlayerLoop.Reset();
        }

        private static StudioEventEmitter Music(GameObject root, string name, bool isDefault, out FMODMusicTrigger trigger)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(root.transform);
            trigger = go.AddComponent<FMODMusicTrigger>();
            PlayerLoop.SetField(trigger, "isDefaultMusic", isDefault);
            // The emitter is fetched, not added: adding the trigger leaves one on the object.
            StudioEventEmitter emitter = go.GetComponent<StudioEventEmitter>();
            // Event paths follow the object name, e.g. event:/Music/Music_Battle.
            emitter.Event = "event:/Music/" + name;
            return emitter;
        }

        [Fact]
        public void Default_music_plays_and_a_zone_switches_it_after_the_minimum_duration()
        {
            Assert.True(_calm.IsPlaying());

            // Calm has played since the constructor. At 5 s its 10 s minimum is not yet met and it
            // keeps playing; by 11 s the switch to Battle has happened.
            SceneAudioManager.TriggerMusic(_battleTrigger);
            PlayerLoop.RunSeconds(5f);
            Assert.True(_calm.IsPlaying());
            Assert.False(_battle.IsPlaying());

            PlayerLoop.RunSeconds(6f);
            Assert.False(_calm.IsPlaying());
            Assert.True(_battle.IsPlaying());
        }

        [Fact]
        public void Priority_music_silences_the_current_track_and_hands_it_back()
        {
            // Priority music takes over at once, with no minimum duration.
            SceneAudioManager.PlayPriorityMusic("Music_Battle");
            Assert.True(_battle.IsPlaying());
            Assert.False(_calm.IsPlaying());

            // Stopping a name that is not the priority track changes nothing.
            SceneAudioManager.StopPriorityMusic("Music_Calm");
            Assert.True(_battle.IsPlaying());

            // Stopping the priority track hands playback back to Calm.
            SceneAudioManager.StopPriorityMusic("Music_Battle");
            Assert.False(_battle.IsPlaying());
            Assert.True(_calm.IsPlaying());
        }

        [Fact]
        public void Two_d_sounds_play_and_stop_by_name_through_the_sound_events()
        {
            Base.Events.Generic.Sounds.OnPlay2DSound.Invoke("FB_Siren");
            Assert.True(_siren.IsPlaying());
            // A name with no emitter is passed through the event as well; the test only needs the
            // call to return.
            Base.Events.Generic.Sounds.OnPlay2DSound.Invoke("FB_Unknown");
            Base.Events.Generic.Sounds.OnStop2DSound.Invoke("FB_Siren");
            Assert.False(_siren.IsPlaying());
        }
    
        [Fact]
        public void A_patient_model_voices_a_verse_of_its_injury_when_its_animation_speaks()
        {
            // The verse player exists before the patient speaks and exposes the verse it is
            // voicing.
            VOSoundVerse voice = new GameObject("VO").AddComponent<VOSoundVerse>();
            GameObject patient = new GameObject("Patient");
            DummyActor model = patient.AddComponent<DummyActor>();
            model.voiceType = 1;
            // Verses come from the verse manager's singleton and are handed to the model, so the
            // voiced verse must be one of them.
            string[] verses = Singleton<ActorVerseManager>.Instance.GetRandomVerse("chemical", 2, true);
            model.SetVerses(verses);
            SFXAnimationEventFH speaker = patient.AddComponent<SFXAnimationEventFH>();
            speaker.dummyActor = model;

            speaker.Play("VO_Patient");
            Assert.Contains(voice.CurrentVerse, verses);

            // Stopping the dialogue clears the current verse.
            VOSoundVerse.StopDialogue();
            Assert.Null(voice.CurrentVerse);
        }

        [Fact]
        public void A_walking_doctor_steps_on_the_surface_of_the_navmesh_area_under_him_turned_to_mud_by_rain_and_snow_outside()
        {
            using J21to25Level level = new J21to25Level();
            // Every ActorHuman found, inactive ones included, gets a footstep emitter and
            // controller, so the doctor created below carries one. With delays of 0.2 and 0.3,
            // steps sound within the one second that Surface runs.
            foreach (ActorHuman prefab in UnityEngine.Object.FindObjectsOfType<ActorHuman>(true))
            {
                GameObject feet = new GameObject("Footsteps");
                feet.transform.SetParent(prefab.transform);
                feet.AddComponent<StudioEventEmitter>().Event = "event:/SFX/Footsteps";
                ActorFootstepSoundsController steps = feet.AddComponent<ActorFootstepSoundsController>();
                PlayerLoop.SetField(steps, "footstepDelayInitial", 0.2f);
                PlayerLoop.SetField(steps, "footstepDelayLoop", 0.3f);
            }
            // The volume spans 20 by 40 around the origin, z from -20 to 20, and marks it as area
            // 7.
            Unity.AI.Navigation.NavMeshModifierVolume road = new GameObject("Road").AddComponent<Unity.AI.Navigation.NavMeshModifierVolume>();
            road.size = new Vector3(20f, 4f, 40f);
            road.area = 7;
            ActorHuman doctor = level.Human.Actors.CreateRandomActor("doctor_t1", false, "", null);
            StudioEventEmitter emitter = doctor.GetComponentInChildren<ActorFootstepSoundsController>().GetComponent<StudioEventEmitter>();
            // Looks at the doctor, orders a walk 50 m ahead, runs one second and reads the
            // emitter's FootstepSurface parameter.
            float Surface()
            {
                // the player looks at him and orders his walk (an idle doctor on the level would go to his rest)
                RTSCamera.TeleportTo(doctor.transform.position, 0f, 0f, true);
                level.Human.Orders.CreateBehaviour(BehaviourType.MoveTo, doctor, null, null, null, (AIBehaviour.BehaviourParam)(doctor.transform.position + new Vector3(0f, 0f, 50f)));
                PlayerLoop.RunSeconds(1f);
                emitter.EventInstance.getParameterByName("FootstepSurface", out float surface);
                return surface;
            }

            doctor.Movement.Warp(new Vector3(0f, 0f, 0f));
            // At the origin he stands inside the road volume and the parameter reads 8; at z 40,
            // outside it, the reading is 1.
            Assert.Equal(8f, Surface());
            Assert.True(emitter.IsPlaying());
            doctor.Movement.Warp(new Vector3(0f, 0f, 40f));
            Assert.Equal(1f, Surface());
            // Heavy rain turns the outdoor reading to 2, and light snow on top of it to 6.
            DayTimeController.SetRain(DayTimeController.RainStates.Heavy);
            Assert.Equal(2f, Surface());
            DayTimeController.SetSnow(DayTimeController.RainStates.Light);
            Assert.Equal(6f, Surface());
        }

        [Fact]
        public void A_compendium_entry_shown_in_play_prepares_and_plays_its_video_and_a_second_one_waits_its_turn()
        {
            // Players and a HUD root come first. The compendium view is built under the root, with
            // its video image and description scroll set before it starts.
            J07Rig.Players();
            GameObject hud = J07Rig.HudRoot();
            HUDCompendiumDescription view = J21to25Level.View<HUDCompendiumDescription>("Compendium", hud.transform, v =>
            {
                GameObject image = new GameObject("videoImage", typeof(RectTransform));
                image.transform.SetParent(v.transform);
                PlayerLoop.SetField(v, "videoImage", image.AddComponent<UnityEngine.UI.RawImage>());
                GameObject scroll = new GameObject("descriptionScroll", typeof(RectTransform));
                scroll.transform.SetParent(v.transform);
                PlayerLoop.SetField(v, "descriptionScroll", scroll.AddComponent<UnityEngine.UI.ScrollRect>());
            });
            PlayerLoop.Frame();
            // The view's own video player and loading overlay are read after its first frame.
            VideoPlayer player = PlayerLoop.GetField<VideoPlayer>(view, "videoPlayer");
            GameObject loading = PlayerLoop.GetField<GameObject>(view, "videoLoadingOverlay");
            HUDCompendiumEntry Entry(string key, VideoClip clip)
            {
                HUDCompendiumEntry entry = new GameObject(key).AddComponent<HUDCompendiumEntry>();
                PlayerLoop.SetField(entry, "entryKey", key);
                PlayerLoop.SetField(entry, "contentGif", clip);
                // subcontent is private and its element type is not named here, so an empty array
                // of that type is made by reflection.
                System.Reflection.FieldInfo subcontent = typeof(HUDCompendiumEntry).GetField("subcontent", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
                subcontent.SetValue(entry, Array.CreateInstance(subcontent.FieldType.GetElementType(), 0));
                return entry;
            }
            VideoClip triage = new VideoClip(4.0, 1280, 720);
            VideoClip stretcher = new VideoClip(6.0, 1280, 720);
            GameOptions.SetBoolOption("Tutorials", true);

            // Showing triage starts preparing its clip, and picking stretcher right after has to
            // wait. The overlay is up, nothing plays and the clip is still triage.
            FieldHospital.Events.UI.Other.OnCompendiumShow.Invoke(Entry("compendium_triage", triage), true);
            view.OnEntryPicked(Entry("compendium_stretcher", stretcher));
            Assert.True(loading.activeSelf);
            Assert.False(player.isPlaying);
            Assert.Same(triage, player.clip);
            // Within three frames, stretcher's clip is loaded and playing and the overlay is
            // hidden.
            PlayerLoop.Run(3);
            Assert.Same(stretcher, player.clip);
            Assert.True(player.isPlaying);
            Assert.False(loading.activeSelf);
        }
    }
}
