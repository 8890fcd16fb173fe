/*
 * Draws the first-run guide's arrows inside a UI Toolkit element. Set keeps a copy of the given
 * segments and asks for a repaint. The generateVisualContent callback strokes each segment from
 * its first point to its second, ending in a V head, first dark and wide and then gold and narrow
 * on top.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

namespace HoldTheGate
{
    /// <summary>Arrows for the first-run guide, drawn as a Painter2D path.</summary>
    public sealed class GuideArrows : VisualElement
    {
        public GuideArrows()
        {
            AddToClassList("htg-first__arrows");
            // Pointer events pass through to whatever lies beneath the arrows.
            pickingMode = PickingMode.Ignore;
            generateVisualContent += Draw;
        }

        public void Set(List<(Vector2, Vector2)> segs)
        {
            // A new list on each call, so later edits to the caller's list do not change the
            // drawing.
            _segs = new List<(Vector2, Vector2)>();
            foreach (var s in segs) _segs.Add(s);
            MarkDirtyRepaint();
        }

        List<(Vector2, Vector2)> _segs = new List<(Vector2, Vector2)>();

        void Draw(MeshGenerationContext mgc)
        {
            var p = mgc.painter2D;
            p.lineJoin = LineJoin.Round;
            p.lineCap = LineCap.Round;
            // Dark underline, then gold over it.
            for (int pass = 0; pass < 2; pass++)
            {
                p.strokeColor = pass == 0 ? new Color(0, 0, 0, .65f) : new Color32(255, 211, 77, 255);
                p.lineWidth = pass == 0 ? 9 : 5;
                foreach (var (a, b) in _segs)
                {
                    var d = b - a;
                    // Segments under 2 px long (squared length below 4) are not drawn.
                    if (d.sqrMagnitude < 4) continue;
                    var n = d.normalized;
                    var side = new Vector2(-n.y, n.x);
                    p.BeginPath(); p.MoveTo(a); p.LineTo(b);
                    // The head: two strokes back from the tip, the same arrow at every size.
                    p.MoveTo(b - n * 22 + side * 12); p.LineTo(b);
                    p.LineTo(b - n * 22 - side * 12);
                    p.Stroke();
                }
            }
        }
    }
}
