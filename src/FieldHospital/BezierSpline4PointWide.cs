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
        float num = distance / this.parts[index].length;
        remainingDistance = (1f - num) * this.parts[index].length;
        if (index < this.parts.Length - 1)
          remainingDistance += this.parts[index + 1].length;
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
    if (this.parts.Length == 0)
      return this.transform.position;
    int index1 = 0;
    float num1 = Vector3.SqrMagnitude(reference - (this.parts[0].middle + this.transform.position));
    float num2;
    for (int index2 = 1; index2 < this.parts.Length; ++index2)
    {
      if ((double) (num2 = Vector3.SqrMagnitude(reference - (this.parts[index2].middle + this.transform.position))) < (double) num1)
      {
        num1 = num2;
        index1 = index2;
      }
    }
    float num3 = Mathf.Max(0.5f, this.parts[index1].length / 10f);
    Vector3 point1;
    Vector3 point2 = point1 = this.transform.position + (Vector3) this.parts[index1].GetPoint(0.0f, width);
    float sqrMagnitude = (point1 - reference).sqrMagnitude;
    float num4 = float.MaxValue;
    float num5 = 0.0f;
    bool flag = false;
    float num6 = num3;
    while ((double) num6 <= (double) this.parts[index1].length)
    {
      Vector3 position;
      Vector3 vector3 = position = this.transform.position + (Vector3) this.parts[index1].GetPoint(num6 += num3, width);
      float num7 = (vector3 - reference).sqrMagnitude;
      if (!Mathf.Approximately(num7, sqrMagnitude))
      {
        if ((double) sqrMagnitude > (double) num7)
        {
          point2 = point1;
          num4 = sqrMagnitude;
          flag = false;
          point1 = position;
          sqrMagnitude = num7;
          num5 = num6;
        }
        else if ((double) num4 > (double) num7)
        {
          point2 = position;
          num4 = num7;
          flag = true;
        }
      }
    }
    distance += num5;
    for (int index3 = 0; index3 < index1; ++index3)
      distance += this.parts[index3].length;
    Vector3 normalized1 = (point1 - point2).normalized;
    float num8 = Vector3.Dot((reference - point1).normalized, normalized1) * Mathf.Sqrt(sqrMagnitude);
    distance += (float) (flag ? -1 : 1) * num8;
    return this.GetPoint(distance, width);
  }

  public void CopyFrom(BezierSpline4Point.BezierPart[] bezierParts)
  {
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
      Vector3 vector3_1 = (Vector3) start;
      this.lengthLookup = new float[100];
      float num = 0.0f;
      for (int index = 1; index <= 100; ++index)
      {
        Vector3 vector3_2 = (Vector3) BezierSpline4PointWide.BezierPartWide.GetPoint(start, (Vector5) startTangent, (Vector5) endTangent, end, (float) index / 100f);
        num += Vector3.Distance(vector3_1, vector3_2);
        this.lengthLookup[index - 1] = num;
        vector3_1 = vector3_2;
      }
    }

    public float length => this.lengthLookup[99];

    public Vector5 GetPoint(float distance, float width = 0.0f)
    {
      int index1 = 98;
      for (int index2 = 0; index2 < 100; ++index2)
      {
        if ((double) this.lengthLookup[index2] > (double) distance)
        {
          index1 = index2 - 1;
          break;
        }
      }
      float num1 = index1 >= 0 ? this.lengthLookup[index1] : 0.0f;
      float num2 = (distance - num1) / (this.lengthLookup[index1 + 1] - num1);
      width = Mathf.Clamp(width, -1f, 1f);
      float num3 = this.start.w * width;
      float num4 = this.end.w * width;
      Vector3 vector3_1 = this.startTangent - (Vector3) this.start;
      Vector3 vector3_2 = this.endTangent - (Vector3) this.end;
      Vector3 normalized1 = Vector3.Cross(vector3_1, Vector3.up).normalized;
      Vector3 normalized2 = Vector3.Cross(vector3_2, Vector3.up).normalized;
      Vector3 vector3_3 = normalized1 * -num3;
      Vector3 vector3_4 = normalized2 * num4;
      Vector3 vector3_5 = (Vector3) this.start + vector3_3;
      Vector3 vector3_6 = (Vector3) this.end + vector3_4;
      Vector5 point1 = BezierSpline4PointWide.BezierPartWide.GetPoint((Vector5) vector3_5, (Vector5) (vector3_3 + this.startTangent), (Vector5) (vector3_4 + this.endTangent), (Vector5) vector3_6, (float) (index1 + 1) / 100f);
      Vector5 point2 = BezierSpline4PointWide.BezierPartWide.GetPoint((Vector5) vector3_5, (Vector5) (vector3_3 + this.startTangent), (Vector5) (vector3_4 + this.endTangent), (Vector5) vector3_6, (float) (index1 + 2) / 100f);
      return (Vector5) Vector3.Lerp((Vector3) point1, (Vector3) point2, num2);
    }

    private static Vector5 GetPoint(
      Vector5 p1,
      Vector5 p2,
      Vector5 p3,
      Vector5 p4,
      float t)
    {
      t = Mathf.Clamp01(t);
      float num = 1f - t;
      return num * num * num * p1 + 3f * num * num * t * p2 + 3f * num * t * t * p3 + t * t * t * p4;
    }
  }
}
