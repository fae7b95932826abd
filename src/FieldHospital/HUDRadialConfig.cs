/*
 * Holds the entries of one radial menu, lays the active ones out evenly around a circle, and picks
 * the entry nearest a pointer direction. Enable places the entries, SetLerp animates them outward
 * from the centre, and Disable deactivates them and clears the current pick. Entries can be hidden
 * or looked up by a string or int context. The hidden state of all entries together decides
 * whether the whole radial should be hidden.
 */
using System.Collections.Generic;
using UnityEngine;

namespace FieldHospital
{
    public class HUDRadialConfig
    {
        #region Properties

        public int Count => _instances.Count;
        public HUDRadialInstance BestInstance => bestInstance;
        public bool UsesDPad { get; private set; }
        public bool IsHidden { get; set; }
        /// <summary>
        /// True only when every entry is hidden; an empty radial also counts, since 0 hidden equals
        /// 0 entries.
        /// </summary>
        public bool ShouldBeHidden => CheckVisibilityOfRadial();

        public string RadialTitle => Base.GameData.Lang[radialTitle];
        /// <summary>
        /// True when the radial itself is not hidden and none of its entries are; false when the
        /// list is null.
        /// </summary>
        public bool AllVisable
        {
            get
            {
                if (_instances == null)
                {
                    return false;
                }

                if (IsHidden)
                {
                    return false;
                }

                int allVisable = 0;
                foreach (HUDRadialInstance instance in _instances)
                {
                    if (!instance.IsHidden)
                    {
                        allVisable += 1;
                    }
                }

                return allVisable == _instances.Count;
            }
        }

        #endregion

        #region Private fields

        private float _radius;
        private List<HUDRadialInstance> _instances = new List<HUDRadialInstance>();
        private HUDRadialInstance bestInstance;
        private string radialTitle;

        #endregion

        #region Constructors

        public HUDRadialConfig(HUDRadialInstance[] instances, float radius, string title, bool usesDpad = false)
        {
            _radius = radius;
            foreach (HUDRadialInstance instance in instances)
            {
                // Dpad radials move entries along straight paths, while pointer radials swing them
                // along an arc as they open (see HUDRadialInstance.SetLerp).
                instance.RotateRadialWhenToggling = !usesDpad;
            }

            _instances.AddRange(instances);
            UsesDPad = usesDpad;
            IsHidden = false;

            radialTitle = title;
        }

        #endregion

        #region Public methods

        public void Enable()
        {
            int visibleInstanceCount = 0;
            foreach (HUDRadialInstance instance in _instances)
            {
                // Only entries whose ShouldBeActive holds are switched on and given a slot; the
                // others keep whatever active state they already had.
                if (instance.ShouldBeActive)
                {
                    instance.gameObject.SetActive(true);
                    visibleInstanceCount++;
                }
            }

            // With no active entries the layout is skipped, which also avoids dividing by zero
            // below.
            if (visibleInstanceCount == 0)
            {
                return;
            }

            // 360 / count is integer division done before the radian conversion. With 7 entries
            // the step is 51 degrees, so the seven slots span 306 degrees and the gap back to the
            // first slot is 54.
            float angularStep = 360 / visibleInstanceCount * Mathf.Deg2Rad;
            // Layout starts at the top (90 degrees) and walks clockwise because the angle
            // decreases each step. With 4 entries the slots land at top, right, bottom and left.
            float currentAngle = Mathf.PI * 0.5f;

            foreach (HUDRadialInstance instance in _instances)
            {
                if (instance.ShouldBeActive)
                {
                    instance.SetTarget(new Vector2(Mathf.Cos(currentAngle), Mathf.Sin(currentAngle)), _radius);
                    currentAngle -= angularStep;
                }
            }
        }

        /// <summary>
        /// Keeps the previous pick and replaces it only when an active entry lies at a smaller
        /// angle to the given direction, so the result holds until Disable clears it. When there is
        /// no pick, the first active entry seeds it. Returns null when no entry is active and
        /// nothing was picked before.
        /// </summary>
        public HUDRadialInstance FindInstanceAtAngle(Vector2 angle)
        {
            foreach (HUDRadialInstance instance in _instances)
            {
                if (!instance.ShouldBeActive)
                {
                    continue;
                }

                if (bestInstance == null)
                {
                    bestInstance = instance;
                }
                else
                {
                    // Vector2.Angle gives the unsigned angle in degrees, so the turning direction
                    // does not matter.
                    float bestAngle = Vector2.Angle(bestInstance.Angle, angle);
                    float thisAngle = Vector2.Angle(instance.Angle, angle);

                    if (thisAngle < bestAngle)
                    {
                        bestInstance = instance;
                    }
                }
            }


            return bestInstance;
        }

