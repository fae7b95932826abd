/*
 * Tests for the field hospital HUD that build each screen's components in code and then check the
 * visible results. Private serialized fields are wired by name through PlayerLoop.SetField, and
 * pooled prefabs are registered with ObjectPool under the keys the views read. Several builders
 * create a GameObject inactive, fill its fields and only then activate it, so Unity's Awake and
 * OnEnable see a complete component. The facts then advance time with PlayerLoop.Frame, RunSeconds
 * or RunUntil and assert on texts, parents, active flags, pool state and pause markers. The static
 * builders are shared between facts.
 */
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
        /// <summary>
        /// xUnit creates a new instance of this class for each fact and calls Dispose after it, so
        /// this reset of the loop and flush of the players runs between facts.
        /// </summary>
        public void Dispose()
        {
            PlayerLoop.Reset();
            PlayersManager.FlushPlayers();
        }

        // The icon layer of the HUD canvas: HUDIcons with its standard and custom-camera parents.
        internal static HUDIcons Icons()
        {
            // The icon layer sits under a GameObject that carries a Canvas.
            GameObject hud = new GameObject("HUD", typeof(RectTransform));
            hud.AddComponent<Canvas>();
            // The icon layer starts inactive so that HUDIcons does not initialize before both
            // parent holders below are stored.
            GameObject go = J07Rig.Inactive("Icons", hud.transform);
            HUDIcons icons = go.AddComponent<HUDIcons>();
            // Each string is the name of a private HUDIcons field, and it also prefixes the names
            // of that holder's objects. Each holder gets its own connections, icons parent, canvas
            // group and three priority slots.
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
                // The holder is passed only once all its members are set.
                PlayerLoop.SetField(icons, parent, holder);
            }
            // Activation comes last, so the component starts with both holders assigned.
            go.SetActive(true);
            return icons;
        }

        /// <summary>
        /// Registers under the given pool key an inactive prefab whose HUDIconInstance already has
        /// its icon Image and medium priority. The world-icon fact relies on that priority to find
        /// the doctor's icon under the normal slot.
        /// </summary>
        internal static void IconPrefab(string pool)
        {
            GameObject go = new GameObject(pool, typeof(RectTransform));
            go.SetActive(false);
            HUDIconInstance instance = go.AddComponent<HUDIconInstance>();
            PlayerLoop.SetField(instance, "icon", go.AddComponent<Image>());
            PlayerLoop.SetField(instance, "priority", HUDIconInstance.PriorityType.medium);
            ObjectPool.RegisterPrefab(pool, go);
        }

        /// <summary>
        /// Builds an IconContainer whose icons array holds one 1x1 sprite per name, in argument
        /// order, and registers it as the "IconContainer" asset. The last step clears the static
        /// _instance of ScriptableSingleton&lt;IconContainer&gt; by reflection, which drops any
        /// instance held from before. The array is returned, so a fact can compare an icon's sprite
        /// by reference: sprites[0] belongs to the first name.
        /// </summary>
        private static Sprite[] IconSprites(params string[] names)
        {
            IconContainer container = ScriptableObject.CreateInstance<IconContainer>();
            // Each sprite takes its name from the matching argument, because the sprites are told
            // apart only by name.
            Sprite[] sprites = Array.ConvertAll(names, n => { Sprite s = Sprite.Create(null, new Rect(0, 0, 1, 1), Vector2.zero); s.name = n; return s; });
            PlayerLoop.SetField(container, "icons", sprites);
            PlayerLoop.RegisterAsset("IconContainer", container);
            typeof(ScriptableSingleton<IconContainer>).GetField("_instance", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).SetValue(null, null);
            return sprites;
        }

        /// <summary>
        /// With sprites registered for "icon_doctor" and "icon_nurse" only, three actors are
        /// created and exactly two handles are expected. The doctor's Image must show sprites[0]
        /// and the nurse's must show sprites[1].
        /// </summary>
        [Fact]
        public void An_actor_gets_its_world_icon_when_it_joins_the_player_and_loses_it_when_disposed()
        {
            PlayerHuman player = J17HospitalLevel.Build();
            Sprite[] sprites = IconSprites("icon_doctor", "icon_nurse");
            IconPrefab("HUD_IconAllies");
            HUDIcons icons = Icons();
            // A frame passes after the layer is built and before any actor exists, and another
            // passes after the actors are created and before any handle is looked up.
            PlayerLoop.Frame();

            ActorHuman doctor = player.Actors.CreateRandomActor("doctor_t1");
            ActorHuman nurse = player.Actors.CreateRandomActor("nurse_t1");
            ActorHuman engineer = player.Actors.CreateRandomActor("engineer_t1");
            PlayerLoop.Frame();
            // A job whose icon the project's icon asset lacks gets none.
            Assert.Null(icons.FindHandle(engineer));
            HUDIconInstance doctorIcon = icons.FindHandle(doctor);
            HUDIconInstance nurseIcon = icons.FindHandle(nurse);
            Assert.NotNull(doctorIcon);
            Assert.NotNull(nurseIcon);
            Assert.Same(sprites[0], PlayerLoop.GetField<Image>(doctorIcon, "icon").sprite);
            Assert.Same(sprites[1], PlayerLoop.GetField<Image>(nurseIcon, "icon").sprite);
            Assert.Same(PlayerLoop.GetField<HUDIcons.IconsParentHolder>(icons, "standardParent").normalPriority.field, doctorIcon.transform.parent);

            // Disposing the doctor and running a frame must remove only that handle. Its Poolable
            // is no longer Taken, and the nurse keeps the very same icon instance.
            doctor.DisposeActor();
            PlayerLoop.Frame();
            Assert.Null(icons.FindHandle(doctor));
            Assert.False(doctorIcon.Poolable.Taken);
            Assert.Same(nurseIcon, icons.FindHandle(nurse));
        }
            /// <summary>
            /// Creates a RectTransform child that carries a TextMeshProUGUI before TextLocalised is
            /// added. The facts later read the localized result from that text component with
            /// GetComponent&lt;TMP_Text&gt;.
            /// </summary>
            private static TextLocalised Localised(string name, Transform parent)
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent);
            go.AddComponent<TMPro.TextMeshProUGUI>();
            return go.AddComponent<TextLocalised>();
        }

        // A compendium page as the prefab holds it: header, key, main text and an image.
        private static HUDCompendiumEntry Entry(string key, Transform parent)
        {
            // The entry starts inactive under its parent. Its key is stored as entryKey, the main
            // content key is the entry key plus "_desc", and the content image is a sprite named
            // after the key. The entry has no subcontent, and a Button is added before the
            // HUDButton.
            GameObject go = J07Rig.Inactive(key, parent);
            go.AddComponent<RectTransform>();
            HUDCompendiumEntry entry = go.AddComponent<HUDCompendiumEntry>();
            PlayerLoop.SetField(entry, "header", Localised("Header", go.transform));
            PlayerLoop.SetField(entry, "entryKey", key);
            PlayerLoop.SetField(entry, "mainContent", key + "_desc");
            Sprite sprite = Sprite.Create(null, new Rect(0, 0, 1, 1), Vector2.zero);
            sprite.name = key;
            PlayerLoop.SetField(entry, "contentImage", sprite);
            NoSubcontent(entry);
            go.AddComponent<Button>();
            go.AddComponent<HUDButton>();
            return entry;
        }

        // The compendium's description panel: the popup of stacked entries, or the page beside the compendium's list.
        private static HUDCompendiumDescription Description(string name, Transform parent, out GameObject[] buttons, bool isList = false)
        {
            // Every part of the panel is assigned to its private field by name. isList selects
            // between the two layouts in the summary above.
            HUDCompendiumDescription popup = J07Rig.View<HUDCompendiumDescription>(name, parent);
            PlayerLoop.SetField(popup, "isListDescription", isList);
            Transform t = popup.transform;
            GameObject gfx = new GameObject("Gfx", typeof(RectTransform));
            gfx.transform.SetParent(t);
            PlayerLoop.SetField(popup, "gfxParent", gfx);
            PlayerLoop.SetField(popup, "image", new GameObject("Image", typeof(RectTransform)).AddComponent<Image>());
            PlayerLoop.SetField(popup, "videoImage", new GameObject("Video", typeof(RectTransform)).AddComponent<RawImage>());
            PlayerLoop.SetField(popup, "videoPlayer", new GameObject("VideoPlayer").AddComponent<UnityEngine.Video.VideoPlayer>());
            TextLocalised header = Localised("EntryHeader", t);
            TextLocalised content = Localised("MainContent", t);
            PlayerLoop.SetField(popup, "entryHeader", header);
            PlayerLoop.SetField(popup, "mainContent", content);
            // The subcontent object serves as the content rect as well, so both fields point at
            // the same transform.
            GameObject sub = new GameObject("Subcontent", typeof(RectTransform));
            sub.transform.SetParent(t);
            HUDCompendiumSubconent subcontent = sub.AddComponent<HUDCompendiumSubconent>();
            PlayerLoop.SetField(subcontent, "text", Localised("Text", sub.transform));
            PlayerLoop.SetField(popup, "subcontent", subcontent);
            PlayerLoop.SetField(popup, "contentRect", (RectTransform)sub.transform);
            GameObject scroll = new GameObject("Scroll", typeof(RectTransform));
            scroll.transform.SetParent(t);
            PlayerLoop.SetField(popup, "descriptionScroll", scroll.AddComponent<ScrollRect>());
            // The out array follows the names order: 0 is listButtons, 1 is closeButtons, 2 is
            // nextButton, 3 is previousButton and 4 is backgroundLocker. The facts check these
            // indexes to read which controls are shown.
            buttons = new GameObject[5];
            string[] names = { "listButtons", "closeButtons", "nextButton", "previousButton", "backgroundLocker" };
            for (int i = 0; i < names.Length; i++)
            {
                buttons[i] = new GameObject(names[i]);
                buttons[i].transform.SetParent(t);
                PlayerLoop.SetField(popup, names[i], buttons[i]);
            }
            // The skip control gets a Button before its HUDButton, in the same order as the
            // entries use.
            PlayerLoop.SetField(popup, "skipFill", new GameObject("SkipFill").AddComponent<Image>());
            GameObject skip = new GameObject("Skip");
            skip.AddComponent<Button>();
            PlayerLoop.SetField(popup, "skipButton", skip.AddComponent<HUDButton>());
            return popup;
        }

        /// <summary>
        /// Reads back the entry header field that Description stored. The facts read the shown
        /// title from it.
        /// </summary>
        private static TextLocalised Header(HUDCompendiumDescription description)
        {
            return PlayerLoop.GetField<TextLocalised>(description, "entryHeader");
        }

        /// <summary>
        /// SubContentElement is a non-public nested type, so it is found by reflection.
        /// Array.CreateInstance with length 0 then gives an empty array of exactly that element
        /// type for the subcontent field.
        /// </summary>
        private static void NoSubcontent(HUDCompendiumEntry entry)
        {
            PlayerLoop.SetField(entry, "subcontent", Array.CreateInstance(typeof(HUDCompendiumEntry).GetNestedType("SubContentElement", System.Reflection.BindingFlags.NonPublic), 0));
        }

        /// <summary>
        /// Two entries are shown stacked in the popup. The fact then pages from the first to the
        /// second and closes them both, checking the header, the next and previous controls, the
        /// events raised and the nestedMenus pause marker.
        /// </summary>
        [Fact]
        public void A_stacked_compendium_popup_opens_its_entries_pages_on_and_closes_with_all_of_them()
        {
            J07Rig.Players();
            GameObject hud = J07Rig.HudRoot();
            HUDCompendiumDescription popup = Description("CompendiumPopup", hud.transform, out GameObject[] buttons);
            Transform t = popup.transform;
            TextLocalised header = Header(popup);
            HUDCompendiumEntry triage = Entry("ADM_U1", t);
            HUDCompendiumEntry surgery = Entry("ADM_U2", t);
            PlayerLoop.Frame();

            // pages records the entry passed with each switch-page event. closed records every
            // entry passed with the close event, in list order.
            List<string> pages = new List<string>();
            List<string> closed = new List<string>();
            Action<HUDCompendiumEntry> onPage = e => pages.Add(e.Entry);
            Action<List<HUDCompendiumEntry>> onClose = l => closed.AddRange(l.ConvertAll(e => e.Entry));
            Events.UI.Other.OnCompendiumSwitchPage += onPage;
            Events.UI.Other.OnCompendiumClose += onClose;
            // Both show calls pass true and run a frame each. Afterwards the popup is still on the
            // first entry: its header reads "Admission tent upgrade 1", next is shown and previous
            // is hidden, as expected for page 1 of 2.
            Events.UI.Other.OnCompendiumShow.Invoke(triage, true);
            PlayerLoop.Frame();
            Events.UI.Other.OnCompendiumShow.Invoke(surgery, true);
            PlayerLoop.Frame();
            Assert.Same(popup, HUDView.Current);
            Assert.Equal("Admission tent upgrade 1", header.GetComponent<TMPro.TMP_Text>().text);
            Assert.True(buttons[0].activeSelf);
            Assert.True(buttons[2].activeSelf);
            Assert.False(buttons[3].activeSelf);
            Assert.True(GameSpeedManager.CheckPauseMarker(GameSpeedManager.PauseType.nestedMenus));

            // A press right after opening is held back; one later pages on.
            J07Rig.Press("UI", "Action");
            Assert.Empty(pages);
            // After 0.5 s of loop time the press is taken. The page that was left, ADM_U1, is
            // reported, and the header key moves to ADM_U2. On the last page, next hides and
            // previous shows.
            PlayerLoop.RunSeconds(0.5f);
            J07Rig.Press("UI", "Action");
            Assert.Equal(new[] { "ADM_U1" }, pages);
            Assert.Equal("ADM_U2", PlayerLoop.GetField<string>(header, "key"));
            Assert.False(buttons[2].activeSelf);
            Assert.True(buttons[3].activeSelf);

            // Cancel closes the whole stack. The close event lists both entries in order, no view
            // stays current, and the nestedMenus pause marker is cleared.
            J07Rig.Press("UI", "Cancel");
            PlayerLoop.Frame();
            Assert.Equal(new[] { "ADM_U1", "ADM_U2" }, closed);
            Assert.Null(HUDView.Current);
            Assert.False(GameSpeedManager.CheckPauseMarker(GameSpeedManager.PauseType.nestedMenus));

            // With tutorials switched off in the options, a popup entry does not open.
            GameOptions.SetBoolOption("Tutorials", false);
            Events.UI.Other.OnCompendiumShow.Invoke(triage, true);
            PlayerLoop.Frame();
            Assert.Null(HUDView.Current);
            Assert.False(popup.gameObject.activeSelf);
            // The option is set back to on at the end of the fact.
            GameOptions.SetBoolOption("Tutorials", true);
        }
            /// <summary>
            /// Creates a named child with a RectTransform under parent and returns the component T
            /// added to it.
            /// </summary>
            private static T Ui<T>(string name, Transform parent) where T : Component
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent);
            return go.AddComponent<T>();
        }

        // One tab of the staff screen: its scroll list filled from the player's actors of one job.
        private static CUIStaffListSubview StaffTab(string job, Transform parent)
        {
            // The scroll content is created first and then parented under the scroll rect.
            // elementPool names the same "CUI_StaffElement" key that StaffElementPrefab registers,
            // so the two must match.
            CUIStaffListSubview tab = J07Rig.View<CUIStaffListSubview>("Staff_" + job, parent);
            Transform t = tab.transform;
            ScrollRect rect = Ui<ScrollRect>("Scroll", t);
            rect.content = new GameObject("Content", typeof(RectTransform)).GetComponent<RectTransform>();
            rect.content.SetParent(rect.transform);
            PlayerLoop.SetField(tab, "scrollView", rect.gameObject.AddComponent<HUDScrollView>());
            PlayerLoop.SetField(tab, "job", job);
            PlayerLoop.SetField(tab, "elementPool", "CUI_StaffElement");
            PlayerLoop.SetField(tab, "counter", Ui<TMPro.TextMeshProUGUI>("Counter", t));
            // Find("Counter") only works because the counter child was created on the line before.
            PlayerLoop.SetField(tab, "counterRect", (RectTransform)t.Find("Counter"));
            PlayerLoop.SetField(tab, "infoParent", Ui<RectTransform>("Info", t).gameObject);
            PlayerLoop.SetField(tab, "status", Ui<TMPro.TextMeshProUGUI>("Status", t));
            PlayerLoop.SetField(tab, "progressBar", Ui<RectTransform>("Bar", t).gameObject);
            PlayerLoop.SetField(tab, "progressFill", Ui<Image>("Fill", t));
            return tab;
        }

        /// <summary>
        /// Registers the staff card prefab under "CUI_StaffElement". Each of its five text fields
        /// gets a TextMeshProUGUI inside its own "&lt;name&gt;Parent" child, alongside the bar, the
        /// fill and the selection marker.
        /// </summary>
        private static void StaffElementPrefab()
        {
            GameObject go = J07Rig.Inactive("CUI_StaffElement");
            go.AddComponent<RectTransform>();
            go.AddComponent<Button>();
            go.AddComponent<HUDButton>();
            CUIStaffScollElement element = go.AddComponent<CUIStaffScollElement>();
            foreach (string text in new[] { "actorName", "assignment", "partner", "mainDescription", "descriptionOnBar" })
            {
                PlayerLoop.SetField(element, text, Ui<TMPro.TextMeshProUGUI>(text, Ui<RectTransform>(text + "Parent", go.transform).transform));
            }
            PlayerLoop.SetField(element, "progressBar", Ui<RectTransform>("Bar", go.transform).gameObject);
            PlayerLoop.SetField(element, "progressFill", Ui<Image>("Fill", go.transform));
            PlayerLoop.SetField(element, "selectionMarker", Ui<RectTransform>("Marker", go.transform).gameObject);
            ObjectPool.RegisterPrefab("CUI_StaffElement", go);
        }

        /// <summary>
        /// Returns the actorName text of each card in the tab's scroll view, in the order the
        /// scroll view holds them.
        /// </summary>
        private static string[] Names(CUIStaffListSubview tab)
        {
            List<string> names = new List<string>();
            foreach (HUDScrollElement e in PlayerLoop.GetField<HUDScrollView>(tab, "scrollView").Elements)
            {
                names.Add(PlayerLoop.GetField<TMPro.TMP_Text>(e, "actorName").text);
            }
            return names.ToArray();
        }

        /// <summary>
        /// Two nurses and one doctor are created before the screen is built. The nurse tab must
        /// list the two nurses in creation order with a counter of "2". After switching to the
        /// doctor tab, the nurse tab must be hidden with its scroll view emptied, and the doctor
        /// tab must list the one doctor.
        /// </summary>
        [Fact]
        public void The_staff_screen_lists_the_players_staff_of_each_tab_as_cards_from_the_pool()
        {
            PlayerHuman player = J17HospitalLevel.Build();
            ActorHuman[] nurses = { player.Actors.CreateRandomActor("nurse_t1"), player.Actors.CreateRandomActor("nurse_t1") };
            ActorHuman doctor = player.Actors.CreateRandomActor("doctor_t1");
            StaffElementPrefab();
            GameObject hud = J07Rig.HudRoot();
            CUIStaffList staff = J07Rig.View<CUIStaffList>("StaffList", hud.transform);
            CUIStaffListSubview nurseTab = StaffTab("nurse", staff.transform);
            CUIStaffListSubview doctorTab = StaffTab("doctor", staff.transform);
            // The order of subViews decides the index that ActivateChildView uses: 0 is the nurse
            // tab and 1 is the doctor tab, with one tab object per subview.
            PlayerLoop.SetField(staff, "subViews", new HUDView[] { nurseTab, doctorTab });
            PlayerLoop.SetField(staff, "mainSubViews", 2);
            PlayerLoop.SetField(staff, "childviewTabs", new[] { new GameObject("NurseTab"), new GameObject("DoctorTab") });
            PlayerLoop.Frame();

            staff.Activate();
            PlayerLoop.Frame();
            Assert.True(nurseTab.gameObject.activeSelf);
            Assert.Equal(new[] { nurses[0].ToStringShort(), nurses[1].ToStringShort() }, Names(nurseTab));
            // This only writes the names and the first card's description to the log. It asserts
            // nothing.
            Debug.Log("[J32] nurse tab: " + string.Join(", ", Names(nurseTab)) + " status " + PlayerLoop.GetField<TMPro.TMP_Text>(PlayerLoop.GetField<HUDScrollView>(nurseTab, "scrollView").First, "mainDescription").text);
            Assert.Equal("2", PlayerLoop.GetField<TMPro.TMP_Text>(nurseTab, "counter").text);

            staff.ActivateChildView(1);
            PlayerLoop.Frame();
            Assert.False(nurseTab.gameObject.activeSelf);
            Assert.Equal(new[] { doctor.ToStringShort() }, Names(doctorTab));
            // The tab that was left must have released its cards: its element count is 0.
            Assert.Equal(0, PlayerLoop.GetField<HUDScrollView>(nurseTab, "scrollView").ElementsCount);
        }
    
        // The HUD's communicates log: CustomCommunicatesHolder and its timed notification prefab in the "UI_Communicate" pool.
        private static Transform Communicates()
        {
            // The notification prefab gets its text, timer and icon before it is registered under
            // "UI_Communicate". The holder's container is a separate, unparented transform, and it
            // is returned so the fact can search it for shown notifications.
            GameObject prefab = J07Rig.Inactive("UI_Communicate");
            prefab.AddComponent<RectTransform>();
            TimedCommunicateInstance instance = prefab.AddComponent<TimedCommunicateInstance>();
            PlayerLoop.SetField(instance, "text", Ui<TMPro.TextMeshProUGUI>("Text", prefab.transform));
            PlayerLoop.SetField(instance, "timer", Ui<TMPro.TextMeshProUGUI>("Time", prefab.transform));
            PlayerLoop.SetField(instance, "icon", Ui<Image>("Icon", prefab.transform));
            ObjectPool.RegisterPrefab("UI_Communicate", prefab);
            GameObject go = J07Rig.Inactive("Communicates");
            go.AddComponent<CanvasGroup>();
            CustomCommunicatesHolder holder = go.AddComponent<CustomCommunicatesHolder>();
            Transform container = new GameObject("Container", typeof(RectTransform)).transform;
            PlayerLoop.SetField(holder, "container", container);
            // The holder is activated only after its container is assigned.
            go.SetActive(true);
            return container;
        }

        [Fact]
        public void A_finished_construction_shows_its_notification_in_the_log_until_its_timer_runs_out()
        {
            Transform log = null;
            J03Level.Host(furnish: () => log = Communicates());
            BuildingRoom warehouse = (PlayersManager.GetPlayerAgent(0) as PlayerGameAgent).Actors.FindBuildingRoom("warehouse", true);

            // Starting and then finishing the "WH_U1" construction must put exactly one
            // notification in the log. Its text must contain the localized name for that key, and
            // its Target must be the warehouse room.
            warehouse.BeginConstruction("WH_U1");
            warehouse.FinishConstruction("WH_U1");
            CommunicateInstance[] shown = log.GetComponentsInChildren<CommunicateInstance>();
            Assert.Single(shown);
            string text = PlayerLoop.GetField<TMPro.TMP_Text>(shown[0], "text").text;
            Debug.Log("[J32] notification: " + text + " at " + PlayerLoop.GetField<TMPro.TMP_Text>(shown[0], "timer").text);
            Assert.Contains(GameData.Lang["WH_U1"], text);
            Assert.Same(warehouse, shown[0].Target);

            // After 3.5 s of loop time the log must be empty again, and the world is then reset
            // for later facts.
            PlayerLoop.RunSeconds(3.5f);
            Assert.Empty(log.GetComponentsInChildren<CommunicateInstance>());
            J03Level.ResetWorld();
        }
            /// <summary>
            /// A compendium call for "ADM_U2" must open the in-game menu on its compendium page.
            /// Picking another entry switches the page, and cancel closes everything.
            /// </summary>
            [Fact]
        public void A_compendium_call_opens_the_in_game_menu_on_the_compendium_with_that_entry_shown()
        {
            J07Rig.Players();
            GameObject hud = J07Rig.HudRoot();
            // The main view and the compendium are created without a parent and handed to the
            // in-game menu view as its children.
            HUDEmpty main = J07Rig.View<HUDEmpty>("Main", null);
            HUDCompendium compendium = J07Rig.View<HUDCompendium>("Compendium", null);
            HUDIGM igm = J07Rig.View<HUDIGM>("IGM", hud.transform, main, compendium);
            HUDCompendiumDescription page = Description("Page", compendium.transform, out GameObject[] buttons, true);
            // The compendium and its list-mode page share one subcontent object.
            PlayerLoop.SetField(compendium, "description", page);
            PlayerLoop.SetField(compendium, "subcontent", PlayerLoop.GetField<HUDCompendiumSubconent>(page, "subcontent"));
            ScrollRect list = Ui<ScrollRect>("List", compendium.transform);
            list.content = Ui<RectTransform>("Content", list.transform);
            list.content.gameObject.AddComponent<VerticalLayoutGroup>();
            HUDScrollView scrollView = list.gameObject.AddComponent<HUDScrollView>();
            // With automatic fetching on, the scroll view collects the three entries from its
            // content by itself.
            PlayerLoop.SetField(scrollView, "fetchElementsAutomatically", true);
            PlayerLoop.SetField(compendium, "scrollView", scrollView);
            HUDCompendiumEntry[] entries = { Entry("ADM_U1", list.content), Entry("ADM_U2", list.content), Entry("PHA_U1", list.content) };
            foreach (HUDCompendiumEntry entry in entries)
            {
                entry.gameObject.SetActive(true);
            }
            // As with the choice prompt, the prefab holds the menu and its compendium active when the HUD initializes them: the compendium gathers its entries then.
            compendium.gameObject.SetActive(true);
            igm.gameObject.SetActive(true);
            PlayerLoop.Frame();

            // After the call and one frame, the menu is current with the compendium shown and the
            // main view hidden. The page's header reads "Admission tent upgrade 2", closeButtons
            // (index 1) stay hidden in list mode, and the UI pause marker is set.
            Events.UI.Other.OnCompendiumCall.Invoke("ADM_U2");
            PlayerLoop.Frame();
            Assert.Same(igm, HUDView.Current);
            Assert.True(compendium.gameObject.activeSelf);
            Assert.False(main.gameObject.activeSelf);
            Assert.True(page.gameObject.activeSelf);
            Assert.Equal("Admission tent upgrade 2", Header(page).GetComponent<TMPro.TMP_Text>().text);
            Assert.False(buttons[1].activeSelf);
            Assert.True(GameSpeedManager.CheckPauseMarker(GameSpeedManager.PauseType.UI));

            // Picking another entry of the list shows it; cancel closes the menu opened for the compendium.
            entries[2].OnClick();
            Assert.Equal("Pharmacy upgrade 1", Header(page).GetComponent<TMPro.TMP_Text>().text);
            // The wait of 0.5 s comes before Cancel, because the popup fact shows that a press
            // right after opening is held back.
            PlayerLoop.RunSeconds(0.5f);
            J07Rig.Press("UI", "Cancel");
            PlayerLoop.Frame();
            Assert.Null(HUDView.Current);
            Assert.False(GameSpeedManager.CheckPauseMarker(GameSpeedManager.PauseType.UI));
        }
            /// <summary>
            /// The graph passed to Host is empty: it has no nodes, links or start.
            /// </summary>
            [Fact]
        public void A_buildings_world_icon_counts_the_staff_inside_and_refreshes_as_they_enter()
        {
            HUDIcons icons = null;
            J03Level.Host(graph: "{\"nodes\":[],\"links\":[],\"start\":[]}", furnish: () =>
            {
                IconSprites("icon_staff_lodging");
                // The building icon prefab counts only doctor holders in Worker slots, uses low
                // priority, and is made inactive before it is registered.
                HUDIconInstanceBuilding prefab = J12Level.Card<HUDIconInstanceBuilding>("HUD_IconBuilding");
                PlayerLoop.SetField(prefab, "priority", HUDIconInstance.PriorityType.low);
                PlayerLoop.SetField(prefab, "holderJobToConsider", "doctor");
                PlayerLoop.SetField(prefab, "holderTypeToConsider", SlotType.Worker);
                prefab.gameObject.SetActive(false);
                ObjectPool.RegisterPrefab("HUD_IconBuilding", prefab.gameObject);
                icons = Icons();
            });
            PlayerHuman human = PlayersManager.GetPlayerAgent<PlayerHuman>(0);
            ActorBuilding lodging = human.Actors.FindBuilding("staff_lodging");
            // Finishing the "SL_U0" construction and running one frame must give the lodging its
            // icon under the low-priority slot.
            lodging.GetRoom().FinishConstruction("SL_U0", true);
            PlayerLoop.Frame();
            HUDIconInstanceBuilding icon = (HUDIconInstanceBuilding)icons.FindHandle(lodging);
            Assert.NotNull(icon);
            TMPro.TMP_Text counter = PlayerLoop.GetField<TMPro.TMP_Text>(icon, "slotsCounter");
            Debug.Log("[J32] lodging icon: " + PlayerLoop.GetField<TMPro.TMP_Text>(icon, "buildingName").text + " " + counter.text);
            Assert.Same(PlayerLoop.GetField<HUDIcons.IconsParentHolder>(icons, "standardParent").lowPriority.field, icon.transform.parent);
            // The counter shows occupants and capacity as two-digit numbers. With no doctor inside
            // and two slots, it reads "00/02".
            Assert.Equal("00/02", counter.text);

            ActorHuman doctor = human.Actors.CreateRandomActor("doctor");
            // ChangeStat lowers stat 1 by half of EnergyMax.
            doctor.ChangeStat(1, -doctor.EnergyMax / 2);
            // RunUntil is given 120f as its limit, and the assertion after it checks that the
            // doctor really is inside rather than relying on the loop's exit. The counter must
            // then read "01/02".
            J17HospitalLevel.RunUntil(() => doctor.ActorContaining == lodging, 120f);
            Assert.Same(lodging, doctor.ActorContaining);
            Debug.Log("[J32] lodging icon with the doctor inside: " + counter.text);
            Assert.Equal("01/02", counter.text);
        }
        [Fact]
        public void The_wounded_counter_shows_the_count_from_the_start_and_refreshes_as_a_healed_patient_leaves_the_ward()
        {
            // Two soldiers are wounded and only one of them is put into the ward. The counter
            // still counts both, so it must read "2" after its first frame.
            J17HospitalLevel.Build();
            ActorBuilding ward = J17HospitalLevel.Building("hospital_surgical_ward");
            ActorHuman patient = J17HospitalLevel.Wounded("physical_1");
            J17HospitalLevel.Wounded("physical_2");
            ward.Holder.ActorEnter(patient, ward.Holder.FindEmptySlot(patient, SlotType.Patient));
            GameObject go = new GameObject("WoundedCounter");
            go.SetActive(false);
            // The counter stays inactive while its jobs, its wounded flag and its text are set, so
            // it starts with them in place.
            HUDActorCounter counter = go.AddComponent<HUDActorCounter>();
            TMPro.TMP_Text text = new GameObject("Count").AddComponent<TMPro.TextMeshProUGUI>();
            PlayerLoop.SetField(counter, "jobs", new[] { "soldier" });
            PlayerLoop.SetField(counter, "findWounded", true);
            PlayerLoop.SetField(counter, "counter", text);
            go.SetActive(true);
            PlayerLoop.Frame();
            Assert.Equal("2", text.text);

            // The state is removed before the patient leaves, so the patient leaves healed. The
            // counter drops to "1" with no frame run in between, which means the leave itself
            // triggers the refresh.
            patient.RemoveState("physical_1");
            ward.Holder.ActorLeave(patient, false);
            Assert.Equal("1", text.text);
        }

            /// <summary>
            /// Stores an empty Image array in the private marks field of a new DataMarker that has
            /// its own container. The value is boxed once, written through reflection on that box,
            /// and unboxed from the same box, so the write is not lost on a copy when the type is a
            /// value type.
            /// </summary>
            private static CUIPatientsList.DataMarker Marks()
        {
            CUIPatientsList.DataMarker marker = new CUIPatientsList.DataMarker { container = new GameObject("Marks") };
            object boxed = marker;
            typeof(CUIPatientsList.DataMarker).GetField("marks", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).SetValue(boxed, new Image[0]);
            return (CUIPatientsList.DataMarker)boxed;
        }

        [Fact]
        public void The_patients_screen_lists_the_wounded_as_cards_and_a_picked_card_fills_the_record()
        {
            // Two wounded soldiers and one healthy soldier are created. Only the wounded may
            // appear as cards.
            J21to25Level level = new J21to25Level();
            ActorHuman[] wounded = { level.Human.Actors.CreateRandomActor("soldier", forcedWound: "physical_1"), level.Human.Actors.CreateRandomActor("soldier", forcedWound: "physical_2") };
            ActorHuman healthy = level.Human.Actors.CreateRandomActor("soldier");
            CUIPatientScrollElement card = J12Level.Card<CUIPatientScrollElement>("CUI_PatientElement");
            PlayerLoop.SetField(card, "progressBar", Ui<Slider>("Progress", card.transform));
            PlayerLoop.SetField(card, "data", new CUIPatientScrollElement.StateBackdropData[] { new CUIPatientScrollElement.StateBackdropData { type = CUIPatientsList.PatientCategory.Outside, color = Color.red } });
            card.gameObject.AddComponent<Button>();
            card.gameObject.AddComponent<HUDButton>();
            card.gameObject.SetActive(false);
            // The card is made inactive before it is registered under "CUI_PatientElement", the
            // key the screen is given in patientElementPool.
            ObjectPool.RegisterPrefab("CUI_PatientElement", card.gameObject);
            GameObject hud = J07Rig.HudRoot();
            CUIPatientsList list = J07Rig.View<CUIPatientsList>("Patients", hud.transform);
            Transform t = list.transform;
            ScrollRect rect = Ui<ScrollRect>("Scroll", t);
            rect.content = Ui<RectTransform>("Content", rect.transform);
            rect.content.gameObject.AddComponent<VerticalLayoutGroup>();
            PlayerLoop.SetField(list, "scrollView", rect.gameObject.AddComponent<HUDScrollView>());
            PlayerLoop.SetField(list, "patientElementPool", "CUI_PatientElement");
            foreach (string text in new[] { "recordsCount", "actorName", "actorJob", "actorAdditionalInfo", "actorState", "progressTime", "description_1" })
            {
                PlayerLoop.SetField(list, text, Ui<TMPro.TextMeshProUGUI>(text, t));
            }
            PlayerLoop.SetField(list, "actorFace", Ui<Image>("Face", t));
            PlayerLoop.SetField(list, "actorFrame", Ui<Image>("Frame", t));
            PlayerLoop.SetField(list, "actorProgress", Ui<Slider>("Progress", t));
            PlayerLoop.SetField(list, "emergencyDispatchButton", new GameObject("Emergency"));
            PlayerLoop.SetField(list, "emergencyView", J07Rig.Inactive("EmergencyView", t).AddComponent<HUDEmergencyMeasureView>());
            // Energy and chance marks each get their own DataMarker with no marks.
            PlayerLoop.SetField(list, "energyMarks", Marks());
            PlayerLoop.SetField(list, "chanceMarks", Marks());
            PlayerLoop.SetField(list, "informationScrollbar", Ui<Scrollbar>("Scrollbar", t));
            PlayerLoop.SetField(list, "recordsCounterRect", Ui<RectTransform>("RecordsRect", t));
            // The prefab holds the screen active when the HUD initializes it: its scroll view finds its layout then.
            list.gameObject.SetActive(true);
            PlayerLoop.Frame();

            // Activate runs after the screen has been active for one frame, and then one more
            // frame passes before the cards are read.
            list.Activate();
            PlayerLoop.Frame();
            HUDScrollView scroll = PlayerLoop.GetField<HUDScrollView>(list, "scrollView");
            List<ActorHuman> listed = new List<ActorHuman>();
            foreach (HUDScrollElement e in scroll.Elements)
            {
                listed.Add(((CUIPatientScrollElement)e).Human);
            }
            // The first card must show "Outside the hospital" as its state and have a red
            // backdrop.
            CUIPatientScrollElement first = (CUIPatientScrollElement)scroll.First;
            Debug.Log("[J32] patients: " + PlayerLoop.GetField<TMPro.TMP_Text>(list, "recordsCount").text + " records, first card " + PlayerLoop.GetField<TMPro.TMP_Text>(first, "actorName").text + " / " + PlayerLoop.GetField<TMPro.TMP_Text>(first, "actorState").text + " / " + PlayerLoop.GetField<TMPro.TMP_Text>(first, "description").text);
            Assert.Equal(2, listed.Count);
            Assert.Contains(wounded[0], listed);
            Assert.Contains(wounded[1], listed);
            Assert.DoesNotContain(healthy, listed);
            Assert.Equal("Outside the hospital", PlayerLoop.GetField<TMPro.TMP_Text>(first, "actorState").text);
            Assert.Equal(Color.red, PlayerLoop.GetField<Image>(first, "actorStateBackdrop").color);

            // Selecting the first card fills the record's actorName with that card's actor and
            // shows the card's selection marker. The level is disposed at the end.
            first.OnSelect(true);
            Assert.Equal(first.Human.ToStringShort(), PlayerLoop.GetField<TMPro.TMP_Text>(list, "actorName").text);
            Assert.True(PlayerLoop.GetField<GameObject>(first, "selectionMarker").activeSelf);
            level.Dispose();
        }
    }
}
