/*
 * Drives the colors of an Outlinable for one unit: back and front outline plus their fills, all
 * derived from a base color. Setup and the force and remove methods change the base color and
 * recolor at once. StartEffect runs a coroutine that recolors on a fixed tick, measured in
 * unscaled time, until the effect ends. Every color change goes through EvaluateColor and then
 * UpdateOutlineColor.
 */
using Base;
using Base.Events;
using EPOOutline;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;

namespace FieldHospital
{
    public class UnitOutline : MonoBehaviour
    {
        /// <summary>
        /// Wait between effect updates: one sixtieth of a second.
        /// </summary>
        private static readonly float RatePerSecound = 1.0f / 60.0f;

        private static readonly int SHADER_PublicColor = Shader.PropertyToID("_PublicColor");

        private static readonly Color BackFillTint = new Color(1, 1, 1, 0.02f);
        private static readonly Color FrontFillTint = new Color(1, 1, 1, 0);
        private static readonly Color FrontTint = new Color(0.25f, 0.25f, 0.25f, 1);

        [SerializeField, ColorUsage(true, true)] private Color baseColor = Color.blue;

        private Color originalColor;

        public enum Effects
        {
            None,
            Blink
        }

        private Effects effect;
        private Color effectColor;
        float effectAlpha;
        private Color effectColorFill;
        private float effectTime;

        private float effectDuration;
        private float effectSpeed;
        public Outlinable outlinable;

        private Coroutine UpdateEffectTask;

        private Color outlineColor;
        private Color fillBackColor;
        private Color fillColor;

        public bool Toggled { get => outlinable.enabled; set => outlinable.enabled = value; }
        private void Start()
        {
            // The serialized color is remembered so RemovedForcedOutline can return to it after
            // ForceOutline.
            originalColor = baseColor;
            Setup(baseColor);
        }

        public void Setup(Color color)
        {
            baseColor = color;
            UpdateOutlineColor();
        }

        public void ForceOutline(Color color)
        {
            Setup(color);
        }

        public void RemovedForcedOutline()
        {
            Setup(originalColor);
        }

        public void StartEffect(Effects effect, Color color, float fill, float speed, float duration)
        {
            this.effect = effect;
            effectColor = color;
            // The given alpha becomes the blink's lowest blend amount while the outline itself
            // stays opaque. The fill argument sets the alpha of the fill color.
            effectAlpha = effectColor.a;
            effectColor.a = 1;
            effectColorFill = color;
            effectColorFill.a = fill;
            effectTime = 0;
            effectSpeed = speed;
            effectDuration = duration;
            // Calling again while an effect runs only replaces the parameters and restarts
            // effectTime at 0; the running coroutine picks up the changes.
            StartEffectTask();
        }

        private void StartEffectTask()
        {
            if (effect == Effects.None)
            {
                // Effects.None stops a running coroutine and restores the base colors.
                if (UpdateEffectTask != null)
                {
                    StopCoroutine(UpdateEffectTask);
                    UpdateEffectTask = null;
                    UpdateOutlineColor();
                }
            }
            else if (UpdateEffectTask == null)
            {
                UpdateEffectTask = StartCoroutine(UpdateEffect());
            }
        }

        IEnumerator UpdateEffect()
        {
            float lastTime = Time.unscaledTime;
            while (effect != Effects.None)
            {
                float now = Time.unscaledTime;
                // Uses unscaled time, so effect time advances independently of the time scale.
                effectTime += now - lastTime;
                lastTime = now;
                // A duration of 0 or less makes the effect run until StartEffect is called with
                // None.
                if (effectDuration > 0 && effectTime >= effectDuration)
                {
                    effect = Effects.None;
                }
                UpdateOutlineColor();
                yield return new WaitForSeconds(RatePerSecound);
            }
            UpdateEffectTask = null;
        }


        void EvaluateColor()
        {
            float t = effectTime * effectSpeed;

            switch (effect)
            {
                case Effects.None:
                    outlineColor = baseColor;
                    fillBackColor = baseColor * BackFillTint;
                    fillColor = baseColor * FrontFillTint;
                    break;
                case Effects.Blink:
                    // f swings between effectAlpha and 1 as a sine of effectTime times speed. With
                    // speed 1 it reaches 1 at 0.5 s and effectAlpha at 1.5 s, a 2-second period.
                    float f = Mathf.Lerp(effectAlpha, 1, Mathf.Sin(t * Mathf.PI) * 0.5f + 0.5f);
                    outlineColor = Color.Lerp(baseColor, effectColor, f);
                    fillBackColor = Color.Lerp(baseColor * BackFillTint, effectColorFill, f);
                    fillColor = Color.Lerp(baseColor * FrontFillTint, effectColorFill, f);
                    break;
            }
        }

        void UpdateOutlineColor()
        {
            EvaluateColor();

            outlinable.BackParameters.Color = outlineColor;
            outlinable.BackParameters.FillPass.SetColor(SHADER_PublicColor, fillBackColor);
            // The front outline uses the same color with RGB scaled to a quarter.
            outlinable.FrontParameters.Color = outlineColor * FrontTint;
            outlinable.FrontParameters.FillPass.SetColor(SHADER_PublicColor, fillColor);
        }
    }
}