        /// <summary>
        /// Sets the hidden flag on the first entry that matches name and reports whether one was
        /// found. A one-part name matches the first string entry with that context, whatever its
        /// sub context. Int entries match when name parses to the same number.
        /// </summary>
        public bool ChangeInstanceVisibility(string name, bool hide)
        {
            HUDRadialInstance hudRadialInstance = null;
            foreach (HUDRadialInstance radialInstance in _instances)
            {
                if (radialInstance is HUDRadialInstance<string> hudRadialStringContextInstance)
                {
                    // For name "a/b", an entry with context "a" is taken only if it is not a CUI
                    // entry or its SubContext is "b"; otherwise the search moves on.
                    string[] names = name.Split('/');
                    if (hudRadialStringContextInstance.Context == names[0])
                    {
                        //We have two parts
                        if (names.Length > 1)
                        {
                            if (hudRadialStringContextInstance is HUDRadialInstanceCUI hudRadialInstanceCui &&
                                hudRadialInstanceCui.SubContext != names[1])
                            {
                                continue;
                            }
                        }

                        //Single Part or correct one found
                        hudRadialInstance = radialInstance;
                        break;
                    }
                }
                else if (radialInstance is HUDRadialInstance<int> hudRadialIntContextInstance)
                {
                    // Parses with NumberStyles.Any and the game's number format, so surrounding
                    // whitespace or a sign still match.
                    if (int.TryParse(name, System.Globalization.NumberStyles.Any,
                        Base.GameData.FloatParseInfo, out int index) &&
                        hudRadialIntContextInstance.Context == index)
                    {
                        hudRadialInstance = radialInstance;
                        break;
                    }
                }
            }

            if (hudRadialInstance != null)
            {
                hudRadialInstance.IsHidden = hide;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Picks the string entry whose context occurs anywhere in name, preferring the longest
        /// such context; ties keep the earlier entry. For name "ab_c", contexts "ab" and "ab_c"
        /// both occur, and "ab_c" wins. A CUI entry with a non-empty SubContext also needs that sub
        /// context to appear in name. Returns null when nothing matches.
        /// </summary>
        public HUDRadialInstance FindStrInstance(string name)
        {
            HUDRadialInstance<string> instance = null;

            foreach (HUDRadialInstance radialInstance in _instances)
            {
                if (radialInstance is HUDRadialInstance<string> hudRadialStringContextInstance &&
                    name.Contains(hudRadialStringContextInstance.Context))
                {
                    if (hudRadialStringContextInstance is HUDRadialInstanceCUI hudRadialInstanceCui &&
                        !string.IsNullOrEmpty(hudRadialInstanceCui.SubContext) &&
                        !name.Contains(hudRadialInstanceCui.SubContext))
                    {
                        continue;
                    }

                    if (instance == null ||
                        hudRadialStringContextInstance.Context.Length > instance.Context.Length)
                    {
                        instance = hudRadialStringContextInstance;
                    }
                }
            }


            return instance;
        }

        /// <summary>
        /// Returns the first int entry with exactly this context, or null.
        /// </summary>
        public HUDRadialInstance FindIntInstance(int index)
        {
            foreach (HUDRadialInstance radialInstance in _instances)
            {
                if (radialInstance is HUDRadialInstance<int> hudRadialStringContextInstance &&
                    hudRadialStringContextInstance.Context == index)
                {
                    return radialInstance;
                }
            }

            return null;
        }

        private bool CheckVisibilityOfRadial()
        {
            int isHidden = 0;
            foreach (HUDRadialInstance instance in _instances)
            {
                if (instance.IsHidden)
                {
                    isHidden += 1;
                }
            }

            return isHidden == _instances.Count;
        }

        /// <summary>
        /// Deactivates every entry regardless of state and forgets the pick, so the next
        /// FindInstanceAtAngle starts fresh.
        /// </summary>
        public void Disable()
        {
            foreach (HUDRadialInstance instance in _instances)
            {
                instance.gameObject.SetActive(false);
            }

            bestInstance = null;
        }

        /// <summary>
        /// 0 puts every entry at the centre and 1 at its laid-out target.
        /// </summary>
        public void SetLerp(float lerp)
        {
            foreach (HUDRadialInstance instance in _instances)
            {
                instance.SetLerp(lerp);
            }
        }

        #endregion
    }
}
