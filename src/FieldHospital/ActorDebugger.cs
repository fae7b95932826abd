/*
 * Draws per-actor debug overlays with immediate-mode GUI, showing either behaviour labels or
 * health and energy bars depending on the shared static state. Each OnGUI pass lazily builds
 * styles and one-pixel textures and reads the mouse position. For every actor in the player's
 * collection it then builds a screen rect, pushes that rect away from the cursor, skips it if it
 * is off screen, and draws the chosen view. Behaviour rows stack upward from the actor's rect.
 * Private behaviour members are reached through reflection, both to read the behaviour stack and
 * to force a part to complete. The player component is fetched in Awake, so it must sit on the
 * same GameObject.
 */
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.InputSystem;

namespace FieldHospital
{
    public class ActorDebugger : MonoBehaviour
    {
        /// <summary>
        /// Radius in GUI pixels within which CreateRectForActor pushes a label away from the
        /// cursor.
        /// </summary>
        private const float MOUSE_POS_PUSH_DISTANCE = 150;

        /// <summary>
        /// The static toggles and state are shared by every debugger instance, and the state None
        /// turns all drawing off.
        /// </summary>
        public static bool BEHAVIOURS_showIdle;
        public static bool BEHAVIOURS_allowSkip;
        public bool BEHAVIOURS_showParts = false;
        public bool BEHAVIOURS_showStack = false;
        public static DebugState state;

        private PlayerGameAgent _player;

        private GUIStyle behaviourNameStyle;
        private GUIStyle behaviourPartStyle;
        private GUIStyle additionalInfoStyle;
        private GUIStyle progressBarLabelStyle;
        private Vector2 _currentMousePos;
        private Texture2D hpTexture;
        private Texture2D epTexture;
        private Texture2D mpTexture;
        private Texture2D emptyTexture;

        private void Awake()
        {
            _player = GetComponent<PlayerGameAgent>();
        }

        private void OnGUI()
        {
            // Styles are built before the None check, so they exist from the first GUI pass on.
            InitializeStylesIfNeeded();
            if (state == DebugState.None)
            {
                return;
            }
            if (Mouse.current != null)
            {
                // The Input System reports the mouse with its origin at the bottom left, while GUI
                // uses the top left, so y is flipped: on a 1080-pixel screen, mouse y 1000 becomes
                // 80. With no mouse, the last position is kept.
                _currentMousePos = Mouse.current.position.ReadValue();
                _currentMousePos.y = Screen.height - _currentMousePos.y;
            }
            foreach (var actors in _player.Actors.GetAllActors())
            {
                switch (state)
                {
                    case DebugState.Behaviours:
                        ShowBehaviourLabel(actors);
                        break;
                    case DebugState.Stats:
                        ShowStatsLabel(actors);
                        break;
                }
            }
        }

