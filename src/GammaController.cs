/*
 * Tints the whole screen by replacing the display gamma ramp, and computes the colour temperature
 * and warmth values that drive it. The first tint call captures the current ramp once so Reset can
 * restore it. Any failure to read or set a ramp marks gamma unsupported for the rest of the
 * process, after which ApplyTemperature returns false without touching the screen. Kelvin comes
 * from a scenario base lowered by night mode and by an accumulated amount relative to a threshold,
 * and KelvinToRgb turns it into per-channel scales.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Media;

namespace IxdaVia;

public static class GammaController
{
    private static NativeMethods.GammaRamp? s_originalRamp;
    public static bool IsSupported { get; private set; } = true;

    public static void SaveOriginal()
    {
        // Only the first capture is kept, so the saved ramp stays the pre-tint one even after
        // tints have been applied.
        if (s_originalRamp.HasValue) return;

        IntPtr hdc = NativeMethods.GetDC(IntPtr.Zero);
        try
        {
            if (NativeMethods.GetDeviceGammaRamp(hdc, out var ramp))
            {
                s_originalRamp = ramp;
            }
            else
            {
                IsSupported = false;
            }
        }
        finally
        {
            NativeMethods.ReleaseDC(IntPtr.Zero, hdc);
        }
    }

    public static void Reset()
    {
        if (s_originalRamp.HasValue)
        {
            IntPtr hdc = NativeMethods.GetDC(IntPtr.Zero);
            try
            {
                var ramp = s_originalRamp.Value;
                NativeMethods.SetDeviceGammaRamp(hdc, ref ramp);
            }
            finally
            {
                NativeMethods.ReleaseDC(IntPtr.Zero, hdc);
            }
        }
    }

    public static bool ApplyTemperature(int kelvin)
    {
        // The first check skips work once gamma is known unsupported; the second catches
        // SaveOriginal having just found that out.
        if (!IsSupported) return false;
        SaveOriginal();
        if (!IsSupported) return false;

        var (rScale, gScale, bScale) = KelvinToRgb(kelvin);

        var ramp = new NativeMethods.GammaRamp
        {
            Red = new ushort[256],
            Green = new ushort[256],
            Blue = new ushort[256]
        };

        for (int i = 0; i < 256; i++)
        {
            double value = Math.Pow(i / 255.0, 1.0);
            // Each entry is position × channel scale × 257, so a scale of 255 reaches 65535 at i =
            // 255. With green at 242, that entry reaches 62194.
            ramp.Red[i] = (ushort)Math.Min(65535.0, value * rScale * 257.0);
            ramp.Green[i] = (ushort)Math.Min(65535.0, value * gScale * 257.0);
            ramp.Blue[i] = (ushort)Math.Min(65535.0, value * bScale * 257.0);
        }

        IntPtr hdc = NativeMethods.GetDC(IntPtr.Zero);
        try
        {
            bool ok = NativeMethods.SetDeviceGammaRamp(hdc, ref ramp);
            if (!ok)
            {
                // A failed set marks gamma unsupported for good, so every later call returns false
                // immediately.
                IsSupported = false;
                return false;
            }
            return true;
        }
        finally
        {
            NativeMethods.ReleaseDC(IntPtr.Zero, hdc);
        }
    }

    public static int GetScenarioKelvin(string scenario, bool nightMode)
    {
        int k = scenario switch
        {
            "A" => 5800,
            "B" => 5200,
            "C" => 4800,
            "D" => 5500,
            _ => 5200
        };
        // Night mode subtracts 800 K with a floor of 2700 K. For example, "C" at night gives 4000,
        // and unknown scenarios start from 5200.
        if (nightMode) k = Math.Max(2700, k - 800);
        return k;
    }

    public static int ComputeFinalKelvin(int scenarioK, double accum, int threshold, bool enabled)
    {
        if (!enabled) return 6500;
        // Math.Max guards against a zero or negative threshold. Disabled tinting always returns
        // 6500. With scenario 5800, accum 30 and threshold 45, t ≈ 0.667 and the result is 5000.
        double t = Clamp(accum / Math.Max(1, threshold), 0, 1);
        return (int)Math.Round(scenarioK - t * 1200);
    }

    public static double ComputeWarmth(double accum, int threshold, bool enabled, bool nightMode)
    {
        if (!enabled) return 0;
        // The accumulated ratio contributes up to 0.7 and night mode adds 0.2, so a full ratio at
        // night gives 0.9.
        double warmth = Clamp(accum / Math.Max(1, threshold), 0, 1) * 0.7 + (nightMode ? 0.2 : 0);
        return Clamp(warmth, 0, 1);
    }

    public static Color InterpolateTempColor(double warmth)
    {
        Color c0, c1;
        double t;

        // Two linear segments meet at 0.5, and each is stretched to t in [0,1]. For example,
        // warmth 0.75 lands halfway along the second pair.
        if (warmth <= 0.5)
        {
            c0 = (Color)ColorConverter.ConvertFromString("#e0f0ff");
            c1 = (Color)ColorConverter.ConvertFromString("#fff4e0");
            t = warmth * 2;
        }
        else
        {
            c0 = (Color)ColorConverter.ConvertFromString("#fff4e0");
            c1 = (Color)ColorConverter.ConvertFromString("#ffaa55");
            t = (warmth - 0.5) * 2;
        }

        byte r = (byte)Math.Round(c0.R + (c1.R - c0.R) * t);
        byte g = (byte)Math.Round(c0.G + (c1.G - c0.G) * t);
        byte b = (byte)Math.Round(c0.B + (c1.B - c0.B) * t);
        return Color.FromRgb(r, g, b);
    }

    private static double Clamp(double n, double min, double max)
    {
        return Math.Max(min, Math.Min(max, n));
    }

    internal static (int R, int G, int B) KelvinToRgb(int kelvin)
    {
        double t = kelvin / 100.0;
        double r, g, b;

        // Split at 6600 K. Below it, red is full and green and blue follow log curves, with blue 0
        // at or below 1900 K; above it, red and green decay and blue is full. For 5800 K, t = 58
        // gives about (255, 242, 231).
        if (t <= 66)
        {
            r = 255;
            g = t > 0 ? 99.4708025861 * Math.Log(t) - 161.1195681661 : 0;
            if (t <= 19)
            {
                b = 0;
            }
            else
            {
                b = 138.5177312231 * Math.Log(t - 10) - 305.0447927307;
            }
        }
        else
        {
            r = 329.698727446 * Math.Pow(t - 60, -0.1332047592);
            g = 288.1221695283 * Math.Pow(t - 60, -0.0755148492);
            b = 255;
        }

        // Each channel is truncated, then clamped into 0–255.
        return (Math.Max(0, Math.Min(255, (int)r)),
                Math.Max(0, Math.Min(255, (int)g)),
                Math.Max(0, Math.Min(255, (int)b)));
    }
}
