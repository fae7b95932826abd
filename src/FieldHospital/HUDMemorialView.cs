/*
 * Memorial wall that writes each deceased name into a pooled text entry and pans the row of names
 * back and forth. Activation switches on the overlay, hides the simple UI and fills in the names.
 * The names come from the local player's cemetery or, when there is no game agent, from FSM temp
 * data. Deactivation hides every entry, disables the cemetery camera point again, selects the
 * cemetery and restores the UI. Update waits a fixed delay, moves the entries' parent toward one
 * end, reverses at each end and shifts the rock background texture with it.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Base;

namespace FieldHospital
{
    public class HUDMemorialView : HUDView
    {
        [SerializeField]
        private TMP_Text entry;
        [SerializeField]
        private RectTransform entriesParent;
        [SerializeField]
        private RawImage rockBackground;
        [SerializeField]
        private GameObject exitButton;

        /// <summary>
        /// Set in Awake: the parent's starting x, and a visible width of twice its distance from
        /// zero; for example, x = -800 gives 1600.
        /// </summary>
        private float _initialXPos, _normalVisibleWidth;

        /// <summary>
        /// Holds the template entry plus its clones. An inactive entry is free, and active entries
        /// are expected to be contiguous from the start.
        /// </summary>
        private List<TMP_Text> _entries = new List<TMP_Text>();
        private bool _animatingRight;

        private const float ANIMATION_DELAY = 3f;
        private float _animationDelay;
        private const float ANIMATION_SPEED = 100f;

        public override void Awake()
        {
            base.Awake();
            _initialXPos = entriesParent.localPosition.x;
            _normalVisibleWidth = Mathf.Abs(_initialXPos) * 2f;
            _entries.Add(entry);
            entry.gameObject.SetActive(false);
            // Pre-creates entries up to 200 in total, including the template.
            EnsureEntriesCount(200);
        }

        protected override void OnActivate()
        {
            // The overlay is switched on here and off again in PostActivate.
            Base.Events.Generic.Overlay.OnToggle.Invoke(true, 0.5f);
            Base.Events.Generic.UI.OnToggleSimple.Invoke(false);

            FillData();
        }
        protected override void PostActivate()
        {
            base.PostActivate();
            Base.Events.Generic.Overlay.OnToggle.Invoke(false, 0.5f);
        }
        protected override void OnDeactivate()
        {
            Base.Events.Generic.Overlay.OnToggle.Invoke(true, 0.5f);
        }
        protected override void PostDeactivate()
        {
            base.PostDeactivate();
            foreach (var item in _entries)
            {
                item.gameObject.SetActive(false);
            }
            Base.Events.Generic.Overlay.OnToggle.Invoke(false, 0.5f);

            var player = Base.PlayersManager.GetPlayerAgent(0) as PlayerHuman;
            if (player == null)
            {
                Base.Events.Generic.UI.OnToggleSimple.Invoke(true);
                // Without a human player, only the UI is restored.
                return;
            }
            var cemetery = player.Actors.FindBuilding("cemetery");
            // Disables the camera point that FillData enabled.
            var cameraPoint = cemetery.GetRoom(0).GetCustomCameraPoint(0);
            if (cameraPoint)
                cameraPoint.SetEnabled(false);

            player.Selection.Select(cemetery);
            Base.Events.Generic.UI.OnToggleSimple.Invoke(true);
        }

        public bool FillData()
        {
            // Hides the exit button when player agent 0 is not a PlayerHuman.
            if (!((Base.PlayersManager.GetPlayerAgent(0) as PlayerHuman) is PlayerHuman))
                exitButton.SetActive(false);

            List<Deceased> dataSource = null;
            var playerGA = Base.PlayersManager.GetPlayerAgent(0) as PlayerGameAgent;
            if (playerGA != null)
            {
                var territory = playerGA.Actors.FindBuilding("cemetery");
                dataSource = territory.GetSideData<ActorSideDataGraveyard>().DeceasedList;
                var cameraPoint = territory.GetRoom(0).GetCustomCameraPoint(0);
                if (cameraPoint)
                    cameraPoint.SetEnabled(true);
            }
            else
                dataSource = FSM.TempData.GetObject("DeceasedList") as List<Deceased>;

            // Returns false and fills nothing when there are no names.
            if (dataSource == null || dataSource.Count == 0)
                return false;

            foreach (var item in dataSource)
            {
                GetEntry().SetText(item.name);
            }
            // Starts at the initial x with _animatingRight set, so the first move heads toward the
            // far end after a full delay.
            entriesParent.localPosition = Vector2.right * _initialXPos;
            _animatingRight = true;
            _animationDelay = ANIMATION_DELAY;
            return true;
        }
        protected override void OnRefresh()
        {

        }

        protected override void Update()
        {
            base.Update();
            // Unscaled time keeps the pan moving regardless of time scale.
            _animationDelay -= Time.unscaledDeltaTime;
            if (_animationDelay > 0f)
                return;

            RectTransform lastVisible = null;
            // Stops at the first inactive entry, so lastVisible is the last active entry in list
            // order.
            foreach (var item in _entries)
            {
                if (!item.gameObject.activeSelf)
                    break;
                else
                    lastVisible = item.transform as RectTransform;
            }
            if (lastVisible == null)
                return;

            //x + middle + offsets + one line extra for the delay system
            float lastVisiblePos = lastVisible.localPosition.x + lastVisible.rect.width / 2f + _initialXPos + lastVisible.rect.width * 2f;
            // Names that fit the visible width never scroll. For example, an entry at x 2000 with
            // width 200 and _initialXPos -800 gives 2000 + 100 - 800 + 400 = 1700, which is over a
            // width of 1600, so the row scrolls.
            if (lastVisiblePos <= _normalVisibleWidth)
                return;

            // With _animatingRight the target is the initial x minus the overflow: -800 - 1700 +
            // 1600 = -900. Otherwise the target is the initial x.
            float target = _animatingRight ? _initialXPos - lastVisiblePos + _normalVisibleWidth : _initialXPos;
            // Moves at most 100 units per second.
            float entriesXPos = Mathf.MoveTowards(entriesParent.localPosition.x, target, ANIMATION_SPEED * Time.unscaledDeltaTime);
            entriesParent.localPosition = Vector3.right * entriesXPos;

            // On reaching the target, waits the full delay again and reverses direction.
            if(_animatingRight && entriesXPos <= target || !_animatingRight && entriesXPos >= target)
            {
                _animationDelay = ANIMATION_DELAY;
                _animatingRight = !_animatingRight;
            }

            // Offsets the background UV by the distance travelled divided by 1920, so it pans
            // along with the names.
            rockBackground.uvRect = new Rect(-(entriesXPos - _initialXPos) / 1920f, 0f, 1f, 1f);
        }

        private TMP_Text GetEntry()
        {
            foreach (var item in _entries)
            {
                if (!item.gameObject.activeSelf)
                {
                    item.gameObject.SetActive(true);
                    return item;
                }
            }
            // With no free entry, grows the pool by 100 and retries, which then finds one of the
            // new inactive entries.
            EnsureEntriesCount(_entries.Count + 100);
            return GetEntry();

        }
        private void EnsureEntriesCount(int count)
        {
            for (int i = _entries.Count; i < count; i++)
            {
                // Clones the template, then parents, resets and hides the clone before adding it
                // to the pool.
                var entry = Object.Instantiate(this.entry).GetComponent<TMP_Text>();
                entry.transform.SetParent(entriesParent);
                entry.transform.LocalReset();
                entry.gameObject.SetActive(false);
                _entries.Add(entry);
            }
        }
    }
}