        private void ShowBehaviourLabel(Actor actor)
        {

            var rect = CreateRectForActor(actor);
            if (IsOutsideOfScreen(rect))
            {
                return;
            }

            // An idle actor gets at most an "Idle" label, and its stack rows and behaviour debug
            // GUI are skipped.
            if (actor.IsIdle)
            {
                if (BEHAVIOURS_showIdle)
                {
                    GUI.Label(rect, "Idle", behaviourNameStyle);
                }
                return;
            }

            var actorBehaviour = actor.CurrentBehaviour;
            GUI.Label(rect, actorBehaviour.Type.ToString(), behaviourNameStyle);
            if (BEHAVIOURS_showParts)
            {
                // The skip button appears only when at least one part follows the current one.
                // With PartsCount 3 and CurrentPart 1, 3 > 2 shows it; with CurrentPart 2 it is
                // hidden. The button is square, sized to the rect height and placed just right of
                // the label.
                if (BEHAVIOURS_allowSkip && actorBehaviour.PartsCount > actorBehaviour.CurrentPart + 1)
                {
                    Rect skipTimeButton = new Rect(rect);
                    skipTimeButton.x += skipTimeButton.width;
                    skipTimeButton.width = skipTimeButton.height;
                    if (GUI.Button(skipTimeButton, ">>"))
                    {
                        SkipPart(actor.CurrentBehaviour);
                    }
                }


                // Part rows are 26 pixels high and stack upward above the name label, and each row
                // moves the rect up by its height.
                rect.height = 26;
                rect.y -= rect.height;
                GUI.Label(rect, actorBehaviour.CurrentPartName, behaviourPartStyle);


                string debugInfo = actorBehaviour.GetAdditionalDebugInfo(actor);
                if (!string.IsNullOrEmpty(debugInfo))
                {
                    rect.y -= rect.height;
                    GUI.Label(rect, debugInfo, additionalInfoStyle);
                }
            }

            // The private _behaviours field of Actor is read by reflection, so renaming that field
            // makes GetField return null and this line throw.
            var behaviourStack = ((Stack<AIBehaviour>)typeof(Actor).GetField("_behaviours", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(actor));
            if (BEHAVIOURS_showStack)
            {
                foreach (var stackBehaviour in behaviourStack)
                {
                    // The current behaviour was already drawn above, so it is left out of the
                    // stack listing.
                    if (stackBehaviour == actor.CurrentBehaviour)
                    {
                        continue;
                    }
                    rect.y -= rect.height;
                    GUI.Label(rect, stackBehaviour.Type.ToString(), behaviourNameStyle);
                    if (BEHAVIOURS_showParts)
                    {
                        rect.y -= rect.height;
                        GUI.Label(rect, stackBehaviour.CurrentPartName, behaviourPartStyle);
                    }
                }
            }

            // The behaviour's own debug GUI is drawn only for an actor that its IsMainActor check
            // accepts.
            if (actor.CurrentBehaviour.IsMainActor(actor))
            {
                actor.CurrentBehaviour.OnDebugGUI();
            }
        }

        private void ShowStatsLabel(Actor actor)
        {
            var rect = CreateRectForActor(actor);
            if (IsOutsideOfScreen(rect))
            {
                return;
            }

            // The `if (human)` test uses Unity's object-to-bool conversion, which is false when
            // the cast gives null. Humans get a 20-pixel health bar with an energy bar directly
            // beneath, while other actors fill the whole 30-pixel rect with health.
            var human = actor as ActorHuman;
            if (human)
            {
                rect.height = 20;
            }
            DrawProgressBar(rect, actor.HealthPercentage, hpTexture);
            if (human)
            {
                rect.y += rect.height;
                DrawProgressBar(rect, human.EnergyPercentage, epTexture);
            }
        }

        /// <summary>
        /// WorldToScreenPoint gives pixels with the origin at the bottom left. Subtracting 60
        /// before the flip places building labels 60 pixels lower on screen than the projected
        /// point.
        /// </summary>
        private Vector2 PosOnScreen(Actor actor)
        {
            var pos = (Vector2)Base.RTSCamera.GameCamera.WorldToScreenPoint(actor.transform.position);
            if (actor is ActorBuilding)
            {
                pos.y -= 60;
            }
            pos.y = Screen.height - pos.y;
            return pos;
        }

        private Rect CreateRectForActor(Actor actor)
        {
            // The rect is 160 wide and 60 high for behaviours or 30 for stats, centred on the
            // actor's screen point.
            var height = state == DebugState.Behaviours ? 60 : 30;
            Rect rect = new Rect(PosOnScreen(actor), new Vector2(160, height));
            rect.x -= rect.size.x / 2;
            rect.y -= rect.size.y / 2;

            // The push shrinks with distance: percentage = 1 - sqrt(d / 150). At d = 37.5,
            // sqrt(0.25) = 0.5, so the rect moves 75 pixels away from the cursor; at d = 150 it
            // does not move. At d = 0 the normalized direction is zero, so there is no push.
            var dir = rect.center - _currentMousePos;
            float distance = dir.magnitude;
            if (distance <= MOUSE_POS_PUSH_DISTANCE)
            {
                var percentage = 1 - Mathf.Sqrt(distance / MOUSE_POS_PUSH_DISTANCE);
                dir = dir.normalized;
                var offset = dir * percentage * MOUSE_POS_PUSH_DISTANCE;
                // A positive y would move the label down in GUI space, so that part is zeroed and
                // labels only slide sideways or up.
                if (offset.y > 0)
                {
                    offset.y = 0;
                }
                rect.position += offset;
            }

            return rect;
        }

        /// <summary>
        /// The fill width is width * progress, and the background starts where the fill ends with
        /// width * (1 - progress). For a 160-wide rect at 0.25, the fill is 40 wide and the
        /// background starts at x + 40 with width 120.
        /// </summary>
        private void SplitRectForProgressBar(Rect rect, float progress, out Rect fillRect, out Rect bgRect)
        {
            fillRect = new Rect(rect);
            bgRect = new Rect(rect);
            fillRect.width *= progress;
            bgRect.x += fillRect.width;
            bgRect.width *= 1 - progress;
        }

        private void DrawProgressBar(Rect rect, float progress, Texture2D fillTexture)
        {
            SplitRectForProgressBar(rect, progress, out var fillRect, out var bgRect);
            GUI.DrawTexture(fillRect, fillTexture);
            GUI.DrawTexture(bgRect, emptyTexture);
            // The "0.00%" format multiplies by 100, so 0.25 prints as "25.00%".
            GUI.Label(rect, progress.ToString("0.00%"), progressBarLabelStyle);
        }

        /// <summary>
        /// A rect counts as outside only when it lies completely past an edge, so partly visible
        /// labels are still drawn.
        /// </summary>
        private bool IsOutsideOfScreen(Rect rect)
        {
            return rect.position.x + rect.width < 0 || rect.position.y + rect.height < 0
                || rect.position.x > Screen.width || rect.position.y > Screen.height;
        }

        private void InitializeStylesIfNeeded()
        {
            // behaviourNameStyle serves as the marker that the whole set of styles and textures
            // has been built.
            if (behaviourNameStyle!=null)
            {
                return;
            }
            behaviourNameStyle = new GUIStyle(GUI.skin.box);
            behaviourNameStyle.fontSize = 18;
            behaviourNameStyle.normal.textColor = new Color(0, 1, 0);
            behaviourNameStyle.alignment = TextAnchor.MiddleCenter;

            behaviourPartStyle = new GUIStyle(behaviourNameStyle);
            behaviourPartStyle.fontSize = 14;
            behaviourPartStyle.normal.textColor = new Color(1, 0, 1);

            additionalInfoStyle = new GUIStyle(behaviourPartStyle);
            additionalInfoStyle.normal.textColor = new Color(1, 1, 0);

            progressBarLabelStyle = new GUIStyle(GUI.skin.label);
            progressBarLabelStyle.alignment = TextAnchor.MiddleCenter;
            progressBarLabelStyle.normal.textColor = Color.black;
            progressBarLabelStyle.fontSize = 22;

            // One-pixel textures are stretched by GUI.DrawTexture to fill bars with a solid
            // colour.
            hpTexture = new Texture2D(1, 1);
            hpTexture.SetPixel(0, 0, Color.red);
            hpTexture.Apply();
            epTexture = new Texture2D(1, 1);
            epTexture.SetPixel(0, 0, Color.yellow);
            epTexture.Apply();
            mpTexture = new Texture2D(1, 1);
            mpTexture.SetPixel(0, 0, Color.blue);
            mpTexture.Apply();
            emptyTexture = new Texture2D(1, 1);
            emptyTexture.SetPixel(0, 0, Color.gray);
            emptyTexture.Apply();           
        }

        /// <summary>
        /// Calls the private parameterless ProcessPartCompletion on the behaviour through
        /// reflection to advance it past its current part.
        /// </summary>
        private void SkipPart(AIBehaviour behaviour)
        {
            var method = typeof(AIBehaviour).GetMethod("ProcessPartCompletion", BindingFlags.NonPublic | BindingFlags.Instance);
            method.Invoke(behaviour, null);
        }

        public enum DebugState
        {
            None, Behaviours, Stats
        }
    }
}
