/*
 * Converts colors between 8-bit sRGB, CIE XYZ and CIE Lab relative to the CIEXYZ.D65 reference
 * white. RGB becomes XYZ by undoing the sRGB gamma and applying a linear matrix, XYZ becomes Lab
 * through the cube-root function Fxyz, and the reverse paths invert each step. The combined
 * helpers only chain these conversions.
 */
using System;
using System.Drawing;

//converts from/to various color spaces.
namespace _fenlaVik.Colors
{
    public static class ColorConverter
    {
        /// <summary>
        /// Inputs are treated as 0..255 values; white (255,255,255) gives linear 1 in each channel
        /// and so XYZ (0.9505, 1.0, 1.089), the row sums of the matrix.
        /// </summary>
        public static CIEXYZ RGBtoXYZ(int red, int green, int blue)
        {
            // normalize red, green, blue values
            double rLinear = red / 255.0;
            double gLinear = green / 255.0;
            double bLinear = blue / 255.0;

            // convert to a sRGB form
            double r = (rLinear > 0.04045) ? System.Math.Pow((rLinear + 0.055) / (1 + 0.055), 2.4) : (rLinear / 12.92);
            double g = (gLinear > 0.04045) ? System.Math.Pow((gLinear + 0.055) / (1 + 0.055), 2.4) : (gLinear / 12.92);
            double b = (bLinear > 0.04045) ? System.Math.Pow((bLinear + 0.055) / (1 + 0.055), 2.4) : (bLinear / 12.92);

            // converts
            return new CIEXYZ((r * 0.4124) + (g * 0.3576) + (b * 0.1805),
                (r * 0.2126) + (g * 0.7152) + (b * 0.0722),
                (r * 0.0193) + (g * 0.1192) + (b * 0.9505));
        }

        private static double Fxyz(double t)
        {
            // The straight line below 0.008856 replaces the cube root near zero, where the root's
            // slope grows without bound; Fxyz(1) is 1.
            return ((t > 0.008856) ? System.Math.Pow(t, 0.3333333333333333) : (7.787 * t + 16.0 / 116.0));
        }

        public static CIELab XYZtoLab(CIEXYZ xyz)
        {
            double x = xyz.X;
            double y = xyz.Y;
            double z = xyz.Z;

            CIELab ret = CIELab.Empty;
            // A color equal to the reference white gives ratios of 1, so L is 100 and A and B are
            // 0.
            ret.L = 116 * Fxyz(y / CIEXYZ.D65.Y) - 16;
            ret.A = 500 * (Fxyz(x / CIEXYZ.D65.X) - Fxyz(y / CIEXYZ.D65.Y));
            ret.B = 200 * (Fxyz(y / CIEXYZ.D65.Y) - Fxyz(z / CIEXYZ.D65.Z));
            return ret;

        }
        public static CIEXYZ LabtoXYZ(double l, double a, double b)
        {

            // T is the f value where the cube and linear pieces meet; l=100, a=b=0 gives
            // fx=fy=fz=1 and returns the D65 components unchanged.
            double T = 6.0 / 29.0;
            double fy = (l + 16) / 116;
            double fx = fy + a / 500;
            double fz = fy - b / 200;

            return new CIEXYZ((fx > T) ? CIEXYZ.D65.X * (fx * fx * fx) : (fx - 16.0 / 116) * 3 * (T * T) * CIEXYZ.D65.X,
                (fy > T) ? CIEXYZ.D65.Y * (fy * fy * fy) : (fy - 16.0 / 116) * 3 * (T * T) * CIEXYZ.D65.Y,
                (fz > T) ? CIEXYZ.D65.Z * (fz * fz * fz) : (fz - 16.0 / 116) * 3 * (T * T) * CIEXYZ.D65.Z);
        }


        public static CIEXYZ LabtoXYZ(ushort[] LabAsICCValues)
        {
            // The packed ushort values are decoded by the CIELab constructor before the double
            // overload runs.
            CIELab lab = new(LabAsICCValues);
            return LabtoXYZ(lab.L, lab.A, lab.B);
        }

        public static RGB XYZtoRGB(CIEXYZ xyz)
        {
            double x = xyz.X;
            double y = xyz.Y;
            double z = xyz.Z;

            double[] rgb = new double[3];
            // Inverse of the matrix in RGBtoXYZ, giving linear RGB.
            rgb[0] = (x * 3.241) - (y * 1.5374) - (z * 0.4986);
            rgb[1] = -(x * 0.9692) + (y * 1.876) - (z * 0.0416);
            rgb[2] = (x * 0.0556) - (y * 0.204) + (z * 1.057);
            for (int i = 0; i < 3; i++)
            {
                // Negative and very small values take the 12.92 branch, so Pow never receives a
                // negative base.
                rgb[i] = (rgb[i] <= 0.0031308) ? 12.92 * rgb[i] : (1 + 0.055) * System.Math.Pow(rgb[i], 1 / 2.4) - 0.055;
            }
            // Scaled to 0..255, rounded to two decimals through a culture-dependent format and
            // parse, then to the nearest integer by Convert.ToInt32 with ties to even; no clamping
            // happens here, so out-of-gamut input can yield values outside 0..255.
            return new RGB(Convert.ToInt32(double.Parse(String.Format("{0:0.00}", rgb[0] * 255))),
                Convert.ToInt32(double.Parse(String.Format("{0:0.00}", rgb[1] * 255))),
                Convert.ToInt32(double.Parse(String.Format("{0:0.00}", rgb[2] * 255))));
        }

        public static CIELab RGBtoLab(int red, int green, int blue)
        {
            return XYZtoLab(RGBtoXYZ(red, green, blue));
        }

        public static CIELab ColortoLab(System.Drawing.Color color)
        {
            return RGBtoLab(color.R, color.G, color.B);
        }

        public static RGB LabtoRGB(double l, double a, double b)
        {
            return XYZtoRGB(LabtoXYZ(l, a, b));
        }

        public static RGB LabAsICCValuestoRGB(ushort[] LabAsICCValues)
        {
            return XYZtoRGB(LabtoXYZ(LabAsICCValues));
        }
    }
}
