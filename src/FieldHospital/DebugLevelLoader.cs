/*
 * Lists each ScriptableParentNode asset found under the Resources "Levels" folder as a grid of
 * large IMGUI buttons, and a click stores that name in TempData under "LevelToLoad" before loading
 * a scene. Awake collects the names once; OnGUI redraws the label and buttons every GUI pass and
 * builds its two size-24 styles on the first pass, since GUI.skin may only be read inside OnGUI.
 */
using UnityEngine;
using System.Linq;
using FSM;
using Base;

namespace FieldHospital
{
    public class DebugLevelLoader : MonoBehaviour
    {
        GUIStyle buttonStyle, textStyle;
        string[] levels;
        void Awake()
        {
            var nodes = Resources.LoadAll("Levels", typeof(ScriptableParentNode));
            levels = nodes.Select(node => node.name).ToArray();
        }

        void OnGUI()
        {
            if (buttonStyle == null)
            {
                textStyle = new GUIStyle(GUI.skin.label)
                {
                    fontSize = 24
                };

                buttonStyle = new GUIStyle(GUI.skin.button)
                {
                    fontSize = 24
                };
            }

            GUI.Label(new Rect(50, 50, Screen.width - 100, 100), "Chose a level to be loaded:", textStyle);

            // Each button is 260 wide plus a 25 gap, so x steps by 285 per button starting from
            // 50.
            Rect buttonRect = new Rect(50, 200, 260, 100);
            foreach (string level in levels)
            {
                if (GUI.Button(buttonRect, level, buttonStyle)) LoadLevel(level);

                buttonRect.x += buttonRect.width + 25;

                // Wraps when the next button would pass the right margin; at Screen.width 1000, x
                // goes 50, 335, 620, then 905 > 665 resets x to 50 and moves down 140, giving
                // three buttons per row.
                if (buttonRect.x > Screen.width - buttonRect.width - 75)
                {
                    buttonRect.x = 50;
                    buttonRect.y += 140;
                }
            }
        }

        void LoadLevel(string level)
        {
            TempData.SetString("LevelToLoad", level);
            // "Tutorial" gets its own scene, while every other level shares the main scene, so the
            // chosen name only travels through TempData.
            SceneLoader.LoadScene(level == "Tutorial" ? "war_hospital_tutorial" : "Field_Hospital_Main_Scene");
        }
    }
}
