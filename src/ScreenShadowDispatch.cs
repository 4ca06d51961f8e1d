/*
 * Splits the screen around a projected light into up to eight compute dispatches laid out in
 * WaveSize-pixel tiles. Build writes the light's pixel position and depth to lightCoordinate and
 * measures each screen edge from the light. It then emits one dispatch per quadrant, splitting it
 * in two when its corner term is positive. list needs room for eight entries, and the float arrays
 * need four.
 */
using System;

namespace ValheimVisuals;

internal static class ScreenShadowDispatch
{
    public const int WaveSize = 64;

    internal struct Dispatch
    {
        public int X;
        public int Y;
        public int Z;
        public int OffsetX;
        public int OffsetY;
    }

    public static int Build(float[] lightProjection, int width, int height, bool expandedZRange, Dispatch[] list,
        float[] lightCoordinate)
    {
        float w = lightProjection[3];
        // Keeps w at least 0.000128 in magnitude, treating zero as positive, so the divisions stay
        // finite.
        if (w >= 0f && w < 0.000128f) w = 0.000128f;
        else if (w < 0f && w > -0.000128f) w = -0.000128f;

        lightCoordinate[0] = (lightProjection[0] / w * 0.5f + 0.5f) * width;
        lightCoordinate[1] = (lightProjection[1] / w * 0.5f + 0.5f) * height;
        lightCoordinate[2] = lightProjection[3] == 0f ? 0f : lightProjection[2] / lightProjection[3];
        lightCoordinate[3] = lightProjection[3] > 0f ? 1 : -1;
        if (expandedZRange) lightCoordinate[2] = lightCoordinate[2] * 0.5f + 0.5f;

        int lightX = (int)(lightCoordinate[0] + 0.5f);
        int lightY = (int)(lightCoordinate[1] + 0.5f);

        // These are offsets from the light pixel to one pixel past each edge: left and right along
        // x, top and bottom along y. A centred light on 1920x1080 gives left, top, right and
        // bottom of -961, -541, 961, 541.
        int left = -1 - lightX;
        int top = -(height + 1 - lightY);
        int right = width + 1 - lightX;
        int bottom = -(-1 - lightY);

        int count = 0;
        for (int quadrant = 0; quadrant < 4; quadrant++)
        {
            bool axis = quadrant == 0 || quadrant == 3;
            // Bit 0 of quadrant picks the x side and bit 1 the y side. In the centred example,
            // quadrant 0 gives x1 = (961 + 63) / 64 = 16 and y1 = (541 + 127) / 64 = 10.
            int x0 = Math.Max(0, (quadrant & 1) != 0 ? left : -right) / WaveSize;
            int y0 = Math.Max(0, (quadrant & 2) != 0 ? top : -bottom) / WaveSize;
            int x1 = Math.Max(0, ((quadrant & 1) != 0 ? right : -left) + WaveSize * (axis ? 1 : 2) - 1) / WaveSize;
            int y1 = Math.Max(0, ((quadrant & 2) != 0 ? bottom : -top) + WaveSize * (axis ? 2 : 1) - 1) / WaveSize;

            if (x1 - x0 <= 0 || y1 - y0 <= 0) continue;

            int halfWave = quadrant == 2 || quadrant == 3 ? 1 : 0;
            int second = quadrant == 1 || quadrant == 3 ? 1 : 0;

            int index = count++;
            list[index] = new Dispatch
            {
                X = WaveSize,
                Y = x1 - x0,
                Z = y1 - y0,
                OffsetX = ((quadrant & 1) != 0 ? x0 : -x1) + halfWave,
                OffsetY = ((quadrant & 2) != 0 ? -y1 : y0) + second,
            };

            int corner = left - top;
            if (quadrant == 1) corner = right + top;
            if (quadrant == 2) corner = -left - bottom;
            if (quadrant == 3) corner = -right + bottom;
            // Rounds up to whole tiles; the centred example gives -420, so quadrant 0 is not
            // split.
            corner = (corner + WaveSize - 1) / WaveSize;
            if (corner <= 0) continue;

            int split = count++;
            // The copy takes up to corner tiles from one axis of the original, which shrinks or
            // shifts to match, and gains one tile on the other axis.
            list[split] = list[index];

            ref Dispatch rem = ref list[index];
            ref Dispatch cor = ref list[split];

            if (quadrant == 0)
            {
                cor.Z = Math.Min(rem.Z, corner);
                rem.Z -= cor.Z;
                cor.OffsetY = rem.OffsetY + rem.Z;
                cor.OffsetX--;
                cor.Y += 1;
            }
            else if (quadrant == 1)
            {
                cor.Y = Math.Min(rem.Y, corner);
                rem.Y -= cor.Y;
                cor.OffsetX = rem.OffsetX + rem.Y;
                cor.Z++;
            }
            else if (quadrant == 2)
            {
                cor.Y = Math.Min(rem.Y, corner);
                rem.Y -= cor.Y;
                rem.OffsetX += cor.Y;
                cor.Z++;
                cor.OffsetY--;
            }
            else
            {
                cor.Z = Math.Min(rem.Z, corner);
                rem.Z -= cor.Z;
                rem.OffsetY += cor.Z;
                cor.Y += 1;
            }

            // Empty entries are overwritten by the last one, so count stays exact but the order is
            // not fixed.
            if (cor.Y <= 0 || cor.Z <= 0) list[split] = list[--count];
            if (rem.Y <= 0 || rem.Z <= 0) list[index] = list[--count];
        }

        for (int i = 0; i < count; i++)
        {
            // Offsets stay in tiles until this point.
            list[i].OffsetX *= WaveSize;
            list[i].OffsetY *= WaveSize;
        }

        return count;
    }
}
