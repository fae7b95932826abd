/*
 * Represents a path made of cubic Bezier parts whose endpoints also carry a width, so points can
 * be taken across the path as well as along it. Distances along it are arc lengths: each part
 * keeps a 100-entry table of accumulated length, and lookups walk the parts, subtracting their
 * lengths until the distance falls inside one. Local points become world points by adding only the
 * transform's position. It also keeps a list of actors on the path, used to test whether a
 * progress point is free and where a newly added actor should stop.
 */
using Base;
using System;
using System.Collections.Generic;
using UnityEngine;

#nullable disable
namespace FieldHospital;

public sealed class BezierSpline4PointWide : BezierSpline
{
  [SerializeField]
  [HideInInspector]
  private BezierSpline4PointWide.BezierPartWide[] parts;
  [SerializeField]
  [HideInInspector]
  private List<ActorMovable> actors;

  public bool IsFreeAt(float progressPoint)
  {
    for (int index = 0; index < this.actors.Count; ++index)
    {
      float splineProgress = this.actors[index].SplineProgress;
      double physicalSize = (double) this.actors[index].PhysicalSize;
      // A point is taken if it lies within twice an actor's physical size of that actor's
      // progress; an actor at 10 with size 1.5 blocks everything strictly between 7 and 13.
      if ((double) Mathf.Abs(progressPoint - splineProgress) < physicalSize * 2.0)
        return false;
    }
    return true;
  }

  public float GetEndPointForNewActor()
  {
    float endOfSpline = this.GetTotalLength();
    for (int index = 0; index < this.actors.Count; ++index)
      endOfSpline -= this.actors[index].PhysicalSize * 2f;
    return endOfSpline;
  }

  public void AddActor(ActorMovable actor) => this.actors.Add(actor);

  public void RemoveActor(ActorMovable actor) => this.actors.Remove(actor);

  public override float GetTotalLength()
  {
    // During play a positive length is cached; in the editor it is recomputed on every call.
    if (Application.isPlaying && (double) this._totalLength > 0.0)
      return this._totalLength;
    this._totalLength = 0.0f;
    if (this.parts == null)
      return 0.0f;
    for (int index = 0; index < this.parts.Length; ++index)
      this._totalLength += this.parts[index].length;
    return this._totalLength;
  }

  public Vector5 GetNextPartEnd(float distance, out float remainingDistance, out bool finished)
  {
    for (int index = 0; index < this.parts.Length; ++index)
    {
      if ((double) distance <= (double) this.parts[index].length)
      {
        float fraction = distance / this.parts[index].length;
        // Remaining covers the rest of this part plus only the next part: parts of 10 and 20 at
        // distance 4 give 6 + 20 = 26.
        remainingDistance = (1f - fraction) * this.parts[index].length;
        if (index < this.parts.Length - 1)
          remainingDistance += this.parts[index + 1].length;
        // Finished holds only on the last part within 0.01 of its end; distances past the total
        // fall through to the last end and count as finished.
        finished = index == this.parts.Length - 1 && (double) remainingDistance <= 0.0099999997764825821;
        return this.parts[index].end;
      }
      distance -= this.parts[index].length;
    }
    remainingDistance = 0.0f;
    finished = true;
    return this.parts[this.parts.Length - 1].end;
  }

  public override Vector3 GetPoint(float distance)
  {
    return this.transform.position + this.GetPointInner(distance);
  }

  public Vector3 GetPoint(float distance, float width)
  {
    Vector3 position = this.transform.position;
    Vector3 pointInner = this.GetPointInner(distance, width);
    return position + pointInner;
  }

  public Vector3 GetPointInner(float distance)
  {
    for (int index = 0; index < this.parts.Length; ++index)
    {
      if ((double) distance <= (double) this.parts[index].length)
        return (Vector3) this.parts[index].GetPoint(distance);
      distance -= this.parts[index].length;
    }
    // Distances past the end clamp to the last endpoint.
    return (Vector3) this.parts[this.parts.Length - 1].end;
  }

  public Vector3 GetPointInner(float distance, float width)
  {
    for (int index = 0; index < this.parts.Length; ++index)
    {
      if ((double) distance <= (double) this.parts[index].length)
        return (Vector3) this.parts[index].GetPoint(distance, width);
      distance -= this.parts[index].length;
    }
    // Past the end, the width-offset point at the last part's full length is returned.
    return (Vector3) this.parts[this.parts.Length - 1].GetPoint(this.parts[this.parts.Length - 1].length, width);
  }

