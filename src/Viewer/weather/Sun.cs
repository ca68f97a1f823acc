/*
 * Computes sun and moon directions and lighting levels from the given Declin angle, calendar day,
 * time and scene rotation. The constructor runs everything once through SetAstronomic. It gets the
 * directions from CalculateDirection and derives a brightness from the sun's height, falling back
 * to moonlight at night when the moon is up and bright. It then fills the public intensity, color
 * and light-direction fields. Heights are handled with z up until Correct remaps the final
 * vectors.
 */
using System;
using UnityEngine;

namespace weather
{
    public class Sun
    {
        public float Ambient { get; private set; }

        public float Diffuze { get; private set; }

        public float Specular { get; private set; }

        public float Bright { get; private set; }

        public Sun(int Declin, int Month, int Day, int Hours, int Minutes, int Rotation)
        {
            // Minutes become a fraction of an hour, so 6 hours 30 minutes gives 6.5.
            SetAstronomic(Declin, Month, Day, Hours + Minutes / 60f, Rotation);
        }

        private static Vector3 CalculateDirection(float cos_alpha, float sin_alpha, int month, int day, float tm, float rotation)
        {
            // Approximates the day of the year with 30-day months, shifted back by 80, and uses
            // that day count as an angle in degrees: month 3, day 20 gives 30 degrees.
            float fi = (month * 30 + day - 80) * Mathf.Deg2Rad;
            float sin_tm = Mathf.Sin(tm);
            float cos_tm = Mathf.Cos(tm);
            // The tilt swings by at most π/8 (22.5 degrees); at fi of 30 degrees it is about 0.196
            // rad.
            float y1 = Mathf.PI / 8 * Mathf.Sin(fi);
            float sin_y = Mathf.Sin(y1);

            Vector3 result;
            result.x = sin_tm;
            result.y = -cos_alpha * cos_tm - sin_alpha * sin_y;
            result.z = cos_alpha * sin_y - sin_alpha * cos_tm;

            // Turns the horizontal x and y components by the negated Rotation in degrees; z, the
            // height, is unchanged.
            rotation *= -Mathf.Deg2Rad;
            float c = Mathf.Cos(rotation);
            float s = Mathf.Sin(rotation);

            sin_tm = result.x;
            cos_tm = result.y;
            result.x = sin_tm * c - cos_tm * s;
            result.y = sin_tm * s + cos_tm * c;

            result.Normalize();
            return result;
        }

        private void SetAstronomic(int Declin, int Month, int Day, float TimeOfDay, float Rotation)
        {
            float alpha = (90 - Declin) * Mathf.Deg2Rad;
            // The swapped local names cancel out in the call below, which passes cos(alpha) as
            // cos_alpha and sin(alpha) as sin_alpha; with Declin 60, alpha is 30 degrees and the
            // two are 0.866 and 0.5.
            float sin_alpha = Mathf.Cos(alpha);
            float cos_alpha = Mathf.Sin(alpha);
            // Maps 24 hours onto a full turn: noon gives π, where sin is 0 and cos is -1.
            float tm = 2 * (float)Math.PI * TimeOfDay / 24;
            ToSun = CalculateDirection(sin_alpha, cos_alpha, Month, Day, tm, Rotation);
            FromSun = -ToSun;

            int dayOffset = Month * 30 + Day;
            // Counts whole multiples of 29.53 and divides the count by 29.53 again: a day count of
            // 110 gives floor(3.725) = 3 and an offset of about 0.102.
            float moonOffset = Mathf.Floor(dayOffset / 29.53f) / 29.53f;
            tm = 2 * (float)Math.PI * (-moonOffset + TimeOfDay / 24);
            ToMoon = CalculateDirection(sin_alpha, cos_alpha, Month, Day, tm, Rotation);

            bool inveter = true;

            // Peaks at 1 for an offset of 0.5 and falls to 0 at 0 or 1; an offset of 0.102 gives
            // about 0.203.
            float moonlight = 1 - 2 * Mathf.Abs(moonOffset - 0.5f);
            // Scaled height clamped to 0..1: zero below z 0.1 and full from about z 0.243.
            float moonHeight = (ToMoon.z - 0.1f) * 7f;
            if (moonHeight < 0) moonHeight = 0;
            if (moonHeight > 1) moonHeight = 1;
            // Brightness floor near -1, rising to at most -0.88 when the moon is high and bright.
            float minMoonLight = -1 + 0.15f * (moonlight - 0.2f) * moonHeight;

            // A sun height z of about 0.14 or more saturates at 1; z 0 gives 0.44.
            Bright = (ToSun.z + 0.11f) * 4f;
            if (Bright >= 1)
            {
                Bright = 1;
            }
            else if (Bright <= minMoonLight)
            {
                // Moonlight replaces sunlight only when brightness hit the floor while the moon is
                // above z 0.1 and its light exceeds 0.2.
                if (ToMoon.z > 0.1f && moonlight > 0.2f) inveter = false;
                Bright = minMoonLight;
            }
            // Maps the -1..1 range onto 0..1: full sun gives 1 and z 0 gives 0.72.
            Bright = Bright * 0.5f + 0.5f;

            float ambientColor = 0.2f + Bright * 1.25f;
            Diffuze = 0.05f + Bright * 0.95f;
            Specular = 0.4f + Bright * 0.6f;
            // Ambient is the part of the ambient level left after diffuse: at Bright 1 that is
            // 1.45 - 1 = 0.45.
            Ambient = ambientColor - Diffuze;
            if (inveter)
            {
                Color = Color.white;
                // Within z ±0.25 of the horizon green and blue fall off; z 0.1 gives scatter 0.6,
                // green 0.64 and blue 0.58.
                float scatter = 1 - Mathf.Abs(ToSun.z) * 4f;
                if (scatter > 0)
                {
                    Color.g = 1 - 0.6f * scatter;
                    Color.b = 1 - 0.7f * scatter;
                }
                ToLight = ToSun;
                // With the sun below the horizon, the light direction is flattened to horizontal
                // and renormalized.
                if (ToSun.z < 0)
                {
                    ToLight.z = 0;
                    ToLight.Normalize();
                }
            }
            else
            {
                Color.r = 0.7f * moonlight;
                Color.g = Color.b = moonlight;
                ToLight = ToMoon;
            }
            // Scales all four color channels, alpha included, by the diffuse level.
            Color *= Diffuze;

            ToSun = Correct(ToSun);
            ToMoon = Correct(ToMoon);
            FromSun = Correct(FromSun);
            ToLight = Correct(ToLight);
        }

        private static Vector3 Correct(Vector3 value)
        {
            // Negates x and swaps y and z, moving the z-up height into y; it runs only after every
            // height check above, and because it is linear FromSun stays the negation of ToSun.
            return new Vector3(-value.x, value.z, value.y);
        }

        public Vector3 ToLight;
        public Vector3 ToSun;
        public Vector3 ToMoon;
        public Vector3 FromSun;
        public Color Color;
    }
}
