/*
 * Drives the game's visual-state components through events, graph nodes and direct calls, then
 * steps simulated time and checks the resulting render values. Covered: volume weights, fog and
 * density parameters, material property blocks, outline colours, decals, blur textures and
 * rain-occluder captures. Most tests build their GameObjects inactive, wire fields (some private,
 * by name), then activate them so initialisation sees a complete setup. Shared static state is
 * cleared by a player-loop reset around each test. Timing assertions use ranges mid-transition and
 * exact values once a transition must have finished.
 */
using System;
using System.Linq;
using UnityEngine;
using Base;
using UnityEngine.Rendering;
using UnityEngine.StandIn;
using Xunit;

namespace FieldHospital.Tests
{
    // J35 Visual states: post-process volumes and their controllers follow what the game raises.
    public class J35VisualStateTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a fresh instance for every test and disposes it afterwards, so these two
        /// resets bracket each test.
        /// </summary>
        public J35VisualStateTests()
        {
            PlayerLoop.Reset();
        }

        public void Dispose()
        {
            PlayerLoop.Reset();
        }

        [Fact]
        public void Focusing_a_room_desaturates_the_view_outside_it_and_leaving_restores_it()
        {
            // The volume starts at weight 0, so any weight the test sees comes from the controller
            // reacting to the event.
            GameObject go = new GameObject("Desaturate");
            Volume volume = go.AddComponent<Volume>();
            volume.weight = 0f;
            go.AddComponent<DesaturateOutsideControler>().desaturateVolume = volume;

            // The event carries a centre point and a radius, but only the volume weight is
            // asserted here.
            Base.Events.Generic.Visual.OnDesaturateViewOn.Invoke(new Vector3(10f, 0f, 20f), 8f);
            // The weight must be part-way (0.3 to 0.7) after 0.25 s and exactly 1 after 0.75 s, so
            // the fade-in has to finish within that window.
            PlayerLoop.RunSeconds(0.25f);
            Assert.InRange(volume.weight, 0.3f, 0.7f);
            PlayerLoop.RunSeconds(0.5f);
            Assert.Equal(1f, volume.weight);

            // Turning the effect off must bring the weight back to exactly 0 within one second.
            Base.Events.Generic.Visual.OnDesaturateViewOff.Invoke();
            PlayerLoop.RunSeconds(1f);
            Assert.Equal(0f, volume.weight);
        }

        [Fact]
        public void The_fog_of_war_lifts_in_a_custom_camera_state_and_returns_on_the_battlefield()
        {
            // Reuses the world built by the time/weather tests; one frame after activation lets
            // the day-time controller initialise its singleton.
            GameObject world = J33TimeWeatherTests.BuildWorld();
            world.SetActive(true);
            PlayerLoop.Frame();
            // Reads the private skyFogVolume field by name to reach the profile that holds the
            // fog-of-war override.
            VolumeProfile sky = PlayerLoop.GetField<Volume>(DayTimeController.Instance, "skyFogVolume").profile;
            sky.TryGet(out global::FogOfWar fog);

            // Entering a named custom camera state switches the fog override off at once, without
            // running any frames.
            Base.Events.Generic.Camera.OnCameraCustomStateChange.Invoke("Interior");
            Assert.False(fog.active);
            // Passing an empty state name turns the fog back on.
            Base.Events.Generic.Camera.OnCameraCustomStateChange.Invoke("");
            Assert.True(fog.active);
        }
    
        [Fact]
        public void A_wounded_unit_shows_blood_and_mud_on_its_renderers_and_loses_them_when_clean()
        {
            GameObject unit = new GameObject("Soldier");
            MeshRenderer body = unit.AddComponent<MeshRenderer>();
            UnitDirt dirt = unit.AddComponent<UnitDirt>();
            dirt.renderers = new Renderer[] { body };

            // Each opacity channel ramps over time: one frame after turning blood on, its x
            // channel is non-zero but still at most 0.5.
            dirt.ShowBlood(true);
            PlayerLoop.Frame();
            MaterialPropertyBlock block = new MaterialPropertyBlock();
            body.GetPropertyBlock(block);
            Assert.InRange(block.GetVector(Shader.PropertyToID("_DirtOpacity")).x, 0.0001f, 0.5f);
            PlayerLoop.RunSeconds(2.5f);
            body.GetPropertyBlock(block);
            // After 2.5 s blood is fully shown in x, with the other channels at zero.
            Assert.Equal(new Vector4(1f, 0f, 0f, 0f), block.GetVector(Shader.PropertyToID("_DirtOpacity")));

            // Mud and blood fade independently, so one 2.5 s run crosses from blood in x to mud in
            // y.
            dirt.ShowMud(true);
            dirt.ShowBlood(false);
            PlayerLoop.RunSeconds(2.5f);
            body.GetPropertyBlock(block);
            Assert.Equal(new Vector4(0f, 1f, 0f, 0f), block.GetVector(Shader.PropertyToID("_DirtOpacity")));

            dirt.ShowMud(false);
            PlayerLoop.RunSeconds(2.5f);
            // With both layers off and faded out, the renderer has no property block left rather
            // than a zeroed one.
            Assert.False(body.HasPropertyBlock());
        }