  public override Vector3 GetStart() => this.transform.position + (Vector3) this.parts[0].start;

  public override Vector3 GetEnding()
  {
    return this.transform.position + (Vector3) this.parts[this.parts.Length - 1].end;
  }

  public override Vector3 FindClosestPoint(Vector3 reference, out float distance)
  {
    return this.FindClosestPoint(reference, out distance, 0.0f);
  }

  public Vector3 FindClosestPoint(Vector3 reference, out float distance, float width)
  {
    distance = 0.0f;
    // With no parts, the transform position comes back and distance stays 0.
    if (this.parts.Length == 0)
      return this.transform.position;
    int closestPart = 0;
    // Narrows the search to the part whose parameter midpoint is nearest the reference.
    float closestPartSqrDist = Vector3.SqrMagnitude(reference - (this.parts[0].middle + this.transform.position));
    float partSqrDist;
    for (int partIndex = 1; partIndex < this.parts.Length; ++partIndex)
    {
      if ((double) (partSqrDist = Vector3.SqrMagnitude(reference - (this.parts[partIndex].middle + this.transform.position))) < (double) closestPartSqrDist)
      {
        closestPartSqrDist = partSqrDist;
        closestPart = partIndex;
      }
    }
    // Samples that part every step units of arc length (at least 0.5), keeping the closest sample
    // and its nearest neighbouring sample.
    float step = Mathf.Max(0.5f, this.parts[closestPart].length / 10f);
    Vector3 point1;
    Vector3 point2 = point1 = this.transform.position + (Vector3) this.parts[closestPart].GetPoint(0.0f, width);
    float closestSqrDist = (point1 - reference).sqrMagnitude;
    float neighbourSqrDist = float.MaxValue;
    float closestProgress = 0.0f;
    bool neighbourIsAhead = false;
    float sampleProgress = step;
    while ((double) sampleProgress <= (double) this.parts[closestPart].length)
    {
      Vector3 position;
      Vector3 samplePoint = position = this.transform.position + (Vector3) this.parts[closestPart].GetPoint(sampleProgress += step, width);
      float sampleSqrDist = (samplePoint - reference).sqrMagnitude;
      // Samples about as far away as the current best are skipped, so ties move neither point.
      if (!Mathf.Approximately(sampleSqrDist, closestSqrDist))
      {
        if ((double) closestSqrDist > (double) sampleSqrDist)
        {
          point2 = point1;
          neighbourSqrDist = closestSqrDist;
          neighbourIsAhead = false;
          point1 = position;
          closestSqrDist = sampleSqrDist;
          closestProgress = sampleProgress;
        }
        else if ((double) neighbourSqrDist > (double) sampleSqrDist)
        {
          point2 = position;
          neighbourSqrDist = sampleSqrDist;
          neighbourIsAhead = true;
        }
      }
    }
    // Progress is the best sample's position within its part plus the lengths of all earlier
    // parts.
    distance += closestProgress;
    for (int precedingPart = 0; precedingPart < closestPart; ++precedingPart)
      distance += this.parts[precedingPart].length;
    Vector3 segmentDirection = (point1 - point2).normalized;
    // Refines the result by projecting the reference onto the line through the best sample and its
    // neighbour. The sign flips when the neighbour is ahead, so the correction always moves
    // progress toward the reference.
    float offset = Vector3.Dot((reference - point1).normalized, segmentDirection) * Mathf.Sqrt(closestSqrDist);
    distance += (float) (neighbourIsAhead ? -1 : 1) * offset;
    // The out distance is arc-length progress, and the returned point is recomputed from it at the
    // given width.
    return this.GetPoint(distance, width);
  }

  public void CopyFrom(BezierSpline4Point.BezierPart[] bezierParts)
  {
    // Rebuilds every part, so each length table is recalculated from the source control points.
    this.parts = new BezierSpline4PointWide.BezierPartWide[bezierParts.Length];
    for (int index = 0; index < bezierParts.Length; ++index)
    {
      BezierSpline4Point.BezierPart bezierPart = bezierParts[index];
      this.parts[index] = new BezierSpline4PointWide.BezierPartWide((Vector5) bezierPart.start, bezierPart.startTangent, bezierPart.endTangent, (Vector5) bezierPart.end);
    }
  }

