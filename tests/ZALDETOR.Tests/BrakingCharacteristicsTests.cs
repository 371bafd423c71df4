/*
 * Checks that BrakingCharacteristics parses a CSV of per-joint braking rows into joint entries in
 * file order. It also checks that this content survives being written out with ToCsv and parsed
 * again.
 */
using System.Linq;
using Xunit;
using ZALDETOR.Dialogs;

namespace ZALDETOR.Tests {
    public class BrakingCharacteristicsTests {
        [Fact]
        public void CsvRoundTripKeepsJointsKeysValuesAndEnabled() {
            // Each row gives one (speed, extension, payload) key of a joint, and an empty distance
            // or time cell leaves that key out of the matching table. So A1 has two distances but
            // one time, A2 the reverse, and the disabled A3 has neither.
            var csv = "joint,type,enabled,speed,extension,payload,distance,time\n" +
                      "A1,RevoluteJoint,1,100,33,100,0.52,0.31\n" +
                      "A1,RevoluteJoint,1,100,66,100,0.3333333333333333,\n" +
                      "A2,PrismaticJoint,1,100,33,100,0.125,0.2\n" +
                      "A2,PrismaticJoint,1,100,66,100,,0.25\n" +
                      "A3,RevoluteJoint,0,,,,,\n";
            // Keys are built in the CSV's column order (speed, extension, payload), so k33 matches
            // the rows with extension 33 and k66 those with 66.
            var k33 = new BrakingCharacteristics.Key(100, 33, 100);
            var k66 = new BrakingCharacteristics.Key(100, 66, 100);

            // Both passes use the same checks, so the output of ToCsv must parse back to exactly
            // the same joints, flags and tables.
            void Check(BrakingCharacteristics bc) {
                Assert.Equal(new[] { "A1", "A2", "A3" }, bc.JointData.Select(x => x.JointName));
                Assert.Equal(new[] { JointType.RevoluteJoint, JointType.PrismaticJoint, JointType.RevoluteJoint }, bc.JointData.Select(x => x.JointType).ToArray()); // array: else xunit under Mono sees the expected enums as ints
                Assert.Equal(new[] { true, true, false }, bc.JointData.Select(x => x.Enabled));

                var a1 = bc.JointData[0];
                Assert.Equal(2, a1.StoppingDistances.Count);
                Assert.Equal(0.52, a1.StoppingDistances[k33]);
                // The 16-digit cell must come back as exactly 1.0 / 3 in the second pass as well,
                // so ToCsv must write enough digits to restore the double.
                Assert.Equal(1.0 / 3, a1.StoppingDistances[k66]);
                Assert.Single(a1.StoppingTimes);
                Assert.Equal(0.31, a1.StoppingTimes[k33]);

                var a2 = bc.JointData[1];
                Assert.Single(a2.StoppingDistances);
                Assert.Equal(0.125, a2.StoppingDistances[k33]);
                Assert.Equal(2, a2.StoppingTimes.Count);
                Assert.Equal(0.2, a2.StoppingTimes[k33]);
                Assert.Equal(0.25, a2.StoppingTimes[k66]);

                Assert.Empty(bc.JointData[2].StoppingDistances);
                Assert.Empty(bc.JointData[2].StoppingTimes);
            }

            var parsed = BrakingCharacteristics.FromCsv(csv);
            Check(parsed);
            Check(BrakingCharacteristics.FromCsv(parsed.ToCsv()));
        }
    }
}
