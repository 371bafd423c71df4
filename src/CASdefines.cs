/*
 * Gathers the string names shared across the plugin: component property names, node and contour
 * names, and labels. Names built from tabPrefix all begin with "ZALDETOR::", e.g. urdf evaluates
 * to "ZALDETOR::URDF"; the others are bare strings. CASsensor finds and creates its sensor
 * properties through these names, so changing a value here means properties already stored under
 * the old name are no longer found.
 */
using System;

namespace ZALDETOR
{
  public class CASdefines
  {
    public CASdefines()
    {
    }

    /// <summary>
    /// Not joined with tabPrefix; its trailing space lets text follow it directly.
    /// </summary>
    public static String msPrefix = "[ZALDETOR] ";
    /// <summary>
    /// Prefix of every name below that is built from it, so changing it renames all of those at
    /// once.
    /// </summary>
    public static String tabPrefix = "ZALDETOR::";
    public static String urdf = tabPrefix + "URDF";
    public static String bc = tabPrefix + "BC";
    public static String ssmActive = tabPrefix + "Activate SSM";
    public static String showCollisionVolume = tabPrefix + "Collision Volume";
    public static String showCurrentSafetyVolume = tabPrefix + "Safety Volume (3D)";
    public static String showCurrentSafetyArea = tabPrefix + "Safety Contour (2D)";
    public static String showAccumulatedSafetyArea = tabPrefix + "Accumulate";
    public static String clearButton = tabPrefix + "Clear";
    public static String editButton = tabPrefix + "Edit...";
    public static String exportButton = tabPrefix + "Export...";
    /// <summary>
    /// The contour and volume names from here to collisionVolume carry no prefix, unlike the
    /// property names around them.
    /// </summary>
    public static String safetyContour = "innerArea";
    public static String safetyContourSensor = "sensorArea";
    public static String safetyContourAccumulated = "accumulatedInnerArea";
    public static String safetyContourSensorAccumulated = "accumulatedSensorArea";
    public static String safetyVolume = "safetyVolume";
    public static String collisionVolume = "collisionVolume";
    /// <summary>
    /// Hidden Boolean property that CASsensor creates with value true to mark a component as a
    /// sensor.
    /// </summary>
    public static String isSensor = tabPrefix + "Sensor";
    public static String sensorName = tabPrefix + "Current Sensor";
    /// <summary>
    /// Names of the three sensor parameter properties; CASsensor stores C and Z_S at 1000 times
    /// their SensorParams values and stores T_R unscaled.
    /// </summary>
    public static String sensorC = tabPrefix + "C";
    public static String sensorZ_S = tabPrefix + "Z_S";
    public static String sensorT_R = tabPrefix + "T_R";
    public static String payload = tabPrefix + "Payload";
    public static String payloadAuto = tabPrefix + "Autodetect Payload";
    public static String maxPayload = tabPrefix + "max. Payload";
    public static String maxExtension = tabPrefix + "max. Extension";
    public static String mass = tabPrefix + "Mass";
    public static String area = tabPrefix + "Area";
    public static String v_human = "Human Speed";
    public static String bcCoefficient = "BC Coefficient";
    public static String samplingAngle = "Sampling Angle";
    public static String precision = "Precision";
    public static String resolution3D = "3D Resolution";
    public static String resolution2D = "2D resolution";
    public static String isMonitoringVolume = tabPrefix + "MonitoringVolume";
    public static String monitoringVolumeShowProjection = tabPrefix + "Projection";
    public static String monitoringVolumeSize = tabPrefix + "Size";
    public static String monitoringVolumeState = tabPrefix + "State";
    public static String monitoringVolumeStateAccumulated = tabPrefix + "StateAccumulated";
    public static String monitoringVolumeMode = tabPrefix + "Mode";
    public static String monitoringVolumeModeControl = tabPrefix + "Type";
    /// <summary>
    /// These two are mode values rather than property names, so they have no prefix.
    /// </summary>
    public static String monitoringVolumeModeWorkspace = "Workspace";
    public static String monitoringVolumeModeSafetyspace = "Safetyspace";
  }
}
