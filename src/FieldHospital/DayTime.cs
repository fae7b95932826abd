/*
 * An HDRP volume component whose blended values are published as static properties for other code
 * to read. The volume system calls Override with its blended state. Override copies the curves,
 * gradients and scalars into the statics and packs related values into Vector4s. NeedUpdate starts
 * true and is set true whenever the blend factor changes; nothing in this file resets it.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;

namespace FieldHospital;

[Serializable]
[VolumeComponentMenu("Post-processing/Custom/DayTime")]
public sealed class DayTime : VolumeComponent, IPostProcessComponent
{
	public static bool NeedUpdate { get; set; } = true;

	/// <summary>
	/// The statics start at the base defaults, so readers get sensible values before any volume has
	/// been blended.
	/// </summary>
	public static Gradient SunColor { get; private set; } = BaseSunColorGradient;

	public static AnimationCurve SunTemperature { get; private set; } = BaseSunTemperature;

	/// <summary>
	/// SunIntensity, MoonIntensity and NearGroundFog each get their own flat-zero curve, because
	/// BaseIntensity builds a new one on every read.
	/// </summary>
	public static AnimationCurve SunIntensity { get; private set; } = BaseIntensity;

	public static Gradient MoonColor { get; private set; } = BaseMoonColorGradient;

	public static AnimationCurve MoonIntensity { get; private set; } = BaseIntensity;

	public static AnimationCurve NearGroundFog { get; private set; } = BaseIntensity;

	/// <summary>
	/// Layout: x and y are the angle range, z is the elevation angle and w is the south angle,
	/// matching what Override packs from the parameters.
	/// </summary>
	public static Vector4 SunDaytimeAngles { get; private set; } = new Vector4(-88f, 88f, 50f, -90f);

	public static Vector4 MoonNighttimeAngles { get; private set; } = new Vector4(-88f, 88f, 50f, -90f);

	/// <summary>
	/// Layout: x and y are cloud speed, z is strength and w is minimum.
	/// </summary>
	public static Vector4 Clouds { get; private set; } = new Vector4(1.5f, 0.4f, 1.5f, 0f);

	public static float Rain { get; private set; } = 0f;

	public static float Wetness { get; private set; } = 0f;

	public static float Snow { get; private set; } = 0f;

	public static float Autumn { get; private set; } = 0f;

	public static float Winter { get; private set; } = 0f;

	/// <summary>
	/// Each read builds a new curve, so callers never share or mutate a common instance; the curve
	/// is flat at 6981 from 0 to 1.
	/// </summary>
	public static AnimationCurve BaseSunTemperature
	{
		get
		{
			AnimationCurve animationCurve = new AnimationCurve();
			animationCurve.AddKey(0f, 6981f);
			animationCurve.AddKey(1f, 6981f);
			return animationCurve;
		}
	}

	/// <summary>
	/// A curve that is flat at 0 from 0 to 1, used as the default for every intensity and fog
	/// curve.
	/// </summary>
	public static AnimationCurve BaseIntensity
	{
		get
		{
			AnimationCurve animationCurve = new AnimationCurve();
			animationCurve.AddKey(0f, 0f);
			animationCurve.AddKey(1f, 0f);
			return animationCurve;
		}
	}

	/// <summary>
	/// Each read builds a new gradient with five colour keys from 0 to 1 and full opacity
	/// throughout.
	/// </summary>
	public static Gradient BaseSunColorGradient
	{
		get
		{
			Gradient gradient = new Gradient();
			gradient.colorKeys = new GradientColorKey[5]
			{
				new GradientColorKey(new Color(0.9684281f, 0.9716981f, 0.8836952f), 0f),
				new GradientColorKey(new Color(0.9610819f, 0.9622642f, 0.9114276f), 0.15f),
				new GradientColorKey(new Color(0.9137255f, 0.9098039f, 0.9098039f), 0.5f),
				new GradientColorKey(new Color(0.99f, 0.6736929f, 0.5751038f), 0.95f),
				new GradientColorKey(new Color(0.7788893f, 0.8062552f, 0.9339623f), 1f)
			};
			gradient.alphaKeys = new GradientAlphaKey[2]
			{
				new GradientAlphaKey(1f, 0f),
				new GradientAlphaKey(1f, 1f)
			};
			return gradient;
		}
	}

	/// <summary>
	/// The same construction as the sun gradient: the colour darkens toward 0.5 and brightens again
	/// at both ends.
	/// </summary>
	public static Gradient BaseMoonColorGradient
	{
		get
		{
			Gradient gradient = new Gradient();
			gradient.colorKeys = new GradientColorKey[5]
			{
				new GradientColorKey(new Color(0.627451f, 0.6653496f, 0.6980392f), 0f),
				new GradientColorKey(new Color(0.2285155f, 0.409005f, 0.4622642f), 0.16f),
				new GradientColorKey(new Color(0.1606266f, 0.2730581f, 0.3018868f), 0.5f),
				new GradientColorKey(new Color(0.246529f, 0.420767f, 0.4716981f), 0.85f),
				new GradientColorKey(new Color(0.6153792f, 0.7615578f, 0.8113208f), 1f)
			};
			gradient.alphaKeys = new GradientAlphaKey[2]
			{
				new GradientAlphaKey(1f, 0f),
				new GradientAlphaKey(1f, 1f)
			};
			return gradient;
		}
	}

	[Header("0% is dawn, 50% is noon, 100% is dusk")]
	public GradientParameter sunColor = new GradientParameter { value = BaseSunColorGradient };

	public AnimationCurveParameter sunTemperature = new AnimationCurveParameter(BaseSunTemperature, false);

	public AnimationCurveParameter sunIntensity = new AnimationCurveParameter(BaseIntensity, false);

	public GradientParameter moonColor = new GradientParameter { value = BaseMoonColorGradient };

	public AnimationCurveParameter moonIntensity = new AnimationCurveParameter(BaseIntensity, false);

	[Header("Clouds")]
	public ClampedFloatParameter cloudsStrength = new ClampedFloatParameter(1.5f, 0.1f, 50f, false);

	public FloatParameter cloudsMinimum = new FloatParameter(0f, false);

	public Vector2Parameter cloudsSpeed = new Vector2Parameter(new Vector2(1.5f, 0.42f), false);

	[Header("Effects")]
	public ClampedFloatParameter rain = new ClampedFloatParameter(0f, 0f, 1f, false);

	public ClampedFloatParameter wetness = new ClampedFloatParameter(0f, 0f, 1f, false);

	public ClampedFloatParameter snow = new ClampedFloatParameter(0f, 0f, 1f, false);

	public ClampedFloatParameter autumn = new ClampedFloatParameter(0f, 0f, 1f, false);

	public ClampedFloatParameter winter = new ClampedFloatParameter(0f, 0f, 1f, false);

	public AnimationCurveParameter nearGroundFog = new AnimationCurveParameter(BaseIntensity, false);

	[Header("Sun Angles")]
	public FloatParameter sunSouthAngle = new FloatParameter(-90f, false);

	public FloatParameter sunAngle = new FloatParameter(50f, false);

	public Vector2Parameter sunDaytimeAngles = new Vector2Parameter(new Vector2(-88f, 88f), false);

	[Header("Moon Angles")]
	public FloatParameter moonSouthAngle = new FloatParameter(-90f, false);

	public FloatParameter moonAngle = new FloatParameter(50f, false);

	public Vector2Parameter moonNightimeAngles = new Vector2Parameter(new Vector2(-88f, 88f), false);

	/// <summary>
	/// Starts at -1, outside the 0 to 1 blend range, so the first Override always raises
	/// NeedUpdate.
	/// </summary>
	private float lastInterpFactor = -1f;

	/// <summary>
	/// Always true, so the volume stack never skips this component.
	/// </summary>
	public bool IsActive()
	{
		return true;
	}

	public override void Override(VolumeComponent state, float interpFactor)
	{
		// Blends this component's overridden parameters into state. The statics below are read
		// from state, so they hold the blended result of all volumes rather than this component's
		// own values.
		base.Override(state, interpFactor);
		// Compares only against the factor this component last saw, so any change in its own
		// weight flags consumers to refresh.
		if (interpFactor != lastInterpFactor)
		{
			NeedUpdate = true;
			lastInterpFactor = interpFactor;
		}
		DayTime dayTime = state as DayTime;
		SunColor = dayTime.sunColor.value;
		SunTemperature = dayTime.sunTemperature.value;
		SunIntensity = dayTime.sunIntensity.value;
		MoonColor = dayTime.moonColor.value;
		MoonIntensity = dayTime.moonIntensity.value;
		NearGroundFog = dayTime.nearGroundFog.value;
		Vector2 cloudsSpeedValue = dayTime.cloudsSpeed.value;
		// For example, speed (1.5, 0.42), strength 1.5 and minimum 0 give Clouds (1.5, 0.42, 1.5,
		// 0).
		Clouds = new Vector4(cloudsSpeedValue.x, cloudsSpeedValue.y, dayTime.cloudsStrength.value, dayTime.cloudsMinimum.value);
		Rain = dayTime.rain.value;
		Wetness = dayTime.wetness.value;
		Snow = dayTime.snow.value;
		Autumn = dayTime.autumn.value;
		Winter = dayTime.winter.value;
		Vector2 sunAngleRange = dayTime.sunDaytimeAngles.value;
		// With the defaults this gives (-88, 88, 50, -90); the moon vector below is packed in the
		// same order.
		SunDaytimeAngles = new Vector4(sunAngleRange.x, sunAngleRange.y, dayTime.sunAngle.value, dayTime.sunSouthAngle.value);
		Vector2 moonAngleRange = dayTime.moonNightimeAngles.value;
		MoonNighttimeAngles = new Vector4(moonAngleRange.x, moonAngleRange.y, dayTime.moonAngle.value, dayTime.moonSouthAngle.value);
	}
}
