/*
 * Declares contracts that other game types implement and that callers use without knowing the
 * concrete type: tooltip text, selection and hover, HUD icon placement and look, cutscene cameras,
 * navigation movement, tutorial markers, trait views, resource slider levels, HUD controls, actor
 * lists and HUD initialisation. No behaviour lives here; every member is abstract, and the Unity
 * types in the signatures come from UnityEngine and UnityEngine.UI.
 */
using Base;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Declared outside the FieldHospital namespace, so code uses it without importing that namespace.
/// </summary>
public interface ICustomTooltip
{
    string GetTooltipTitle();
    string GetTooltipDescription();
    int GetTooltipTime();
}

namespace FieldHospital
{
    public interface ISelectable
    {
        Selection Selection { get; }
        int SelectionPriority { get; }
        bool AllowSubselection { get; }
        bool AllowSelectionOverride { get; }
        bool AllowGamepadHover { get; }
        bool OnlyHover { get; }
        void OnSelect();
        void OnDeselect();
        void OnHover();
        void OnDehover();
    }

    public interface IIconTarget
    {
        Transform IconPosition { get; }
        Vector3 IconOffset { get; }
    }

    /// <summary>
    /// Extends IIconTarget, so every HUD icon source also supplies the Transform and offset the
    /// icon is placed from, beside its pool, parent id, scale, tint and sprite.
    /// </summary>
    public interface IHUDIcon : IIconTarget
    {
        string IconPool { get; }
        int IconParentId { get; }
        float IconScale { get; }
        Color IconTint { get; }
        Sprite IconSprite { get; }
    }

    public interface ICutsceneCameraContainer
    {
        CutsceneCamera CutsceneCamera { get; }
    }

    // Actor and DummyActor declare it; no caller goes through the interface, so it names no members.
    public interface IReplacableModel
    {
    }

    // ActorHuman and POINest declare it; no caller goes through the interface, so it names no members.
    public interface ILineOfSight
    {
    }

    public interface INavAgent
    {
        float MaxSpeed { get; }
        int AreaMask { get; }
        float Radius { get; }
        float SpeedAnimationLerp { get; }
        bool MovementToggled { get; }
        float SplineProgress { get; }
        float SplineLerp { get; }
        float CurrentSpeed { get; }
        bool MovingBySpline { get; }
        string CurrentSplineName { get; }
        float CurrentSplineSpeed { get; }
        float CurrentSplineTarget { get; }
        bool PathPending { get; }
        bool MovementPaused { get; }
        /// <summary>
        /// The only settable member here; every other member is read-only or a method.
        /// </summary>
        float MovingOffsetX { get; set; }
        void Warp(Vector3 position);
        void LookAt(Vector3 pos);
        void StopMoving();
        void PauseMoving();
        void ResumeMoving();
        void MoveTo(Vector3 point, float margin = 0);
        /// <summary>
        /// Every argument after the spline is optional, and startPoint defaults to Vector3.zero.
        /// </summary>
        void MoveBySpline(BezierSpline spline, float endPoint = 0, float startProgress = 0, Vector3 startPoint = default, float startSpeed = 0);
        void ToggleMovement(bool state, bool tryWarp = false);
        void SetBaseMovementSpeed(float speed);
        void SetMovementSpeed(float modifier);
        /// <summary>
        /// The position is passed by ref, so an implementation can write the sampled point back
        /// into the caller's variable.
        /// </summary>
        void SamplePosition(ref Vector3 pos, float margin);
        void KillActor();
        void Update();
        BezierSpline GetCurrentSpline();
    }

    public interface ITutorialMarkable
    {
        string Marker { get; }
        int ChildIndex { get; }
        GameObject Parent { get; }
    }

    public interface IActorTraitView
    {
        void OnToggleTraitDetails(HUDActorTrait trait, bool toggle);
    }

    public interface IResourceSliderHelper
    {
        void Low(Image image);
        void Medium(Image image);
        void High(Image image);
    }

    public interface IHUDControl
    {
        RectTransform ControlPos { get; }
        float ControlScale { get; }
        bool DontUseControl { get; }
    }

    public interface IActorProvider<T>
    {
        /// <summary>
        /// Takes a List&lt;T&gt; from the caller instead of returning one; the full namespace is
        /// spelled out because the file has no using for it.
        /// </summary>
        void Populate(System.Collections.Generic.List<T> actors);
    }

    public interface IHUDInitializable
    {
        bool DontInitialize { get; }
        void Initialize();
    }
}
