/*
 * Checks that an ellipse box and a plain line survive conversion to their stored issue records and
 * back into drawable markups, keeping shape, position, size, angle and end point. Vectors are
 * compared within 1e-5 and the angle to three decimal places, so tiny float differences from the
 * round trip don't fail the test.
 */
using markup;
using UnityEngine;
using Xunit;

namespace Viewer.Tests
{
    public class MarkupRecordTests
    {
        [Fact]
        public void ABoxAndALineComeBackFromTheirIssueRecords()
        {
            var box = new RectMarkupData(eRectType.ELLIPSE, new Vector2(0.5f, 0.25f), new Vector2(0.2f, 0.1f), 30f);
            var back = Assert.IsType<MPRect>(box.Convert2Raw().GetDrawbleMarkup());
            Assert.Equal(eRectType.ELLIPSE, back.RectType);
            Assert.True((back.Center - box.center).magnitude < 1e-5f && (back.Size - box.size).magnitude < 1e-5f);
            Assert.Equal(30f, back.Angle, 3);

            var line = new ArrowMarkupData(new Vector2(0.1f, 0.1f), new Vector2(0.4f, 0.3f));
            var arrow = Assert.IsType<MPArrow>(line.Convert2Raw().GetDrawbleMarkup());
            // A line made as ArrowMarkupData comes back with no arrow head.
            Assert.False(arrow.IsArrow);
            Assert.Equal(line.pos2, arrow.pos2);
        }
    }
}