        [Fact]
        public void Hovering_outlines_a_selectable_a_forced_workload_colour_holds_until_released_and_a_blocked_outline_stays_off()
        {
            GameObject tent = new GameObject("Tent");
            // Components added to an inactive object are not initialised until it is activated, so
            // the Selection only initialises after the child Outlinable exists.
            tent.SetActive(false);
            Selection selection = tent.AddComponent<Selection>();
            GameObject mesh = new GameObject("Mesh");
            mesh.transform.SetParent(tent.transform);
            EPOOutline.Outlinable outline = mesh.AddComponent<EPOOutline.Outlinable>();
            // White is the outline's own colour, which the forced colour must not overwrite
            // permanently.
            outline.OutlineParameters.Color = Color.white;
            outline.enabled = false;
            tent.SetActive(true);

            // A forced outline survives a hover and dehover: it stays enabled and red.
            selection.ForceOutline(Color.red);
            selection.Hover();
            selection.Dehover();
            Assert.True(outline.enabled);
            Assert.Equal(Color.red, outline.OutlineParameters.Color);

            // Removing the forced colour while hovered leaves the outline on for the hover, back
            // in its own white.
            selection.Hover();
            selection.RemoveForcedOutline();
            Assert.True(outline.enabled);
            Assert.Equal(Color.white, outline.OutlineParameters.Color);

            // Blocking wins over hovering: the outline that was on is switched off.
            selection.BlockOutline = true;
            selection.Hover();
            Assert.False(outline.enabled);
        }

        [Fact]
        public void A_hit_splatters_blood_decals_in_view_up_to_their_pool_and_each_fades_out_after_its_duration()
        {
            // The camera carries the MainCamera tag and sits at the origin facing +z; the test
            // uses this to put points in front of it or behind it.
            GameObject cam = new GameObject("Main Camera");
            cam.tag = "MainCamera";
            cam.AddComponent<Camera>();
            GameObject decal = new GameObject("BloodDecal");
            decal.SetActive(false);
            VfxSplatterDecal blood = decal.AddComponent<VfxSplatterDecal>();
            blood.decalProjector = decal.AddComponent<UnityEngine.Rendering.HighDefinition.DecalProjector>();
            blood.decalProjector.material = new Material(Shader.Find("HDRP/Decal"));
            // Size is 1 at birth and 2 at the end of the normalised lifetime, so halfway through
            // the 2 s duration the size should be 1.5.
            blood.sizeOverLifetime = AnimationCurve.Linear(0f, 1f, 1f, 2f);
            blood.colorOverLifetime = new Gradient();
            blood.duration = 2f;
            GameObject vfx = new GameObject("VFX_Splatter");
            vfx.SetActive(false);
            VfxSplatter splatter = vfx.AddComponent<VfxSplatter>();
            splatter.splatters = new VfxSplatter.ParticleSplatter[0];
            // One decal entry capped at two instances; no particle splatters, so only the decal
            // path runs.
            splatter.decalSplatters = new[] { new VfxSplatter.DecalSplatters { name = "BloodDecal01", prefab = decal, maxCount = 2 } };
            vfx.SetActive(true);
            // The pool is read only after activation, with inactive children included, because
            // idle decals are inactive.
            VfxSplatterDecal[] pool = vfx.GetComponentsInChildren<VfxSplatterDecal>(true);

            // A point behind the camera (z = -10) starts no decal.
            VfxSplatter.Play("BloodDecal01", new Vector3(0f, 0f, -10f));
            Assert.DoesNotContain(pool, d => d.IsPlaying());
            // Three visible points for a pool of two: every pooled decal plays, and the extra
            // point finds no free decal.
            VfxSplatter.Play("BloodDecal01", new System.Collections.Generic.List<Vector3> { new Vector3(0f, 0f, 10f), new Vector3(1f, 0f, 12f), new Vector3(0f, 0f, 14f) });
            Assert.All(pool, d => Assert.True(d.IsPlaying()));
            // The second point (1, 0, 12) ends up 5 units higher on y.
            Assert.Equal(new Vector3(1f, 5f, 12f), pool[1].transform.position);
            Assert.Equal(1f, pool[0].decalProjector.size.x);

            PlayerLoop.RunSeconds(1f);
            // After 1 s of a 2 s life, size.x = curve(0.5) = 1.5, checked with a small tolerance.
            Assert.InRange(pool[0].decalProjector.size.x, 1.4f, 1.6f);
            PlayerLoop.RunSeconds(1.1f);
            // At 2.1 s every decal is past its duration and no longer plays.
            Assert.DoesNotContain(pool, d => d.IsPlaying());
        }