  [Serializable]
  public struct BezierPartWide
  {
    /// <summary>
    /// Samples per part in the length table; the code below writes 100 and 99 directly.
    /// </summary>
    private const int LOOKUP_DENSITY = 100;
    public Vector3 startTangent;
    public Vector3 endTangent;
    [SerializeField]
    [HideInInspector]
    private float[] lengthLookup;
    [HideInInspector]
    public Vector3 middle;
    public Vector5 end;
    public Vector5 start;

    public BezierPartWide(
      Vector5 start,
      Vector3 startTangent,
      Vector3 endTangent,
      Vector5 end)
    {
      this.start = start;
      this.startTangent = startTangent;
      this.endTangent = endTangent;
      this.end = end;
      this.middle = (Vector3) BezierSpline4PointWide.BezierPartWide.GetPoint(start, (Vector5) startTangent, (Vector5) endTangent, end, 0.5f);
      Vector3 previousPoint = (Vector3) start;
      // Entry i holds the chord length summed up to t=(i+1)/100, so the last entry is the part's
      // length.
      this.lengthLookup = new float[100];
      float accumulatedLength = 0.0f;
      for (int index = 1; index <= 100; ++index)
      {
        Vector3 nextPoint = (Vector3) BezierSpline4PointWide.BezierPartWide.GetPoint(start, (Vector5) startTangent, (Vector5) endTangent, end, (float) index / 100f);
        accumulatedLength += Vector3.Distance(previousPoint, nextPoint);
        this.lengthLookup[index - 1] = accumulatedLength;
        previousPoint = nextPoint;
      }
    }

    public float length => this.lengthLookup[99];

    public Vector5 GetPoint(float distance, float width = 0.0f)
    {
      // If no entry exceeds the distance, the last segment, ending at t=1, is used.
      int index1 = 98;
      for (int index2 = 0; index2 < 100; ++index2)
      {
        if ((double) this.lengthLookup[index2] > (double) distance)
        {
          // index1 is one below the first entry past the distance, and -1 inside the first
          // segment. Entries of 0.1 and 0.2 with distance 0.15 give index1 0 and fraction 0.5,
          // which blends the points at t=0.01 and t=0.02.
          index1 = index2 - 1;
          break;
        }
      }
      float lengthBefore = index1 >= 0 ? this.lengthLookup[index1] : 0.0f;
      float segmentFraction = (distance - lengthBefore) / (this.lengthLookup[index1 + 1] - lengthBefore);
      // Width is a -1 to 1 fraction of each endpoint's w value, which is the full sideways offset
      // at width 1 or -1.
      width = Mathf.Clamp(width, -1f, 1f);
      float startOffset = this.start.w * width;
      float endOffset = this.end.w * width;
      Vector3 startDirection = this.startTangent - (Vector3) this.start;
      Vector3 endDirection = this.endTangent - (Vector3) this.end;
      Vector3 startSide = Vector3.Cross(startDirection, Vector3.up).normalized;
      Vector3 endSide = Vector3.Cross(endDirection, Vector3.up).normalized;
      // The end direction points back along the curve, so its side vector is mirrored; negating
      // the start offset keeps both shifts on the same side.
      Vector3 startShift = startSide * -startOffset;
      Vector3 endShift = endSide * endOffset;
      Vector3 shiftedStart = (Vector3) this.start + startShift;
      Vector3 shiftedEnd = (Vector3) this.end + endShift;
      // Control points move with their endpoints, and the arc-length table of the unshifted curve
      // is reused for the shifted one.
      Vector5 point1 = BezierSpline4PointWide.BezierPartWide.GetPoint((Vector5) shiftedStart, (Vector5) (startShift + this.startTangent), (Vector5) (endShift + this.endTangent), (Vector5) shiftedEnd, (float) (index1 + 1) / 100f);
      Vector5 point2 = BezierSpline4PointWide.BezierPartWide.GetPoint((Vector5) shiftedStart, (Vector5) (startShift + this.startTangent), (Vector5) (endShift + this.endTangent), (Vector5) shiftedEnd, (float) (index1 + 2) / 100f);
      return (Vector5) Vector3.Lerp((Vector3) point1, (Vector3) point2, segmentFraction);
    }

    private static Vector5 GetPoint(
      Vector5 p1,
      Vector5 p2,
      Vector5 p3,
      Vector5 p4,
      float t)
    {
      // Cubic Bernstein blend of the four points, with t clamped to 0..1.
      t = Mathf.Clamp01(t);
      float inverseT = 1f - t;
      return inverseT * inverseT * inverseT * p1 + 3f * inverseT * inverseT * t * p2 + 3f * inverseT * t * t * p3 + t * t * t * p4;
    }
  }
}
