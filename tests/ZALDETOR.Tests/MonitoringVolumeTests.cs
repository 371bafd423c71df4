/*
 * Tests the hull and area helpers on fixed points. It then checks a monitoring volume in a running
 * host: its state and line colour while it overlaps the active robot, after it is moved away, and
 * after its mode control is set to empty.
 */
using System.Linq;
using VisualComponents.Create3D;
using Xunit;

namespace ZALDETOR.Tests
{
    public class MonitoringVolumeTests
    {
        [Fact]
        public void HullLeavesOutInnerPointsAndKeepsTheRingsOrder()
        {
            // (5, 5) and (2, 7) lie inside the square that the other points span, and (10, 0, 0)
            // and (10, 0, 9) differ only in Z. So the hull should keep four XY corners, each once.
            var points = new[] { new Vector3(5, 5, 0), new Vector3(10, 10, 3), new Vector3(0, 10, 0), new Vector3(2, 7, 0),
                                 new Vector3(10, 0, 0), new Vector3(0, 0, 0), new Vector3(10, 0, 9) };

            var hull = QuickHull.ComputeHull(points);

            // The corners are expected to start at the origin and run counterclockwise; the
            // XY-only strings show that Z plays no part.
            Assert.Equal(new[] { "0 0", "10 0", "10 10", "0 10" }, hull.Select(p => p.X + " " + p.Y));
            Assert.Empty(QuickHull.ComputeHull(new Vector3[0]));
        }

        [Fact]
        public void ContourAreaOfASquareMetre()
        {
            // A 1000 mm square closed by repeating its first point: 1000 × 1000 mm² = 1 000 000
            // mm² = 1 m².
            var square = new[] { new Vector3(0, 0, 0), new Vector3(1000, 0, 0), new Vector3(1000, 1000, 0), new Vector3(0, 1000, 0), new Vector3(0, 0, 0) };

            Assert.Equal(1.0, Contour.CalculateArea(square));
            // The reversed ring must give the same positive area, so the winding direction cannot
            // flip the sign.
            Assert.Equal(1.0, Contour.CalculateArea(square.Reverse().ToArray()));
        }

        [Fact]
        public void VolumeBesideAnActiveRobotIsViolatedAndOneFarAwayIsOk()
        {
            using (var host = new Host())
            {
                // A 1000 mm cube at the volume's own place overlaps the contour of the robot once
                // SSM is on, so the volume starts violated and red.
                host.Set(host.Volume, CASdefines.monitoringVolumeSize, new Vector3(1000, 1000, 1000));
                host.Set(host.Robot, CASdefines.ssmActive, true);
                var volume = SSMPlugin.Volumes().Single();
                Assert.Equal(MonitoringState.STATE_VIOLATED, volume.State);
                Assert.Equal("red", LineMaterial(host.Volume));

                Matrix far = new Matrix();
                far.SetP(new Vector3(5000, 0, 0));
                host.Volume.TransformationInReference = far;
                host.Set(host.Robot, CASdefines.showAccumulatedSafetyArea, false);

                // its projection on the robot's plane: the footprint 4500..5500 mm in front of the robot
                var projection = host.Volume.Features.OfType<IExtrudeFeature>().Single(f => f.Name == "Robot");
                var ring = ((ILineSet)((IGeometryFeature)projection.Children[0]).Geometry.GeometrySets[0]).Lines.Single();
                // Five points for a square footprint: the four corners plus the first one again to
                // close the ring, as in the area test.
                Assert.Equal(5, ring.Length);
                Assert.Equal(new[] { 4500.0, 5500.0 }, new[] { ring.Min(p => p.X), ring.Max(p => p.X) });
                Assert.Equal(MonitoringState.STATE_OK, volume.State);
                Assert.Equal("blue", LineMaterial(host.Volume));

                host.Set(host.Volume, CASdefines.monitoringVolumeModeControl, "");
                Assert.Equal("orange", LineMaterial(host.Volume));
            }
        }

        /// <summary>
        /// Reads the material name of the line set drawn by the volume's "Volume" feature; the
        /// tests treat this name as the volume's shown colour.
        /// </summary>
        private static string LineMaterial(ISimComponent volume)
        {
            return ((ILineSet)((IGeometryFeature)volume.FindFeature("Volume")).Geometry.GeometrySets[0]).Material.Name;
        }
    }
}
