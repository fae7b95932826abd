/*
 * Fades a volume's weight toward a target set by global desaturate events: the on event targets
 * full weight and moves the shared desaturation point, the off event targets zero. The fade runs
 * in LateUpdate on unscaled time, so it goes on while the time scale is zero, and also in the
 * editor.
 */
using UnityEngine;
using UnityEngine.Rendering;

[ExecuteAlways]
public class DesaturateOutsideControler : MonoBehaviour
{
    private float targetWeight;
    public Volume desaturateVolume;
    public float changeOpacitySpeed = 2f;

    /// <summary>
    /// Subscriptions mirror OnDisable, so a disabled controller stops reacting to the events.
    /// </summary>
    private void OnEnable() {
        Base.Events.Generic.Visual.OnDesaturateViewOn += OnDesaturateON;
        Base.Events.Generic.Visual.OnDesaturateViewOff += OnDesaturateOFF;
    }

    private void OnDisable() {
        Base.Events.Generic.Visual.OnDesaturateViewOn -= OnDesaturateON;
        Base.Events.Generic.Visual.OnDesaturateViewOff -= OnDesaturateOFF;
    }

    private void LateUpdate() {
        if(targetWeight != desaturateVolume.weight) {
            if(targetWeight > desaturateVolume.weight) {
                // Steps changeOpacitySpeed per second and stops at targetWeight; speed 2 at 60 fps
                // moves about 0.033 per frame, a full fade in half a second.
                desaturateVolume.weight = Mathf.Clamp(desaturateVolume.weight + Time.unscaledDeltaTime * changeOpacitySpeed, 0f, targetWeight);
            } else {
                desaturateVolume.weight = Mathf.Clamp(desaturateVolume.weight - Time.unscaledDeltaTime * changeOpacitySpeed, targetWeight, 1f);
            }
        }
    }

    public void SetPoint(Vector3 position, float radius) {
        DesaturateOutside.SetPoint(position, radius);
    }

    public void SetOpacity(float opacity) {
        // Clamped to 0..1, the range a volume weight takes.
        targetWeight = Mathf.Clamp01(opacity);
    }

    void OnDesaturateON(Vector3 pos, float radius) {
        SetOpacity(1f);
        SetPoint(pos, radius);
    }

    void OnDesaturateOFF() {
        SetOpacity(0f);
    }
}
