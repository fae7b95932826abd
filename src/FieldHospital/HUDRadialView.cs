/*
 * Gamepad radial menus: the CUI shortcut radial, the camera/region radial and the timescale radial
 * are each built once at Initialize. Events open or close them, and the static _currentRadial
 * allows one radial at a time. While open, Update moves a fade value toward its target, selects
 * the option under the navigation direction once mostly faded in, and disables the radial when
 * fully faded out. Closing runs the selected option's Invoke. Visibility events can hide single
 * options and, through them, whole radials. The static state is reset when the view is destroyed.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Base;
using UnityEngine.Events;


namespace FieldHospital {
    public class HUDRadialView : MonoBehaviour, IHUDInitializable {

        /// <summary>
        /// Passed as the RadialTitle of the three configs and shown in the title field while
        /// nothing is selected.
        /// </summary>
        private const string cuiRadialTitle = "CUI_Radial_Title";
        private const string cuiSpecificRadialTitle = "CUI_SpecificRadial_Title";
        private const string cuiTimescaleRadialTitle = "CUI_TimescaleRadial_Title";

        [SerializeField] private Transform radialsParent;
        [SerializeField] private TMP_Text title;
        [SerializeField] private TMP_Text selectionName;
        [SerializeField] private TMP_Text selectionInfo;
        [SerializeField] private Image selectionImage;
        [SerializeField] private Transform selectionArrowRoot;
        [SerializeField] private RectTransform selectionArrow;
        /// <summary>
        /// One radius is shared by all three configs.
        /// </summary>
        [SerializeField] private float radius;
        /// <summary>
        /// Multiplies the arrow size, which is derived from the angular width of one slice.
        /// </summary>
        [SerializeField] private float arrowScale = 2f;
        /// <summary>
        /// Seconds for a full fade: each frame moves the fade by unscaledDeltaTime / lerpSpeed. For
        /// example, 0.2 gives 0.08 per 60 fps frame, so a full fade takes about 13 frames,
        /// regardless of timescale or pause.
        /// </summary>
        [SerializeField] private float lerpSpeed;

        [SerializeField, Header("Config")] private GameObject buildingElementsPrefab;
        [SerializeField] private GameObject cuiElementPrefab;
        [SerializeField] private GameObject cameraStateElementPrefab;
        [SerializeField] private GameObject cameraJumpElementPrefab;
        [SerializeField] private GameObject timescaleElementPrefab;

        [SerializeField] private CanvasGroup dpadRadialImage;

        [SerializeField] private UnityEvent onActivate;
        [SerializeField] private UnityEvent onDeactivate;
        [SerializeField] private UnityEvent onOptionHover;
        [SerializeField] private UnityEvent onOptionPick;

        /// <summary>
        /// Static, so IsShown can be read without a view reference. Null means no radial is open or
        /// fading.
        /// </summary>
        private static HUDRadialConfig _currentRadial;

        private HUDRadialConfig _cuiRadial;
        private HUDRadialConfig _specificRadial;
        private HUDRadialConfig _timescaleRadial;

        /// <summary>
        /// The fade value applied to the config and the D-pad image alpha. It moves toward
        /// _radialTargetLerp, which is 1 while open and 0 while closing.
        /// </summary>
        private float _radialLerp;
        private float _radialTargetLerp;

        /// <summary>
        /// Set when a radial closes; Update then turns the player's radial input off on the next
        /// frame instead of inside the close call.
        /// </summary>
        private bool _waitingToToggleInput;

        /// <summary>
        /// Direction used for selection, either the raw stick/D-pad input or a normalised mouse
        /// offset. _lastFullAngle keeps the last input with squared length above 0.3, which is what
        /// lets a D-pad release be recognised.
        /// </summary>
        private Vector2 _navigationAngle;
        private Vector2 _lastFullAngle;

        private static HUDRadialInstance _selectedInstance;

        private static string _tutorialForcedRadial;

        public static HUDRadialInstance SelectedInstance
            => _selectedInstance;

        public static bool IsShown
            => _currentRadial != null;

        private bool ArrowShouldBeActive
            => _selectedInstance != null;

        public bool DontInitialize
            => false;

        /// <summary>
        /// The setter raises OnRadialTutorial only when the value actually changes.
        /// </summary>
        public static string TutorialForcedRadial {
            get => _tutorialForcedRadial;
            set {
                if (value == _tutorialForcedRadial)
                    return;
                _tutorialForcedRadial = value;
                Events.UI.Radials.OnRadialTutorial.Invoke();
            }
        }

        /// <summary>
        /// True while a D-pad radial is open, so HUD D-pad navigation can stand aside. It is
        /// cleared when that radial starts closing.
        /// </summary>
        public static bool BlockHUDDpadNavigation { get; private set; }

        /// <summary>
        /// This view only ever sets the flag to true, once both the CUI and camera radials report
        /// every option visible.
        /// </summary>
        public static bool AllVisable { get; set; }

        /// <summary>
        /// Builds all three configs before subscribing, so every handler can assume they exist. The
        /// view then starts inactive until a radial opens.
        /// </summary>
        public void Initialize() {
            InitializeCUIRadial();
            InitializeSpecificRadial();
            InitializeTimescaleRadial();

            Events.UI.Radials.OnCUIRadial += this.ToggleCUIRadial;
            Events.UI.Radials.OnSpecificRadial += this.ToggleSpecificRadial;
            Events.UI.Radials.OnTimescaleRadial += this.ToggleTimescaleRadial;

            Events.UI.Radials.OnRadialNavigateGamepad += this.OnNavigateGamepad;

            Events.UI.Radials.OnForceRadialClose += this.ForceClose;

            Events.UI.Radials.OnRadialElementHidden += this.ChangeVisibilityOfRadialElement;
            Events.UI.Radials.OnRadialShortcut += this.OnShortcut;

            this.gameObject.SetActive(false);
            BlockHUDDpadNavigation = false;
        }

        private void OnDestroy() {
            Events.UI.Radials.OnCUIRadial -= this.ToggleCUIRadial;
            Events.UI.Radials.OnSpecificRadial -= this.ToggleSpecificRadial;
            Events.UI.Radials.OnTimescaleRadial -= this.ToggleTimescaleRadial;

            Events.UI.Radials.OnRadialNavigateGamepad -= this.OnNavigateGamepad;

            Events.UI.Radials.OnForceRadialClose -= this.ForceClose;

            Events.UI.Radials.OnRadialElementHidden -= this.ChangeVisibilityOfRadialElement;
            Events.UI.Radials.OnRadialShortcut -= this.OnShortcut;

            // The statics outlive this object, so they are reset here; otherwise a later view
            // would see a stale open radial or selection.
            _tutorialForcedRadial = "";
            _currentRadial = null;
            _selectedInstance = null;
        }

        /// <summary>
        /// Slash contexts such as "cui_trains/cui_order" combine a context and a sub-context, the
        /// same form HUDRadialPC splits when matching visibility names.
        /// </summary>
        private void InitializeCUIRadial() {
            var list = new System.Collections.Generic.List<HUDRadialInstance>();
            list.Add(SpawnInstance<HUDRadialInstanceCUI, string>(this.cuiElementPrefab, "cui_workers"));
            list.Add(SpawnInstance<HUDRadialInstanceCUI, string>(this.cuiElementPrefab, "cui_workers_list"));
            list.Add(SpawnInstance<HUDRadialInstanceCUI, string>(this.cuiElementPrefab, "cui_patients"));
            list.Add(SpawnInstance<HUDRadialInstanceCUI, string>(this.cuiElementPrefab, "cui_upgrades"));
            list.Add(SpawnInstance<HUDRadialInstanceCUI, string>(this.cuiElementPrefab, "cui_trains/cui_order"));
            list.Add(SpawnInstance<HUDRadialInstanceCUI, string>(this.cuiElementPrefab, "cui_trains/cui_personel"));
            list.Add(SpawnInstance<HUDRadialInstanceCUI, string>(this.cuiElementPrefab, "cui_trains/cui_trainSchedule"));
            list.Add(SpawnInstance<HUDRadialInstanceCUI, string>(this.cuiElementPrefab, "cui_warehouse"));
            list.Add(SpawnInstance<HUDRadialInstanceCUI, string>(this.cuiElementPrefab, "cui_cemetery"));
            list.Add(SpawnInstance<HUDRadialInstanceCUI, string>(this.cuiElementPrefab, "cui_kitchen"));
            _cuiRadial = new HUDRadialConfig(
                list.ToArray(),
                this.radius,
                cuiRadialTitle,
                false
            );

        }

        /// <summary>
        /// Three camera-state options followed by region indices 0 and 1, the same contexts the PC
        /// side menu uses.
        /// </summary>
        private void InitializeSpecificRadial() {
            var instances = new HUDRadialInstance[5];
            var main = SpawnInstance<HUDRadialInstanceCameraState, string>(this.cameraStateElementPrefab, "AdmissionInterior");
            var infirmary = SpawnInstance<HUDRadialInstanceCameraState, string>(this.cameraStateElementPrefab, "RehabInterior");
            var map = SpawnInstance<HUDRadialInstanceCameraState, string>(this.cameraStateElementPrefab, "GlobalMap");
            var firstRegion = SpawnInstance<HUDRadialInstanceCameraJump, int>(this.cameraJumpElementPrefab, 0);
            var secondRegion = SpawnInstance<HUDRadialInstanceCameraJump, int>(this.cameraJumpElementPrefab, 1);
            instances[0] = main;
            instances[1] = infirmary;
            instances[2] = map;
            instances[3] = firstRegion;
            instances[4] = secondRegion;
            _specificRadial = new HUDRadialConfig(instances, this.radius, cuiSpecificRadialTitle, false);
        }

        /// <summary>
        /// Contexts 0 to 3 cover faster, fastest, pause and normal. This is the only config built
        /// with true as its last argument.
        /// </summary>
        private void InitializeTimescaleRadial() {
            var instances = new HUDRadialInstance[4];
            for (int i = 0; i < instances.Length; i++) {
                instances[i] = SpawnInstance<HUDRadialInstanceTimescale, int>(this.timescaleElementPrefab, i);
            }
            _timescaleRadial = new HUDRadialConfig(instances, this.radius, cuiTimescaleRadialTitle, true);
        }

        /// <summary>
        /// Each option is parented under radialsParent with its local transform reset and left
        /// inactive. It is initialised with its context immediately, so its name, icon and
        /// visibility checks are ready before the radial is first enabled.
        /// </summary>
        private TRadial SpawnInstance<TRadial, TContext>(GameObject prefab, TContext context) where TRadial : HUDRadialInstance<TContext> {
            TRadial instance = Instantiate<GameObject>(prefab).GetComponent<TRadial>();
            instance.transform.SetParent(this.radialsParent);
            instance.transform.LocalReset();
            instance.gameObject.SetActive(false);
            instance.Initialize(context);
            return instance;
        }

        private void Update() {
            // The radial input is released here, one frame after ToggleRadialOff asked for it.
            if (_waitingToToggleInput) {
                _waitingToToggleInput = false;
                (PlayersManager.GetPlayerAgent(0) as PlayerHuman).ToggleRadialInput(false);
            }
            if (_currentRadial == null) return;
            //only fade if not exactly equal
            if (!Mathf.Approximately(this._radialTargetLerp, this._radialLerp)) {
                // MoveTowards never overshoots, so the fade settles at exactly 0 or 1, and the
                // Approximately checks above and below end the fade.
                this._radialLerp = Mathf.MoveTowards(this._radialLerp, this._radialTargetLerp, Time.unscaledDeltaTime / this.lerpSpeed);
                _currentRadial.SetLerp(this._radialLerp);
                this.dpadRadialImage.alpha = this._radialLerp;
            }
            //only select if radial fully faded in
            if (this._radialTargetLerp > 0.9f && this._radialLerp > 0.4f) {
                // A dead zone of squared length 0.2 (length about 0.45) clears the selection, so a
                // centred stick picks nothing.
                if (_navigationAngle.sqrMagnitude < 0.2f) {
                    SelectInstance(null);
                } else {
                    var instance = _currentRadial.FindInstanceAtAngle(this._navigationAngle);
                    SelectInstance(instance);
                }
                UpdateRadialSelectionVisuals();
            }
            //when radial fully faded out disable
            if (Mathf.Approximately(_radialLerp, 0)) {
                _currentRadial.Disable();
                _currentRadial = null;
                this.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// The CUI and camera radials open and close only with a gamepad. The timescale radial has
        /// no such check, but refuses to open over the building common view; closing is always let
        /// through.
        /// </summary>
        private void ToggleCUIRadial(bool state) {
            if (!PlayerAgentBase.GamepadInUse)
                return;
            if (state) {
                ToggleRadialOn(_cuiRadial);
            } else {
                ToggleRadialOff(_cuiRadial);
            }
        }

        private void ToggleSpecificRadial(bool state) {
            if (!PlayerAgentBase.GamepadInUse)
                return;
            if (state) {
                ToggleRadialOn(_specificRadial);
            } else {
                ToggleRadialOff(_specificRadial);
            }
        }

        private void ToggleTimescaleRadial(bool state) {
            if (state && HUDView.Current != null && HUDView.Current is HUDBuildingCommonView) {
                return;
            }
            if (state) {
                ToggleRadialOn(_timescaleRadial);
            } else {
                ToggleRadialOff(_timescaleRadial);
            }
        }

        /// <summary>
        /// rot = atan2(-x, y) in degrees measures the option's direction from straight up, so (0,1)
        /// gives 0 and (1,0) gives -90. With 4 options, step is 90, fill is 0.25 and the image is
        /// turned by rot + 45, while the arrow is sized (90, 45) * arrowScale.
        /// </summary>
        private void UpdateRadialSelectionVisuals() {
            if (_currentRadial.BestInstance == null) {
                if (this.selectionImage.gameObject.activeSelf) {
                    this.selectionImage.gameObject.SetActive(false);
                    this.selectionArrow.gameObject.SetActive(false);
                }
                return;
            }
            var rot = Mathf.Atan2(-_currentRadial.BestInstance.Angle.x, _currentRadial.BestInstance.Angle.y) * Mathf.Rad2Deg;
            var step = 360f / _currentRadial.Count;
            this.selectionImage.fillAmount = step / 360f;
            this.selectionImage.transform.localRotation = Quaternion.Euler(0, 0, rot + step / 2);
            this.selectionArrowRoot.localRotation = Quaternion.Euler(0, 0, rot);
            this.selectionArrow.sizeDelta = new Vector2(step, step / 2) * this.arrowScale;
        }

        /// <summary>
        /// Opening is refused while any radial is open or fading out, when this radial is hidden,
        /// while the tutorial blocks inputs, or when the current view or camera state blocks it.
        /// </summary>
        private void ToggleRadialOn(HUDRadialConfig radial) {
            if (_currentRadial != null)
                return;

            if (radial.IsHidden)
                return;

            if (TutorialManager.BlocksInputs)
                return;

            if (IsThisRadialBlocked(radial))
                return;

            if (_currentRadial != null) {
                _currentRadial.Disable();
            }
            _currentRadial = radial;
            // A D-pad radial takes over HUD D-pad navigation and shows the D-pad hint image, whose
            // alpha then follows the fade.
            BlockHUDDpadNavigation = radial.UsesDPad;
            this.dpadRadialImage.gameObject.SetActive(radial.UsesDPad);

            radial.Enable();
            this._radialTargetLerp = 1;
            this.gameObject.SetActive(true);
            this.title.text = radial.RadialTitle;
            this.selectionName.text = "";
            this.selectionInfo.text = "";

            // Both angles are reset, so a direction left over from an earlier radial cannot
            // preselect an option or count as a D-pad release.
            this._navigationAngle = Vector2.zero;
            this._lastFullAngle = Vector2.zero;

            UpdateRadialSelectionVisuals();
            (PlayersManager.GetPlayerAgent(0) as PlayerHuman).ToggleRadialInput(true);
            Base.Events.Generic.UI.OnFadeUIOn(this.gameObject);
            if (onActivate != null)
                onActivate.Invoke();
        }

        /// <summary>
        /// Only the open radial can be closed. The fade-out starts, and unless this radial is
        /// blocked now, the selected option is invoked and then deselected.
        /// </summary>
        private void ToggleRadialOff(HUDRadialConfig radial) {
            if (_currentRadial != radial)
                return;

            _radialTargetLerp = 0;
            BlockHUDDpadNavigation = false;

            this._waitingToToggleInput = true;

            if (!IsThisRadialBlocked(radial))
            if (_selectedInstance != null) {
                _selectedInstance.Invoke();
                SelectInstance(null);
                if (onOptionPick != null)
                        onOptionPick.Invoke();
            }
            Base.Events.Generic.UI.OnFadeUIOff(this.gameObject);
            if (onDeactivate != null)
                onDeactivate.Invoke();
        }

        /// <summary>
        /// A non-empty custom camera state blocks every radial. Without a current view nothing
        /// blocks; otherwise the view's D-pad or general flag decides, depending on the radial
        /// kind.
        /// </summary>
        private bool IsThisRadialBlocked(HUDRadialConfig radial) {
            if (!String.IsNullOrEmpty(RTSCamera.CurrentCustomState))
                return true;

            if (HUDView.Current == null)
                return false;
            
            if (radial.UsesDPad)
                return HUDView.Current.BlocksDPadRadials;
            return HUDView.Current.BlocksRadials;
        }

        /// <summary>
        /// This goes through ToggleRadialOff, so a selected option is still invoked on a forced
        /// close.
        /// </summary>
        private void ForceClose() {
            if (_currentRadial == null)
                return;
            this.ToggleRadialOff(_currentRadial);
        }

        /// <summary>
        /// The CUI radial is tried first and the camera radial only if CUI reports no match;
        /// timescale options are never hidden this way. A whole radial's hidden state changes only
        /// when its ShouldBeHidden differs from IsHidden.
        /// </summary>
        private void ChangeVisibilityOfRadialElement(string element, bool hide) {
            if (_cuiRadial.ChangeInstanceVisibility(element, hide)) {
                var shouldBeHidden = _cuiRadial.ShouldBeHidden;
                if (shouldBeHidden != _cuiRadial.IsHidden) {
                    ChangeVisibilityOfRadial("cui", shouldBeHidden);
                }
            } else if (_specificRadial.ChangeInstanceVisibility(element, hide)) {
                var shouldBeHidden = _specificRadial.ShouldBeHidden;
                if (shouldBeHidden != _specificRadial.IsHidden) {
                    ChangeVisibilityOfRadial("special", shouldBeHidden);
                }
            }
            if (_cuiRadial.AllVisable && _specificRadial.AllVisable) {
                AllVisable = true;
            }
        }

        /// <summary>
        /// "cui" and "special" are the only names handled, and they are passed unchanged to
        /// OnRadialHidden.
        /// </summary>
        private void ChangeVisibilityOfRadial(string radial, bool hide) {
            if (radial == "cui") {
                _cuiRadial.IsHidden = hide;
                Events.UI.Radials.OnRadialHidden.Invoke(radial, hide);
            }
            if (radial == "special") {
                _specificRadial.IsHidden = hide;
                Events.UI.Radials.OnRadialHidden.Invoke(radial, hide);
            }
            if (_cuiRadial.AllVisable && _specificRadial.AllVisable) {
                AllVisable = true;
            }
        }

        /// <summary>
        /// Choosing the same instance again is a no-op, so the hover event fires once per change.
        /// The title shows the radial title when nothing is selected, and the option's name and
        /// description otherwise.
        /// </summary>
        private void SelectInstance(HUDRadialInstance instance) {
            if (_selectedInstance == instance)
                return;
            if (_selectedInstance) {
                _selectedInstance.Deselect();
                _selectedInstance = null;
            }
            _selectedInstance = instance;
            if (_selectedInstance) {
                _selectedInstance.Select();
                if (onOptionHover != null)
                    onOptionHover.Invoke();
            }
            this.title.text = _selectedInstance == null ? _currentRadial.RadialTitle : "";
            this.selectionName.text = _selectedInstance == null ? "" : _selectedInstance.InfoName;
            this.selectionInfo.text = _selectedInstance == null ? "" : _selectedInstance.InfoDescription;
            this.selectionImage.gameObject.SetActive(ArrowShouldBeActive);
            this.selectionArrow.gameObject.SetActive(ArrowShouldBeActive);
        }

        /// <summary>
        /// Input is ignored unless a gamepad is in use, a radial is open and the input source
        /// (D-pad or stick) matches the radial. A D-pad release is input below 0.1 squared after a
        /// press recorded above 0.3. It closes the radial, and so invokes the selected option, only
        /// if the stored direction still points at it. The release returns before storing the
        /// near-zero input, so the last direction stays selected.
        /// </summary>
        private void OnNavigateGamepad(Vector2 input, bool dPad) {
            if (!PlayerAgentBase.GamepadInUse)
                return;
            if (_currentRadial == null)
                return;
            if (_currentRadial.UsesDPad != dPad)
                return;
            if (dPad && input.sqrMagnitude < 0.1f && this._lastFullAngle.sqrMagnitude > 0.25f) {
                if (_currentRadial.FindInstanceAtAngle(this._navigationAngle) == _selectedInstance) {
                    ToggleRadialOff(_currentRadial);
                }
                return;
            }
            if (input.sqrMagnitude > 0.3f)
                this._lastFullAngle = input;
            this._navigationAngle = input;
        }

        private void OnShortcut(string shortcut) {
        }

        private void OnNavigateMouse(Vector2 position) {
            if (PlayerAgentBase.GamepadInUse)
                return;
            position -= new Vector2(Screen.width, Screen.height) / 2;
            if (position.sqrMagnitude < 100 * 100) {
                this._navigationAngle = Vector2.zero;
                return;
            }
            this._navigationAngle = position.normalized;
        }
    }
}
