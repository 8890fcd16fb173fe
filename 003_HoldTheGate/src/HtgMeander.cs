/*
 * Draws the band with Painter2D whenever the element's visuals are regenerated. The grid size
 * comes from the content height. A belt rule runs the full width, and as many whole key repeats as
 * fit are centred above it, all in one stroked path.
 */
using UnityEngine;
using UnityEngine.UIElements;

namespace HoldTheGate
{
    /// <summary>
    /// A bronze band: the Hellenic meander repeated along its width, with a full rule near the bottom edge. The
    /// height sets the size of the grid, so the band stays crisp at any width.
    ///
    /// The pattern is a running meander, encoded as a key path on a grid seven steps high: a line runs up the
    /// outside, across the top, down, and spirals inward.
    /// </summary>
    public sealed class HtgMeander : VisualElement
    {
        private static readonly Vector2[] Key =
        {
            new Vector2(0, 6), new Vector2(0, 0), new Vector2(6, 0), new Vector2(6, 4), new Vector2(2, 4), new Vector2(2, 2), new Vector2(4, 2),
        };

        public HtgMeander()
        {
            AddToClassList("htg-meander");
            pickingMode = PickingMode.Ignore;
            generateVisualContent += Draw;
        }

        private void Draw(MeshGenerationContext mgc)
        {
            Rect r = contentRect;
            if (r.height < 2f || r.width < 2f) return;

            //seven grid squares tall, each repeat eight wide, centred in the band
            float p = r.height / 7f;
            // Example: a 14-pixel band gives a p of 2 and a 16-pixel repeat; the key spans 7 of
            // its 8 squares, leaving a one-square gap.
            float pitch = 8f * p;
            Painter2D pen = mgc.painter2D;

            Color c = resolvedStyle.color;
            // A fully transparent style colour falls back to bronze.
            if (c.a <= 0f) c = HtgTheme.Bronze;
            pen.strokeColor = c;
            pen.lineWidth = Mathf.Max(1f, p * 0.9f);
            pen.lineJoin = LineJoin.Miter;
            pen.lineCap = LineCap.Butt;

            pen.BeginPath();
            //belt rule under the meander
            float rule = r.yMin + 6.5f * p;
            pen.MoveTo(new Vector2(r.xMin, rule));
            pen.LineTo(new Vector2(r.xMax, rule));

            int reps = Mathf.FloorToInt((r.width - p) / pitch);
            // With 100 pixels of width, reps is floor(98 / 16) = 6. The pattern, 6 × 16 - 2 = 94
            // pixels wide without the last gap, starts 3 pixels in.
            float x0 = r.xMin + (r.width - reps * pitch + p) * 0.5f;
            for (int i = 0; i < reps; i++)
            {
                float ox = x0 + i * pitch;
                pen.MoveTo(new Vector2(ox + (Key[0].x + 0.5f) * p, r.yMin + (Key[0].y + 0.5f) * p));
                for (int k = 1; k < Key.Length; k++)
                    pen.LineTo(new Vector2(ox + (Key[k].x + 0.5f) * p, r.yMin + (Key[k].y + 0.5f) * p));
            }
            pen.Stroke();
        }
    }
}
