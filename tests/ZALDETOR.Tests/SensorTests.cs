/*
 * Checks the robot's sensor selection against a sensor component inside a Host. Picking a named
 * sensor copies its C, Z_S and T_R values onto the robot and widens the sensor safety contour. A
 * manual edit switches the name to "<custom>". Later changes made on the sensor component reach
 * the robot.
 */
using System.Linq;
using VisualComponents.Create3D;
using Xunit;

namespace ZALDETOR.Tests
{
    public class SensorTests
    {
        [Fact]
        public void ChoosingASensorCopiesItsValuesAndAManualEditShowsCustom()
        {
            using (var host = new Host())
            {
                host.Set(host.Robot, CASdefines.ssmActive, true);
                // Baseline radius before any sensor is chosen, so later asserts measure only the
                // growth.
                double radius = host.ContourRadius(CASdefines.safetyContourSensor);

                host.Set(host.Robot, CASdefines.sensorName, "Light Curtain");
                Assert.Equal(new[] { 128.0, 100.0, 0.1 }, new[] { host.Get<double>(host.Robot, CASdefines.sensorC),
                    host.Get<double>(host.Robot, CASdefines.sensorZ_S), host.Get<double>(host.Robot, CASdefines.sensorT_R) });
                // The speed term is 1600 mm/s times 0.1 s, giving 160, so the contour grows by 388
                // in total.
                Assert.Equal(radius + 128.0 + 100.0 + 160.0, host.ContourRadius(CASdefines.safetyContourSensor), 0); // C + Z_S + 1.6 m/s * 0.1 s

                host.Set(host.Robot, CASdefines.sensorC, 200.0);
                Assert.Equal("<custom>", host.Get<string>(host.Robot, CASdefines.sensorName));
                Assert.Equal(200.0, host.Get<double>(host.Robot, CASdefines.sensorC));

                host.Set(host.Robot, CASdefines.sensorName, "<default>");
                Assert.Equal(radius, host.ContourRadius(CASdefines.safetyContourSensor), 0);
                // Editing a value while "<default>" is selected does not switch the name to
                // "<custom>", unlike the edit above.
                host.Set(host.Robot, CASdefines.sensorT_R, 0.0);
                Assert.Equal("<default>", host.Get<string>(host.Robot, CASdefines.sensorName));
            }
        }

        [Fact]
        public void ChangesOnTheSensorReachTheRobotsThatChoseIt()
        {
            using (var host = new Host())
            {
                host.Set(host.Robot, CASdefines.ssmActive, true);
                host.Set(host.Robot, CASdefines.sensorName, "Light Curtain");

                // The value set on the sensor is mirrored onto the robot. The name stays "Light
                // Curtain", so this pushed change does not count as a manual edit.
                host.Set(host.Sensor, CASdefines.sensorC, 300.0);
                Assert.Equal(300.0, host.Get<double>(host.Robot, CASdefines.sensorC));
                Assert.Equal("Light Curtain", host.Get<string>(host.Robot, CASdefines.sensorName));

                host.Sensor.Name = "Curtain 2";
                Assert.Equal("Curtain 2", host.Get<string>(host.Robot, CASdefines.sensorName));
                // The allowed names list the renamed sensor between "<default>" and "<custom>".
                var sensorNames = ((IProperty<string>)host.Robot.GetProperty(CASdefines.sensorName)).AllowedValues;
                Assert.Equal(new[] { "<default>", "Curtain 2", "<custom>" }, sensorNames.Select(v => v.Value));

                host.Set(host.Sensor, CASdefines.sensorT_R, 0.2);
                Assert.Equal(0.2, host.Get<double>(host.Robot, CASdefines.sensorT_R));
            }
        }
    }
}
