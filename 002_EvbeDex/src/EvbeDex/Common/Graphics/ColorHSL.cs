/*
 * Converts colors to and from an integer form: hue in degrees from 0 to 359, and saturation and
 * luminance as percentages from 0 to 100. FromColor takes luminance from the largest channel, so
 * the value behaves as brightness. ToColor maps the values back through six 60-degree hue sectors
 * and clamps each channel to 0–255. AdjustHSL chains the two conversions to shift a color by
 * offsets.
 */
using System;
using System.Drawing;

namespace EvbeDex.Common.Graphics
{
    public class ColorHSL
    {
        public int Alpha = 255;
        public long Hue;
        public long Saturation;
        public long Luminance;
		/// <summary>
		/// Hue wraps around, e.g. 350 + 20 = 370 becomes 10. Saturation and luminance are clamped
		/// instead, e.g. 90 + 20 becomes 100.
		/// </summary>
		public static Color AdjustHSL( Color c, int AdjustHue, int AdjustSaturation, int AdjustLuminance)
		{
			ColorHSL cHSL = ColorHSL.FromColor(c);
			// Hue is wrapped
			cHSL.Hue += AdjustHue;
			while(cHSL.Hue < 0) cHSL.Hue += 360;
			while(cHSL.Hue >= 360) cHSL.Hue -= 360;
				
			// Saturation and Luminence are not
			cHSL.Saturation += AdjustSaturation;
			if(cHSL.Saturation < 0) cHSL.Saturation = 0;
			if(cHSL.Saturation > 100) cHSL.Saturation = 100;
				
			cHSL.Luminance += AdjustLuminance;
			if(cHSL.Luminance < 0) cHSL.Luminance = 0;
			if(cHSL.Luminance > 100) cHSL.Luminance = 100;
				
			return cHSL.ToColor();
		}

        public Color ToColor()
        {
            long R = 0;
            long G = 0;
            long B = 0;

            if (Saturation > 0)
            {
                // Color
                float h = (float)(Hue / 60.0);
                float l = (float)(Luminance / 100.0);
                float s = (float)(Saturation / 100.0);
                // i selects the 60-degree sector and f is the position inside it. For example, Hue
                // 90 gives h 1.5, i 1 and f 0.5.
                long i = (long)h;
                float f = h - i;
                float p = l * (1 - s);
                float q = l * (1 - s * f);
                float t = l * (1 - s * (1 - f));

                // AdjustHSL keeps Hue below 360, which keeps i within 0–5. A Hue of 360 or more
                // set directly matches no case, so R, G and B stay 0.
                switch (i)
                {
                    case 0:
                        R = (long)(l * 255);
                        G = (long)(t * 255);
                        B = (long)(p * 255);
                        break;
                    case 1:
                        R = (long)(q * 255);
                        G = (long)(l * 255);
                        B = (long)(p * 255);
                        break;
                    case 2:
                        R = (long)(p * 255);
                        G = (long)(l * 255);
                        B = (long)(t * 255);
                        break;
                    case 3:
                        R = (long)(p * 255);
                        G = (long)(q * 255);
                        B = (long)(l * 255);
                        break;
                    case 4:
                        R = (long)(t * 255);
                        G = (long)(p * 255);
                        B = (long)(l * 255);
                        break;
                    case 5:
                        R = (long)(l * 255);
                        G = (long)(p * 255);
                        B = (long)(q * 255);
                        break;
                }
            }
            else
            {
                // With zero saturation the result is a gray at Luminance percent of 255, e.g. 50
                // gives 12750 / 100 = 127.
                R = (long)((Luminance * 255) / 100);
                G = R;
                B = R;
            }

            return RGBToColorSafe(R, G, B);
        }

        public static ColorHSL FromColor(Color c)
        {
            ColorHSL r = new ColorHSL();
            long R = c.R;
            long G = c.G;
            long B = c.B;
            long cMax = System.Math.Max(System.Math.Max(R, G), B);
            long cMin = System.Math.Min(System.Math.Min(R, G), B);
            long cDiff = cMax - cMin;

            r.Alpha = c.A;
            // Luminance is the largest channel as a truncated percentage, e.g. a maximum of 200
            // gives 20000 / 255 = 78.
            r.Luminance = (Int64)((100) * (cMax) / 255);

			// For a gray (all channels equal), Hue and Saturation stay at their default of 0.
			if(cDiff != 0)
			{
				// Saturation is the channel spread relative to the maximum; cDiff is nonzero here,
				// so cMax is nonzero too.
				r.Saturation = (Int64)(100 * (cDiff) / cMax);
				float err = (float)(60.0 / cDiff);
				if(cMax == R) 
				{
					// When red is largest and green is below blue, the raw angle is negative, so
					// 360 is added. For example, R 255, G 0, B 51 gives 360 + (60/255) × (-51) =
					// 348.
					if(G < B)
						r.Hue = (Int64)(360.0 + err * (G-B));
					else
						r.Hue = (Int64)(err * (G-B));
				}
				else if(cMax == G) r.Hue = (Int64)(120.0 + err * (B-R));
				else r.Hue = (Int64)(240.0 + err * (R-G));
			}
			return r;
        }

        	

        private Color RGBToColorSafe(long R, long G, long B)
        {
            R = xLimit(R, 0, 255);
            G = xLimit(G, 0, 255);
            B = xLimit(B, 0, 255);
            return Color.FromArgb((int)R, (int)G, (int)B);
        }

        private int xLimit(Int64 Value, int Lower, int Higher)
        {
            if (Value < Lower)
                Value = Lower;
            if (Value > Higher)
                Value = Higher;
            return (int)Value;
        }
    }
}
