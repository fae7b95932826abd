/*
 * Volume parameter holding a DebugViews value, so the view can be set and overridden in a volume
 * profile.
 */
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;

[System.Serializable]
public sealed class DebugViewModeParameter : VolumeParameter<DebugViews>
{
    public DebugViewModeParameter(DebugViews value, bool overrideState = false) : base(value, overrideState) { }
}