        [Fact]
        public void A_building_shows_the_model_of_its_tier_its_damaged_and_working_states_and_an_upgrade_mends_it()
        {
            using J21to25Level level = new J21to25Level();
            GameObject go = new GameObject("pharmacy");
            go.SetActive(false);
            go.AddComponent<ActorHolder>();
            ActorBuilding building = go.AddComponent<ActorBuilding>();
            // Writes private fields by name so the building has an owner and knows its main room
            // before activation.
            PlayerLoop.SetField(building, "autoOwner", 0);
            GameObject roomGo = new GameObject("pharmacy_room");
            roomGo.transform.SetParent(go.transform);
            BuildingRoom room = roomGo.AddComponent<BuildingRoom>();
            PlayerLoop.SetField(room, "buildingID", "pharmacy");
            PlayerLoop.SetField(building, "mainRoom", room);
            // Two tiers, each with three child roots: the normal model, the damaged model and the
            // working model.
            DamageStateObject[] tiers = new DamageStateObject[2];
            for (int i = 0; i < tiers.Length; i++)
            {
                // Enum arithmetic: i = 0 gives Tier_1, i = 1 the next tier value.
                tiers[i] = new DamageStateObject { state = BuildingVisualState.Tier_1 + i, colliders = new System.Collections.Generic.List<Collider>() };
                foreach (string part in new[] { "parent", "damage_state_parent", "working_state_parent" })
                {
                    GameObject model = new GameObject("T" + (i + 1) + "_" + part);
                    model.transform.SetParent(roomGo.transform);
                    // Sets the public field whose name matches the part string by reflection, so
                    // the names must match DamageStateObject's fields exactly.
                    typeof(DamageStateObject).GetField(part).SetValue(tiers[i], model);
                }
            }
            PlayerLoop.SetField(room, "visualStateParents", tiers);
            go.SetActive(true);
            building.InitializeAutoOwner();
            PlayerLoop.Frame();
            // Tier 0 shows only its normal model; the other tier and the damaged model are hidden.
            room.SetUpgradeTier(0);
            Assert.True(tiers[0].parent.activeSelf);
            Assert.False(tiers[1].parent.activeSelf);
            Assert.False(tiers[0].damage_state_parent.activeSelf);

            // Damage swaps the normal model for the damaged one; they are never shown together
            // here.
            building.SetDamageState(BuildingDamageState.Damaged);
            Assert.True(tiers[0].damage_state_parent.activeSelf);
            Assert.False(tiers[0].parent.activeSelf);

            // With room index -1, the working state replaces the damaged model on screen.
            building.SetRoomVisualState(-1, BuildingEffectState.Working);
            Assert.True(tiers[0].working_state_parent.activeSelf);
            Assert.False(tiers[0].damage_state_parent.activeSelf);
            building.SetRoomVisualState(-1, BuildingEffectState.None);

            // Upgrading shows the new tier's model, hides every root of the old tier and resets
            // damage to Normal.
            room.SetUpgradeTier(1);
            Assert.True(tiers[1].parent.activeSelf);
            Assert.False(tiers[0].parent.activeSelf);
            Assert.False(tiers[0].damage_state_parent.activeSelf);
            Assert.Equal(BuildingDamageState.Normal, room.DamageState);
        }

