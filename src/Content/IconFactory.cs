/*
 * Produces the mod's icon sprites, either by decoding PNGs embedded in the assembly or by drawing
 * pixels on the CPU. Drawn icons follow one of two paths. Canvas icons start from NewCanvas, layer
 * orbs with DrawOrb and Blend, and finish in ToSprite as a square texture with no mipmaps. Shape
 * sprites come from Paint, which calls a per-pixel shade function over normalized coordinates and
 * builds a mipmapped texture. Every texture and sprite made here is flagged DontUnloadUnusedAsset,
 * so unused-asset cleanup does not unload it.
 */
using System.IO;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace ElementalWeave.Content
{
    internal static class IconFactory
    {
        /// <summary>
        /// Looks up the resource "ElementalWeave.Icons.&lt;name&gt;.png" and returns null when that
        /// resource is missing or the bytes do not decode as an image.
        /// </summary>
        internal static Sprite Embedded(string name)
        {
            var asm = typeof(IconFactory).Assembly;
            using (var stream = asm.GetManifestResourceStream("ElementalWeave.Icons." + name + ".png"))
            {
                if (stream == null) return null;
                var bytes = new byte[stream.Length];
                int got = 0;
                // Stream.Read may return fewer bytes than asked, so the loop keeps reading until
                // the buffer is full or the stream reports no more data.
                while (got < bytes.Length)
                {
                    int read = stream.Read(bytes, got, bytes.Length - got);
                    if (read <= 0) break;
                    got += read;
                }
                // The 2x2 size is only a placeholder, because LoadImage resizes the texture to the
                // decoded image.
                var texture = new Texture2D(2, 2, TextureFormat.RGBA32, true)
                {
                    wrapMode = TextureWrapMode.Clamp,
                    filterMode = FilterMode.Trilinear
                };
                if (!ImageConversion.LoadImage(texture, bytes)) return null;
                texture.name = "texElementalWeave_" + name;
                texture.hideFlags = HideFlags.DontUnloadUnusedAsset;
                var sprite = Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height), new Vector2(0.5f, 0.5f), 100f);
                sprite.hideFlags = HideFlags.DontUnloadUnusedAsset;
                return sprite;
            }
        }

        // Three orbs in a triangle, one per color.
        internal static Sprite WeaveIcon(Color a, Color b, Color c)
        {
            Color[] px = NewCanvas(128);
            // SetPixels fills rows from the bottom, so y = 88 puts this orb at the top and the
            // other two form the lower corners.
            DrawOrb(px, 128, new Vector2(64f, 88f), 24f, a);
            DrawOrb(px, 128, new Vector2(40f, 46f), 24f, b);
            DrawOrb(px, 128, new Vector2(88f, 46f), 24f, c);
            return ToSprite(px, 128);
        }

        static readonly Color Background = new Color(0.07f, 0.08f, 0.11f, 1f);
        static readonly Color Frame = new Color(0.22f, 0.24f, 0.3f, 1f);

        /// <summary>
        /// Fills a 4-pixel frame border and a background that darkens toward the edges; at the
        /// center the vignette is 1, and at a distance of size*0.7 (about 89.6 px for 128) it drops
        /// to 0.65.
        /// </summary>
        static Color[] NewCanvas(int size)
        {
            float half = size * 0.5f;
            Color[] px = new Color[size * size];
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    bool inFrame = x < 4 || y < 4 || x >= size - 4 || y >= size - 4;
                    float dist = Vector2.Distance(new Vector2(x, y), new Vector2(half, half));
                    float vignette = 1f - 0.35f * (dist / (size * 0.7f));
                    px[y * size + x] = inFrame ? Frame : Background * vignette;
                    // Multiplying a Color by a float also scales its alpha, so alpha is reset to
                    // keep the canvas opaque.
                    px[y * size + x].a = 1f;
                }
            return px;
        }

        // A shaded orb: a soft glow outside the rim, shading and a highlight
        // toward the top-left.
        static void DrawOrb(Color[] pixels, int size, Vector2 center, float radius, Color color)
        {
            float glowR = radius * 1.6f;
            Vector2 dotCenter = center + new Vector2(-radius * 0.35f, radius * 0.35f);
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    Vector2 p = new Vector2(x, y);
                    float dist = Vector2.Distance(p, center);
                    // Pixels beyond 1.6 radii are left untouched, which keeps the orb inside its
                    // glow circle.
                    if (dist > glowR) continue;
                    Color dst = pixels[y * size + x];
                    if (dist > radius)
                    {
                        // Halo: brightest right at the rim.
                        float falloff = 1f - (dist - radius) / (glowR - radius);
                        pixels[y * size + x] = Blend(dst, new Color(color.r, color.g, color.b, 0.55f * falloff * falloff));
                        continue;
                    }
                    // Shading is measured from dotCenter, which sits up and to the left of the
                    // center because y grows upward, so that side is lit and the far side darkens
                    // toward color*0.45.
                    float light = 1f - 0.55f * (Vector2.Distance(p, dotCenter) / (radius * 1.6f));
                    Color body = Color.Lerp(color * 0.45f, Color.Lerp(color, Color.white, 0.35f), Mathf.Clamp01(light));
                    float highlight = Mathf.Clamp01(1f - Vector2.Distance(p, dotCenter) / (radius * 0.35f));
                    body = Color.Lerp(body, Color.white, highlight * highlight);
                    // Antialiases the rim: alpha is 1 well inside, 0.5 exactly at the radius and 0
                    // half a pixel outside.
                    float edge = Mathf.Clamp01(radius - dist + 0.5f);
                    pixels[y * size + x] = Blend(dst, new Color(body.r, body.g, body.b, edge));
                }
        }

        internal static Sprite OrbIcon(Color color)
        {
            Color[] px = NewCanvas(128);
            DrawOrb(px, 128, new Vector2(64f, 64f), 40f, color);
            return ToSprite(px, 128);
        }

        internal static Sprite Circle(int size)
        {
            Color[] pixels = new Color[size * size];
            // Subtracting one pixel keeps the antialiased edge inside the texture, and shifting
            // the center by half a pixel centers the disc on the pixel grid.
            float radius = size * 0.5f - 1f;
            Vector2 center = new Vector2(size * 0.5f - 0.5f, size * 0.5f - 0.5f);
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    float dist = Vector2.Distance(new Vector2(x, y), center);
                    float alpha = Mathf.Clamp01(radius - dist + 0.5f);
                    pixels[y * size + x] = new Color(1f, 1f, 1f, alpha);
                }
            return ToSprite(pixels, size);
        }

        internal static Sprite WhiteSquare()
        {
            // An opaque 8x8 white texture.
            Color[] pixels = new Color[8 * 8];
            for (int i = 0; i < pixels.Length; i++) pixels[i] = Color.white;
            return ToSprite(pixels, 8);
        }

        // Procedural sprites, shaded per pixel over a [-1, 1] square.
        internal static Sprite SoftGlow()
        {
            // Alpha is (1 - r)^2.2, so it is 1 at the center and fades to 0 at r = 1.
            return Paint(64, 64, (x, y) => new Color(1f, 1f, 1f, Mathf.Pow(Mathf.Clamp01(1f - Len(x, y)), 2.2f)));
        }

        internal static Sprite OrbBall()
        {
            return Paint(64, 64, (x, y) =>
            {
                float r = Len(x, y);
                // Light comes from the point (-0.35, 0.4), up and to the left; a Gaussian glint
                // ring near r = 0.86 brightens the rim before the edge cuts off at r = 0.94.
                float sun = Mathf.Clamp01(1f - Len(x + 0.35f, y - 0.4f) / 1.35f);
                float glint = 0.45f * Mathf.Exp(-Mathf.Pow((r - 0.86f) / 0.07f, 2f));
                float value = Mathf.Clamp01(Mathf.Lerp(0.42f, 1f, sun) + glint);
                return new Color(value, value, value, Edge(0.94f - r));
            });
        }

        internal static Sprite Ring()
        {
            // A band 0.14 units wide centered on r = 0.84.
            return Paint(64, 64, (x, y) => new Color(1f, 1f, 1f, Edge(0.07f - Mathf.Abs(Len(x, y) - 0.84f))));
        }

        internal static Sprite Snowflake()
        {
            return Paint(64, 64, (x, y) =>
            {
                Vector2 p = new Vector2(x, y);
                // The start value 99 stands for "no shape yet"; d then becomes the smallest signed
                // distance to any stroke.
                float d = 99f;
                for (int arm = 0; arm < 6; arm++)
                {
                    float ang = arm * Mathf.PI / 3f;
                    Vector2 along = new Vector2(Mathf.Cos(ang), Mathf.Sin(ang));
                    // Each of the six arms is a stroke 0.9 long and 0.07 thick; at 0.52 along the
                    // arm two 0.3-long branches fork off at plus and minus 45 degrees.
                    d = Mathf.Min(d, Segment(p, Vector2.zero, along * 0.9f) - 0.07f);
                    for (int fork = -1; fork <= 1; fork += 2)
                    {
                        Vector2 joint = along * 0.52f;
                        float cut = ang + fork * Mathf.PI / 4f;
                        d = Mathf.Min(d, Segment(p, joint, joint + new Vector2(Mathf.Cos(cut), Mathf.Sin(cut)) * 0.3f) - 0.05f);
                    }
                }
                // A central disc of radius 0.2 at 80% opacity fills in the hub where the arms
                // meet.
                return new Color(1f, 1f, 1f, Mathf.Max(Edge(-d), 0.8f * Edge(0.2f - Len(x, y))));
            });
        }

        internal static Sprite Flame()
        {
            return Paint(48, 64, (x, y) =>
            {
                // Above y = -0.42 the half-width tapers from 0.55 down to 0 at y = 0.95 (-0.42 +
                // 1.37); below that line the shape is a circle of radius 0.55, which rounds off
                // the base.
                float dist = y >= -0.42f
                    ? Mathf.Abs(x) - 0.55f * Mathf.Pow(1f - Mathf.Clamp01((y + 0.42f) / 1.37f), 0.75f)
                    : Len(x, y + 0.42f) - 0.55f;
                float lobe = Mathf.Clamp01(1f - Len(x * 2f, (y + 0.3f) * 1.2f));
                float value = Mathf.Lerp(0.75f, 1f, lobe);
                return new Color(value, value, value, Edge(-dist));
            });
        }

        internal static Sprite Keycap()
        {
            return Paint(64, 64, (x, y) =>
            {
                // A signed distance to a square of half-size 0.74 whose corners are rounded by
                // 0.2; it is negative inside.
                float hx = Mathf.Max(Mathf.Abs(x) - 0.74f, 0f);
                float hy = Mathf.Max(Mathf.Abs(y) - 0.74f, 0f);
                float inRect = Mathf.Max(Mathf.Abs(x) - 0.74f, Mathf.Abs(y) - 0.74f);
                float dist = Len(hx, hy) + Mathf.Min(inRect, 0f) - 0.2f;
                // From dist = -0.1 to -0.06 the value rises to the light rim value 0.92; the face
                // inside gets lighter near the top (lift) and darker near the bottom (press).
                float rim = Mathf.Clamp01((dist + 0.1f) / 0.04f);
                float lift = 0.1f * Mathf.Clamp01((y - 0.5f) / 0.3f);
                float press = 0.07f * Mathf.Clamp01((-0.62f - y) / 0.2f);
                float value = Mathf.Lerp(0.16f + lift - press, 0.92f, rim);
                return new Color(value, value, value, Edge(-dist));
            });
        }

        static float Len(float x, float y)
        {
            return Mathf.Sqrt(x * x + y * y);
        }

        static float Edge(float inside)
        {
            // Scaling by 32 makes the soft edge about 1/32 units wide, which is one pixel on a
            // 64-pixel side (2/64).
            return Mathf.Clamp01(inside * 32f + 0.5f);
        }

        /// <summary>
        /// Returns the distance from p to the segment ab; the projection parameter is clamped so
        /// points beyond either end measure to that endpoint.
        /// </summary>
        static float Segment(Vector2 p, Vector2 a, Vector2 b)
        {
            Vector2 ab = b - a;
            float t = Mathf.Clamp01(Vector2.Dot(p - a, ab) / ab.sqrMagnitude);
            return (p - (a + ab * t)).magnitude;
        }

        static Sprite Paint(int width, int height, System.Func<float, float, Color> shade)
        {
            Color[] pixels = new Color[width * height];
            float aspect = width / (float)height;
            for (int py = 0; py < height; py++)
                for (int px = 0; px < width; px++)
                {
                    // Pixel centers map to [-1, 1] on the longer axis, and the shorter axis is
                    // scaled so units stay square; for 48x64 the aspect is 0.75, so x spans about
                    // ±0.75 and y spans ±1.
                    float x = ((px + 0.5f) / width * 2f - 1f) * Mathf.Min(aspect, 1f);
                    float y = ((py + 0.5f) / height * 2f - 1f) / Mathf.Max(aspect, 1f);
                    pixels[py * width + px] = shade(x, y);
                }
            var texture = new Texture2D(width, height, TextureFormat.RGBA32, true)
            {
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Trilinear
            };
            texture.SetPixels(pixels);
            // Generates mipmaps for the trilinear filter and keeps the texture readable.
            texture.Apply(true, false);
            texture.hideFlags = HideFlags.DontUnloadUnusedAsset;
            var sprite = Sprite.Create(texture, new Rect(0f, 0f, width, height), new Vector2(0.5f, 0.5f), 100f);
            sprite.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return sprite;
        }

        static Color Blend(Color dst, Color src)
        {
            float a = src.a;
            // The usual "over" blend on color; the result's alpha is the larger of the two alphas.
            return new Color(src.r * a + dst.r * (1f - a), src.g * a + dst.g * (1f - a), src.b * a + dst.b * (1f - a), Mathf.Max(dst.a, a));
        }

        static Sprite ToSprite(Color[] pixels, int size)
        {
            var texture = new Texture2D(size, size, TextureFormat.RGBA32, false)
            {
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear
            };
            texture.SetPixels(pixels);
            texture.Apply(false, false);
            texture.hideFlags = HideFlags.DontUnloadUnusedAsset;
            // Every sprite here uses a centered pivot and 100 pixels per unit.
            var sprite = Sprite.Create(texture, new Rect(0f, 0f, size, size), new Vector2(0.5f, 0.5f), 100f);
            sprite.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return sprite;
        }
    }
}
