/*
 * Turns the mouse position into a camera target input in the range -1..1 on each axis, unless an
 * initial target movement is still running.
 */
using Base;
using UnityEngine;
using System;

namespace Base
{
    [Serializable]
    public class GlobalMapFirstPersonStatic : CameraFirstPersonStatic
    {
        public override void OnMousePos(Vector2 mousePos)
        {
            base.OnMousePos(mousePos);

            if (InitialTargetMovement > 0)
                return;
            
            // Maps pixels to -1..1 with y flipped; a mouse at the top edge (y = Screen.height)
            // gives y = -1.
            LastTargetInput = new Vector2((mousePos.x / Screen.width) * 2 - 1, (1 - (mousePos.y / Screen.height)) * 2 - 1);
            // Horizontal is doubled before clamping, so the outer quarter of the screen on each
            // side already reaches ±1.
            LastTargetInput.x = Mathf.Clamp(LastTargetInput.x * 2, -1, 1);
            LastTargetInput.y = Mathf.Clamp(LastTargetInput.y, -1, 1);
        }
    }

}