        // J29: a level graph (a tutorial step) outlines the ward it built and its FindBuildingNode finds, in the colour the graph gives.
        [Fact]
        public void A_level_graph_outlines_the_building_it_finds()
        {
            // The graph starts the build and a 2 s timer together. The outline node fires on the
            // timer, takes its target from the find node, and gets the colour "1,0,0,1", which
            // equals Color.red.
            J03Level.Host("Test_Outline", @"{
  ""nodes"": [
    { ""type"": ""FieldHospital.SetBuildingUpgradeNode"", ""name"": ""build"", ""values"": [ { ""key"": ""upgrade"", ""value"": ""HSW_U0"" } ] },
    { ""type"": ""FieldHospital.FindBuildingNode"", ""name"": ""ward"", ""values"": [ { ""key"": ""building"", ""value"": ""hospital_surgical_ward"" } ] },
    { ""type"": ""FSM.OnTimeNode"", ""name"": ""later"", ""values"": [ { ""key"": ""time"", ""value"": ""2"" } ] },
    { ""type"": ""FieldHospital.ToggleBuildingOutlineNode"", ""name"": ""outline"", ""values"": [ { ""key"": ""state"", ""value"": ""true"" }, { ""key"": ""color"", ""value"": ""1,0,0,1"" } ] }
  ],
  ""links"": [
    { ""from"": ""later"", ""output"": ""out"", ""to"": ""outline"", ""input"": ""in"" },
    { ""from"": ""ward"", ""output"": ""output"", ""to"": ""outline"", ""input"": ""building"" }
  ],
  ""start"": [ ""build"", ""later"" ]
}");
            // Searches inactive children as well, since the outline starts disabled.
            EPOOutline.Outlinable outline = GameObject.Find("hospital_surgical_ward").GetComponentInChildren<EPOOutline.Outlinable>(true);
            Assert.False(outline.enabled);
            // Three seconds is past the graph's 2 s delay.
            PlayerLoop.RunSeconds(3f);
            Assert.True(outline.enabled);
            Assert.Equal(Color.red, outline.OutlineParameters.Color);
        }

        [Fact]
        public void A_gas_flag_thickens_the_gas_fog_to_its_nearest_and_starts_half_its_clouds_and_clearing_the_flag_stops_them_and_thins_the_fog_back()
        {
            // The object stays inactive until the clouds are set up and already playing, so the
            // manager finds them at activation.
            GameObject go = new GameObject("GasFog");
            go.SetActive(false);
            DensityVolumeManager manager = go.AddComponent<DensityVolumeManager>();
            manager.densityVolume = go.AddComponent<UnityEngine.Rendering.HighDefinition.LocalVolumetricFog>();
            // The fog starts at the far limit of 100, with a near limit of 20 and a change speed
            // of 10 per second.
            manager.densityVolume.parameters.meanFreePath = 100f;
            PlayerLoop.SetField(manager, "minFogDistance", 20f);
            PlayerLoop.SetField(manager, "maxFogDistance", 100f);
            PlayerLoop.SetField(manager, "fogChangeSpeed", 10f);
            UnityEngine.VFX.VisualEffect[] clouds = new UnityEngine.VFX.VisualEffect[4];
            for (int i = 0; i < clouds.Length; i++)
            {
                GameObject cloud = new GameObject("GasPoint" + i);
                cloud.transform.SetParent(go.transform);
                clouds[i] = cloud.AddComponent<UnityEngine.VFX.VisualEffect>();
                clouds[i].Play();
                cloud.AddComponent<GasPointEffect>().effect = clouds[i];
            }
            go.SetActive(true);
            // The frame after activation must stop every cloud, including those playing
            // beforehand.
            PlayerLoop.Frame();
            Assert.DoesNotContain(clouds, c => c.isPlaying);

            // Raises the gas flag through a graph node built with its key/value pair, the same way
            // a level graph would.
            J21to25Level.Node<GasFlagNode>(("GasEnabled", true)).Begin();
            PlayerLoop.RunSeconds(3f);
            // Half of four clouds is two; between one and two may be playing, and the last cloud
            // must stay idle.
            Assert.InRange(clouds.Count(c => c.isPlaying), 1, 2);
            Assert.False(clouds[3].isPlaying);
            // 100 - 3 s * 10 = 70, checked with a tolerance of 5.
            Assert.InRange(manager.densityVolume.parameters.meanFreePath, 65f, 75f);
            PlayerLoop.RunSeconds(7f);
            // Ten seconds in total would reach -0; the value is clamped at the near limit of 20,
            // reached after 8 s.
            Assert.Equal(20f, manager.densityVolume.parameters.meanFreePath);

            // Clearing the flag stops the clouds within one frame, while the fog thins back over
            // time.
            J21to25Level.Node<GasFlagNode>(("GasEnabled", false)).Begin();
            PlayerLoop.Frame();
            Assert.DoesNotContain(clouds, c => c.isPlaying);
            PlayerLoop.RunSeconds(10f);
            // 80 units at 10 per second takes 8 s, so 10 s reaches the far limit of 100.
            Assert.Equal(100f, manager.densityVolume.parameters.meanFreePath);
        }

