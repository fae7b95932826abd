/*
 * Defines the base for panels that hold a grid of worker slots. Awake collects the slot widgets
 * under slotsParent and measures the grid width. The slot index maps to a column as index %
 * GridWidth and to a row as index / GridWidth. Controller navigation is wired in two layers:
 * SetNeighbor links the picker buttons of adjacent holders, and RefreshButtonNavigation links each
 * slot to nearby slots or, at the edges, through TryGetSelection to the nearest usable slot in a
 * neighbouring holder. Subclasses supply RefreshContents and RefreshDetails, which Activate calls
 * in that order.
 */
using System.Collections.Generic;
using Base;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace FieldHospital
{
    public abstract class CUIWorkersAssignmentHolder : MonoBehaviour
    {
        [SerializeField] protected CUIWorkersAssignmentHolder leftNeighbor;
        [SerializeField] protected CUIWorkersAssignmentHolder rightNeighbor;
        [SerializeField] protected CUIWorkersAssignmentHolder topNeighbor;
        [SerializeField] protected CUIWorkersAssignmentHolder bottomNeighbor;

        [SerializeField] private GridLayoutGroup gridLayout;
        [SerializeField] protected RectTransform slotsParent;
        [SerializeField] protected HUDButton pickerButton;

        /// <summary>
        /// Job key used by subclasses to query actors. It is set by Initialize, so it is unset
        /// before that call.
        /// </summary>
        protected string _job;

        protected List<CUIWorkersAssignmentWorker> _slots = new List<CUIWorkersAssignmentWorker>();

        public CUIWorkersAssignmentChild Parent { get; private set; }

        public HUDButton PickerButton
        {
            get { return pickerButton; }
        }

        public ScrollRect Scroll { get; private set; }
        protected int GridWidth { get; private set; }

        /// <summary>
        /// Row count of the filled part of the grid. For example, 5 filled slots at width 4 gives
        /// ceil(1.25) = 2. It relies on GridWidth being nonzero.
        /// </summary>
        protected int GridHeight
        {
            get { return Mathf.CeilToInt((float) FilledSlotsCount / GridWidth); }
        }

        /// <summary>
        /// Slots already present under slotsParent become the initial _slots in hierarchy order,
        /// and that order defines their grid positions.
        /// </summary>
        protected virtual void Awake()
        {
            Scroll = GetComponentInChildren<ScrollRect>();
            if(slotsParent)
            {
                CUIWorkersAssignmentWorker[] slots = slotsParent.GetComponentsInChildren<CUIWorkersAssignmentWorker>();
                if (slots.Length > 0)
                    _slots.AddRange(slots);   
            }
            TryInitializeGridData();
        }

        protected virtual void OnEnable()
        {
            // Hides the picker button's first child each time the holder is enabled.
            if(pickerButton)
                pickerButton.transform.GetChild(0).gameObject.SetActive(false);
        }

        protected virtual void OnDisable()
        {
        }

        public virtual void Initialize(CUIWorkersAssignmentChild parent, string job)
        {
            TryInitializeGridData();
            Parent = parent;
            _job = job;
        }

        public virtual void Activate()
        {
            RefreshContents();
            RefreshDetails();
        }

        /// <summary>
        /// Empties every slot and clears the navigation links for Direction values 0 to 3. Passing
        /// a null target with linkOpposite true clears only the slot's own side, because TryLink
        /// skips a null partner.
        /// </summary>
        public virtual void ClearAssignments()
        {
            foreach (CUIWorkersAssignmentWorker worker in _slots)
            {
                worker.AssignWorker(null);
                for (int i = 0; i < 4; i++)
                {
                    TryLink(worker.Selectable, null, (Direction)i, true);
                }
            }
        }

        public abstract void RefreshContents();

        public abstract void RefreshDetails();

        /// <summary>
        /// Only draggable slots get links. When forceCheckLastColumn is set, only the final slot is
        /// forced to link rightward.
        /// </summary>
        public virtual void RefreshNavigation(bool forceCheckLastColumn = false)
        {
            for (int i = 0; i < _slots.Count; i++)
            {
                if(!_slots[i].IsDraggable)
                    continue;

                RefreshButtonNavigation(i, forceCheckLastColumn ? i == _slots.Count - 1 : false);
            }
        }

        /// <summary>
        /// Accepts a drop position only if at least one slot is empty and the point lies inside the
        /// slots area. A full holder therefore never reports a hit.
        /// </summary>
        public virtual bool IsPositionWithin(Vector2 position)
        {
            bool hasEmptySlot = false;
            foreach (CUIWorkersAssignmentWorker slot in _slots)
            {
                if (slot.Worker == null)
                {
                    hasEmptySlot = true;
                    break;
                }
            }

            if (!hasEmptySlot)
                return false;

            return slotsParent.GetWorldRect().Contains(position);
        }

        public virtual void SetNeighours(CUIWorkersAssignmentHolder top, CUIWorkersAssignmentHolder bottom,
            CUIWorkersAssignmentHolder left, CUIWorkersAssignmentHolder right)
        {
            SetNeighbor(top, Direction.Up);
            SetNeighbor(bottom, Direction.Down);
            SetNeighbor(left, Direction.Left);
            SetNeighbor(right, Direction.Right);
        }

        /// <summary>
        /// Navigation is a struct in Unity, so the copy is changed and then assigned back. Without
        /// that assignment the picker button keeps its old links. Passing null clears the link in
        /// that direction.
        /// </summary>
        public virtual void SetNeighbor(CUIWorkersAssignmentHolder neighbor, Direction direction = Direction.Right)
        {
            var navigation = PickerButton.Selectable.navigation;
            switch(direction)
            {
                case Direction.Right:
                    rightNeighbor = neighbor;
                    navigation.selectOnRight = neighbor != null ? neighbor.PickerButton.Button : null;
                    break;
                case Direction.Up:
                    topNeighbor = neighbor;
                    navigation.selectOnUp = neighbor != null ? neighbor.PickerButton.Button : null;
                    break;
                case Direction.Left:
                    leftNeighbor = neighbor;
                    navigation.selectOnLeft = neighbor != null ? neighbor.PickerButton.Button : null;
                    break;
                case Direction.Down:
                    bottomNeighbor = neighbor;
                    navigation.selectOnDown = neighbor != null ? neighbor.PickerButton.Button : null;
                    break;
            }

            PickerButton.Selectable.navigation = navigation;
        }

        /// <summary>
        /// True when any slot is both empty and unlocked. Empty locked slots do not count.
        /// </summary>
        public virtual bool HasFreeSlots
        {
            get
            {
                for (int i = 0; i < _slots.Count; i++)
                {
                    if (_slots[i].Worker == null && _slots[i].IsUnlocked)
                        return true;
                }

                return false;
            }
        }

        /// <summary>
        /// Counts every filled slot, including slots that are locked or not draggable.
        /// </summary>
        public virtual int FilledSlotsCount
        {
            get
            {
                int result = 0;

                foreach (CUIWorkersAssignmentWorker worker in _slots)
                {
                    if (worker.Worker)
                        result++;
                }

                return result;
            }
        }

        /// <summary>
        /// Unlike FilledSlotsCount, this counts only filled slots that are draggable.
        /// </summary>
        public int AvailableWorkersCount
        {
            get
            {
                int result = 0;

                foreach (CUIWorkersAssignmentWorker worker in _slots)
                {
                    if (worker.Worker && worker.IsDraggable)
                        result++;
                }

                return result;
            }
        }

        public int AvailableSlotsCount
        {
            get
            {
                int result = 0;

                foreach (CUIWorkersAssignmentWorker worker in _slots)
                {
                    if (worker.IsUnlocked)
                        result++;
                }

                return result;
            }
        }

        /// <summary>
        /// Counts workers who are present, not on break and currently on shift. It assumes every
        /// such worker has ActorSideDataWorker side data.
        /// </summary>
        public int CountOfWorkingUnits
        {
            get
            {
                int count = 0;
                foreach (CUIWorkersAssignmentWorker worker in _slots)
                {
                    if (worker.Worker == null || worker.Worker.IsOnBreak)
                        continue;

                    ActorSideDataWorker assignment = worker.Worker.GetSideData<ActorSideDataWorker>();
                    if (!assignment.IsOnShift())
                        continue;

                    count++;
                }

                return count;
            }
        }

        /// <summary>
        /// Picks the filled slot whose worker has the lowest energy. The comparison is strict, so
        /// on a tie the earlier slot wins. Returns null when all slots are empty.
        /// </summary>
        public virtual CUIWorkersAssignmentWorker GetActorToReplace()
        {
            CUIWorkersAssignmentWorker result = null;
            foreach (CUIWorkersAssignmentWorker worker in _slots)
            {
                if(worker.Worker)
                {
                    if(result == null)
                        result = worker;
                    else if (result.Worker.Energy > worker.Worker.Energy)
                        result = worker;
                }
            }

            return result;
        }

        /// <summary>
        /// Computes the width only once, from the layout's rect width divided by the cell width.
        /// For example, 400 / 90 truncates to 4 columns. The width stays fixed until
        /// SetConstraintCount overwrites it.
        /// </summary>
        protected void TryInitializeGridData()
        {
            if(gridLayout == null)
                return;

            if (GridWidth != 0)
                return;

            RectTransform transform = gridLayout.transform as RectTransform;
            GridWidth = (int)(transform.rect.width / gridLayout.cellSize.x);
        }

        /// <summary>
        /// Points first toward other in the given direction. When linkOpposite is true and other
        /// exists, it also points other back at first in the opposite direction, making the link
        /// two-way.
        /// </summary>
        private void TryLink(Selectable first, Selectable other, Direction direction, bool linkOpposite = true)
        {
            if(first != null)
            {
                Navigation firstNavigation = first.navigation;
                switch(direction)
                {
                    case Direction.Right:
                        firstNavigation.selectOnRight = other;
                        break;
                    case Direction.Up:
                        firstNavigation.selectOnUp = other;
                        break;
                    case Direction.Left:
                        firstNavigation.selectOnLeft = other;
                        break;
                    case Direction.Down:
                        firstNavigation.selectOnDown = other;
                        break;
                }
                first.navigation = firstNavigation;
            }

            if(linkOpposite && other != null)
            {
                Navigation otherNavigation = other.navigation;
                direction = direction.Opposite();
                switch(direction)
                {
                    case Direction.Right:
                        otherNavigation.selectOnRight = first;
                        break;
                    case Direction.Up:
                        otherNavigation.selectOnUp = first;
                        break;
                    case Direction.Left:
                        otherNavigation.selectOnLeft = first;
                        break;
                    case Direction.Down:
                        otherNavigation.selectOnDown = first;
                        break;
                }
                other.navigation = otherNavigation;
            }
        }

        /// <summary>
        /// Keeps the layout's column constraint and GridWidth in step, so later index-to-cell math
        /// matches what is drawn.
        /// </summary>
        protected void SetConstraintCount(int count)
        {
            gridLayout.constraintCount = count;
            GridWidth = count;
        }

        /// <summary>
        /// Returns the first unlocked slot in list order that passes the optional filled and
        /// draggable filters. Returns null if none qualifies.
        /// </summary>
        public virtual HUDControllableElement GetFirstSlot(bool onlyFilled = false, bool onlyDraggable = false)
        {
            if (_slots.Count == 0)
                return null;

            foreach (CUIWorkersAssignmentWorker slot in _slots)
            {
                if (!slot.IsUnlocked)
                    continue;

                if (onlyFilled)
                {
                    if (slot.Worker == null)
                        continue;
                }

                if (onlyDraggable)
                {
                    if (!slot.IsDraggable)
                        continue;
                }

                return slot;
            }

            return null;
        }

        /// <summary>
        /// Among filled, unlocked, draggable slots, picks the best entry point for a move in
        /// forDirection. Right prefers the lowest column, Left the highest column, Up the lowest
        /// row and Down the highest row, with remaining ties broken by the lower other coordinate.
        /// For example, at width 3 with slots 1 (1,0) and 3 (0,1) filled, Right picks slot 3
        /// because its column 0 is lower.
        /// </summary>
        public Selectable GetFirstSlotSelection(Direction forDirection)
        {
            CUIWorkersAssignmentWorker currentResult = null;
            for (int i = 0; i < _slots.Count; i++)
            {
                if(_slots[i].Worker == null)
                    continue;
                if(!_slots[i].IsUnlocked)
                    continue;
                 if(!_slots[i].IsDraggable)
                    continue;
                if(currentResult == null)
                 {
                     currentResult = _slots[i]; 
                 }
                else
                {
                    int currentId = _slots.IndexOf(currentResult);
                    int currentX = currentId % GridWidth;
                    int currentY = currentId / GridWidth;

                    int checkX = i % GridWidth;
                    int checkY = i / GridWidth;
                    bool replace = forDirection switch
                    {
                        Direction.Right => checkX < currentX
                                           || (checkX == currentX && checkY < currentY),
                        Direction.Up => checkY < currentY
                                        || (checkY == currentY && checkX < currentX),
                        Direction.Left => checkX > currentX
                                          || (checkX == currentX && checkY < currentY),
                        Direction.Down => checkY > currentY
                                          || (checkY == currentY && checkX < currentX),
                        _ => false,
                    };
                    
                    if (replace)
                        currentResult = _slots[i];
                }
            }

            if (!currentResult)
                return null;

            return currentResult.Selectable;
        }

        /// <summary>
        /// Searches neighbouring holders for a target slot, moving outward along the direction one
        /// holder at a time. For a vertical move it first scans further holders along that same
        /// direction, and once that chain ends it sweeps sideways. For a horizontal move it sweeps
        /// up through linked holders, then turns and sweeps down until no neighbour remains.
        /// Returns null when no holder on the path offers a slot.
        /// </summary>
        protected Selectable TryGetSelection(Direction direction)
        {
            CUIWorkersAssignmentHolder nextChild = GetNeighborFromDirection(direction);
            while (nextChild != null)
            {
                bool pushPlural = direction == Direction.Down || direction == Direction.Up;
                
                Direction pushDirection = (direction == Direction.Left || direction == Direction.Right)
                    ? Direction.Up
                    : Direction.Left;

                CUIWorkersAssignmentHolder pushChild = nextChild;
                CUIWorkersAssignmentHolder nextPlural = null;

                // The sideways sweep moves pushChild along pushDirection. At the Up or Left end it
                // flips to the opposite direction once, and at the Down or Right end it stops.
                while (pushChild != null)
                {
                    Selectable pushSelection = pushChild.GetFirstSlotSelection(direction);
                    if (pushSelection)
                        return pushSelection;

                    if (pushPlural)
                    {
                        if (nextPlural == null)
                            nextPlural = nextChild;

                        nextPlural = nextPlural.GetNeighborFromDirection(direction);
                        if (nextPlural == null)
                        {
                            // reached end
                            pushPlural = false;
                        }
                        else
                        {
                            Selectable firstPlural = nextPlural.GetFirstSlotSelection(direction);
                            if (firstPlural)
                                return firstPlural;
                        }
                    }
                    else
                    {
                        var opposite = pushChild.GetNeighborFromDirection(pushDirection);
                        if (opposite != null)
                            pushChild = opposite;
                        else if ((pushDirection == Direction.Up || pushDirection == Direction.Left))
                            pushDirection = pushDirection.Opposite();
                        else
                            break;
                    }
                }

                nextChild = nextChild.GetNeighborFromDirection(direction);
            }

            return null;
        }

        private CUIWorkersAssignmentHolder GetNeighborFromDirection(Direction direction)
        {
            switch (direction)
            {
                case Direction.Right:
                    return rightNeighbor;
                case Direction.Up:
                    return topNeighbor;
                case Direction.Left:
                    return leftNeighbor;
                case Direction.Down:
                    return bottomNeighbor;
            }
        
            return null;
        }

        /// <summary>
        /// Left and Up links to slots inside this holder are two-way. Links that leave the holder
        /// are one-way, so the neighbouring holder's own navigation is left unchanged. The right
        /// edge is valueToCheck = min(GridWidth, draggable worker count). With width 4 and 2
        /// draggable workers, slots in column 1 and beyond link rightward out of the holder.
        /// </summary>
        protected void RefreshButtonNavigation(int id, bool forceCheckLastColumn)
        {
            Selectable slotSelectable = _slots[id].Selectable;
            int valueToCheck = Mathf.Min(GridWidth, AvailableWorkersCount);
            int x = id % GridWidth;
            int y = id / GridWidth;

            if (x > 0)
                TryLink(slotSelectable, TryGetDeepSelection(_slots[id - 1], Direction.Left), Direction.Left);
            else
                TryLink(slotSelectable, TryGetSelection(Direction.Left), Direction.Left, false);
            
            if(x >= valueToCheck - 1 || forceCheckLastColumn)
                TryLink(slotSelectable, TryGetSelection(Direction.Right), Direction.Right, false);
            
            if (y > 0)
                TryLink(slotSelectable, TryGetDeepSelection(_slots[id - GridWidth], Direction.Up), Direction.Up);
            else
                TryLink(slotSelectable, TryGetSelection(Direction.Up), Direction.Up, false);
            
            // Only slots in the last filled row link downward to the neighbouring holder.
            if (y == GridHeight - 1)
                TryLink(slotSelectable, TryGetSelection(Direction.Down), Direction.Down, false);
        }

        /// <summary>
        /// Skips over non-draggable slots by following their existing navigation links in the given
        /// direction until a draggable slot is reached. If a slot has no link in that direction, it
        /// falls back to searching the neighbouring holders. A link that leads outside this
        /// holder's slots yields null.
        /// </summary>
        private Selectable TryGetDeepSelection(CUIWorkersAssignmentWorker mainSlot, Direction direction)
        {
            if (mainSlot.IsDraggable)
                return mainSlot.Selectable;
            
            CUIWorkersAssignmentWorker resultSlot = null;
            Selectable s = mainSlot.Selectable;
            Selectable neighbor = direction switch
            {
                Direction.Right => s.navigation.selectOnRight,
                Direction.Up => s.navigation.selectOnUp,
                Direction.Left => s.navigation.selectOnLeft,
                Direction.Down => s.navigation.selectOnDown
            };

            if (neighbor == null)
                return TryGetSelection(direction);

            foreach (CUIWorkersAssignmentWorker slot in _slots)
            {
                if (slot.Selectable == neighbor)
                    resultSlot = slot;
            }

            if (resultSlot == null)
                return null;

            if (resultSlot.IsDraggable)
                return resultSlot.Selectable;

            return TryGetDeepSelection(resultSlot, direction);
        }

        public virtual bool ContainsActor(ActorHuman actor)
        {
            for (int i = 0; i < _slots.Count; i++)
            {
                if (_slots[i].Worker == actor)
                    return true;
            }

            return false;
        }

        public CUIWorkersAssignmentWorker GetWorkerSlot(ActorHuman human)
        {
            foreach (CUIWorkersAssignmentWorker slot in _slots)
            {
                if (slot.Worker == human)
                    return slot;
            }

            return null;
        }

        public virtual void OnSlotHover() {}

        public virtual void OnSlotDehover() {}

        /// <summary>
        /// Uses the offset from HUDViewBase.ScrollTo on one axis only. A content area wider than
        /// tall scrolls horizontally with x = -offset; otherwise it scrolls vertically with y =
        /// offset.
        /// </summary>
        public void ScrollTo(CUIWorkersAssignmentWorker slot)
        {
            if (Scroll == null)
                return;

            RectTransform content = Scroll.content;
            if (!HUDViewBase.ScrollTo(slot.transform as RectTransform, Scroll, gridLayout, out float offset))
                return;

            float x = content.anchoredPosition.x;
            float y = content.anchoredPosition.y;
            var rect = content.GetWorldRect();
            if (rect.width > rect.height)
                x = -offset;
            else
                y = offset;

            content.anchoredPosition = new Vector2(x, y);
        }
    }
}
