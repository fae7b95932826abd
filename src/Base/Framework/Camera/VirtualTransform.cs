/*
 * Does Transform-style maths on a plain object, so a camera state can hold a world pose without a
 * scene object. World position and rotation are worked out through the parent chain on every read.
 * Writes are converted back into local values.
 */
using UnityEngine;

/// <summary>A transform without a GameObject: local position, rotation and scale under an optional parent.</summary>
public class VirtualTransform
{
    public Vector3 localPosition;

    public Quaternion localRotation;

    public Vector3 localScale;

    public VirtualTransform parent;

    public VirtualTransform(Vector3 position, Quaternion rotation, Vector3 scale, VirtualTransform parent)
    {
        localPosition = position;
        localRotation = rotation;
        localScale = scale;
        this.parent = parent;
    }

    public Vector3 position
    {
        get => parent == null ? localPosition : parent.TransformPoint(localPosition);
        set => localPosition = parent == null ? value : parent.InverseTransformPoint(value);
    }

    public Quaternion rotation
    {
        get => parent == null ? localRotation : parent.rotation * localRotation;
        set => localRotation = parent == null ? value : Quaternion.Inverse(parent.rotation) * value;
    }

    public Vector3 TransformPoint(Vector3 point)
    {
        // Applies scale, then rotation, then offset before handing the result to the parent. A
        // point (1, 0, 0) with scale 2 and no rotation lands at localPosition + (2, 0, 0).
        var local = localPosition + localRotation * Vector3.Scale(point, localScale);
        return parent == null ? local : parent.TransformPoint(local);
    }

    public Vector3 InverseTransformPoint(Vector3 point)
    {
        var local = Quaternion.Inverse(localRotation) * ((parent == null ? point : parent.InverseTransformPoint(point)) - localPosition);
        return new Vector3(local.x / localScale.x, local.y / localScale.y, local.z / localScale.z);
    }
}