        [Fact]
        public void Open_blur_panels_show_the_stored_blur_texture_follow_its_reallocation_and_the_blur_runs_only_while_one_is_open()
        {
            // The global blur texture is set before any panel exists, so each panel picks it up
            // when its component is added.
            Texture first = new RenderTexture(64, 64, 0);
            Shader.SetGlobalTexture(PlayerEffects.Blur.SHADER_StoreBlurTexture, first);
            UnityEngine.UI.RawImage menu = new GameObject("MenuBlur").AddComponent<UnityEngine.UI.RawImage>();
            menu.gameObject.AddComponent<RawImageFullscreenBlur>();
            UnityEngine.UI.RawImage popup = new GameObject("PopupBlur").AddComponent<UnityEngine.UI.RawImage>();
            popup.gameObject.AddComponent<RawImageFullscreenBlur>();
            // Adding an active panel registers it, which HasInstances reports.
            Assert.Same(first, menu.texture);
            Assert.True(RawImageFullscreenBlur.HasInstances);

            Texture resized = new RenderTexture(128, 128, 0);
            Shader.SetGlobalTexture(PlayerEffects.Blur.SHADER_StoreBlurTexture, resized);
            // The popup is closed before the update, so only open panels take the reallocated
            // texture.
            popup.gameObject.SetActive(false);
            RawImageFullscreenBlur.TextureUpdate();
            Assert.Same(resized, menu.texture);
            // A closed panel keeps the texture it last showed.
            Assert.Same(first, popup.texture);
            Assert.True(RawImageFullscreenBlur.HasInstances);

            menu.gameObject.SetActive(false);
            // Closing the last open panel clears HasInstances, which is what lets the blur stop
            // running.
            Assert.False(RawImageFullscreenBlur.HasInstances);
        }

        [Fact]
        public void Rain_occluders_are_drawn_around_the_game_camera_when_one_appears_or_goes()
        {
            // Hosts an empty graph so the level, day-time controller and camera rig exist without
            // any script running.
            J03Level.Host(graph: "{\"nodes\":[],\"links\":[],\"start\":[]}");
            Camera occluderCamera = DayTimeController.Instance.rainOccluderCamera;
            // A half-size of 50 gives a 100 x 100 capture area, and the camera is disabled so only
            // explicit renders count.
            occluderCamera.orthographicSize = 50f;
            occluderCamera.enabled = false;
            RTSCamera rig = RTSCamera.Instance;
            Vector3 view = rig.cam.transform.position;
            // The capture centre is the game camera's x and z rounded to whole units, at a fixed
            // height of 55.
            Vector3 cell = new Vector3(Mathf.Round(view.x), 55f, Mathf.Round(view.z));
            GameObject roof = new GameObject("TentRoof");
            roof.AddComponent<ProceduralRainOccluder>();
            new GameObject("StationRoof").AddComponent<ProceduralRainOccluder>();

            // New occluders trigger a single capture. The area vector is (left, bottom, width,
            // height), e.g. (cell.x - 50, cell.z - 50, 100, 100).
            PlayerLoop.Frame();
            Assert.Equal(cell, occluderCamera.transform.position);
            Assert.Equal(new Vector4(cell.x - 50f, cell.z - 50f, 100f, 100f), Shader.GetGlobalVector(Shader.PropertyToID("_RainOccluderPosition")));
            Assert.Same(occluderCamera.targetTexture, Shader.GetGlobalTexture("_RainOccluder"));
            // Two occluders added in one frame still cause exactly one render.
            Assert.Equal(1, occluderCamera.renderCount);
            Assert.False(occluderCamera.enabled);

            // Moves the rig 30 units along x; two frames let the rig and the occluder camera
            // follow.
            RTSCamera.TeleportTo(rig.transform.position + new Vector3(30f, 0f, 0f), 0f, 0f, true);
            PlayerLoop.Run(2);
            // The occluder camera follows the move, but moving alone does not re-render (the count
            // stays 1).
            Assert.Equal(cell + new Vector3(30f, 0f, 0f), occluderCamera.transform.position);
            Assert.Equal(1, occluderCamera.renderCount);

            // Removing an occluder triggers a fresh capture at the new centre: cell.x + 30 - 50 =
            // cell.x - 20.
            roof.SetActive(false);
            PlayerLoop.Frame();
            Assert.Equal(2, occluderCamera.renderCount);
            Assert.Equal(new Vector4(cell.x - 20f, cell.z - 50f, 100f, 100f), Shader.GetGlobalVector(Shader.PropertyToID("_RainOccluderPosition")));
        }

        [Fact]
        public void A_unit_outline_takes_its_base_colour_a_reappearing_unit_is_outlined_in_its_colour_and_returns_to_the_base()
        {
            GameObject unit = new GameObject("Soldier");
            unit.SetActive(false);
            UnitOutline outline = unit.AddComponent<UnitOutline>();
            outline.outlinable = unit.AddComponent<EPOOutline.Outlinable>();
            // Sets the private base colour by name before activation, so initialisation derives
            // every colour from it.
            PlayerLoop.SetField(outline, "baseColor", new Color(0f, 0.5f, 1f, 1f));
            unit.SetActive(true);
            PlayerLoop.Frame();
            int fill = Shader.PropertyToID("_PublicColor");
            Assert.Equal(new Color(0f, 0.5f, 1f, 1f), outline.outlinable.BackParameters.Color);
            // The front colour is the base colour with RGB scaled by 0.25 and alpha kept: (0, 0.5,
            // 1) becomes (0, 0.125, 0.25).
            Assert.Equal(new Color(0f, 0.125f, 0.25f, 1f), outline.outlinable.FrontParameters.Color);
            // The fill colour is the base RGB with alpha 0.02.
            Assert.Equal(new Color(0f, 0.5f, 1f, 0.02f), outline.outlinable.BackParameters.FillPass.GetColor(fill));

            outline.ForceOutline(Color.red);
            Assert.Equal(Color.red, outline.outlinable.BackParameters.Color);
            // Removing the forced colour restores the base colour, not the forced one or white.
            outline.RemovedForcedOutline();
            Assert.Equal(new Color(0f, 0.5f, 1f, 1f), outline.outlinable.BackParameters.Color);
        }

        [Fact]
        public void The_rehab_tent_is_outlined_in_the_colour_of_its_waiting_load_and_released_when_none_waits()
        {
            // Builds the hospital level so the rehab tent exists with its holder and selection.
            J17HospitalLevel.Build();
            ActorBuilding rehab = J17HospitalLevel.Building("rehab_tent");
            rehab.gameObject.AddComponent<BuildingHelperHighlightRehab>();
            // Makes a wounded patient, replaces its physical state with a 30-unit rehab state, and
            // seats it in a free patient slot of the tent.
            ActorHuman Waiting()
            {
                ActorHuman patient = J17HospitalLevel.Wounded("physical_1");
                patient.RemoveState("physical_1");
                patient.AddState("rehab", 30);
                rehab.Holder.ActorEnter(patient, rehab.Holder.FindEmptySlot(patient, SlotType.Patient));
                return patient;
            }

            ActorHuman first = Waiting();
            // Reads the selection's private flag by name; one seated patient is enough to force
            // the outline.
            Assert.True(PlayerLoop.GetField<bool>(rehab.Selection, "_outlineForced"));
            ActorHuman second = Waiting();
            // A post-rehab decision value is set for each patient; both stay seated, and the
            // outline is still forced.
            first.SetParamModifier("PostRehabDecision", 1);
            second.SetParamModifier("PostRehabDecision", 2);
            Assert.True(PlayerLoop.GetField<bool>(rehab.Selection, "_outlineForced"));
            // After 10.5 s the forced outline has been released.
            PlayerLoop.RunSeconds(10.5f);
            Assert.False(PlayerLoop.GetField<bool>(rehab.Selection, "_outlineForced"));
        }
    }
}
