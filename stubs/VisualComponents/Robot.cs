// Stand-in for the Visual Components API (VisualComponents.Create3D), which cannot be had here:
// a robot whose joints drive the degrees of freedom of its nodes.
using System;
using System.Collections.Generic;

namespace VisualComponents.Create3D
{
  /// <summary>
  /// Joints wrap Dof objects: setting a joint's Value sets its Dof, and a ServoController forwards
  /// each Dof's ValueChanged as DofValueChanged. A node that holds a Dof adds the Dof's Motion to
  /// its placement. Motion rotates by the value about the joint axis or moves along it; Z also
  /// covers the axis choices without a case of their own. GetRobot gives the Robot set on a
  /// SimComponent, or null.
  /// </summary>
  public enum JointType { Rotational, Translational }

  public enum JointAxis { DegreesOfFreedom, X, Y, Z, Negative, NegativeX, NegativeY, NegativeZ }

  public enum DegreeOfFreedom { X, Y, Z, A, B, C }

  public interface IDof
  {
    double Value { get; }
    JointAxis JointAxis { get; }
    DegreeOfFreedom JogDegreeOfFreedom { get; }
    int DegreeOfFreedomSign { get; }
  }

  /// <summary>A degree of freedom: degrees about, or millimetres along, its axis (X, Y, Z or their negatives).</summary>
  public class Dof : IDof
  {
    private double m_value;

    public Dof(JointType type, JointAxis axis)
    {
      Type = type;
      JointAxis = axis;
      DegreeOfFreedomSign = 1;
    }

    public event EventHandler ValueChanged;

    public JointType Type { get; private set; }
    public JointAxis JointAxis { get; private set; }
    public DegreeOfFreedom JogDegreeOfFreedom { get; set; }
    public int DegreeOfFreedomSign { get; set; }

    public double Value
    {
      get { return m_value; }
      set
      {
        if (m_value == value)
          return;
        m_value = value;
        ValueChanged?.Invoke(this, EventArgs.Empty);
      }
    }

    public Matrix Motion()
    {
      Vector3 axis;
      switch (JointAxis)
      {
        case JointAxis.X: axis = new Vector3(1, 0, 0); break;
        case JointAxis.Y: axis = new Vector3(0, 1, 0); break;
        case JointAxis.NegativeX: axis = new Vector3(-1, 0, 0); break;
        case JointAxis.NegativeY: axis = new Vector3(0, -1, 0); break;
        case JointAxis.NegativeZ: axis = new Vector3(0, 0, -1); break;
        default: axis = new Vector3(0, 0, 1); break;
      }
      Matrix m = new Matrix();
      if (Type == JointType.Rotational)
        m.SetAxisAngle(new Vector3(axis.X, axis.Y, axis.Z, m_value));
      else
        m.SetP(axis * m_value);
      return m;
    }
  }

  public interface IJoint
  {
    string Name { get; }
    JointType Type { get; }
    IDof Dof { get; }
    double Value { get; }
    double MinValue { get; }
    double MaxValue { get; }
    double MaxSpeed { get; }
  }

  public class Joint : IJoint
  {
    public Joint(string name, Dof dof, double minValue, double maxValue, double maxSpeed)
    {
      Name = name;
      Dof = dof;
      MinValue = minValue;
      MaxValue = maxValue;
      MaxSpeed = maxSpeed;
    }

    public string Name { get; private set; }
    public JointType Type { get { return ((Dof)Dof).Type; } }
    public IDof Dof { get; private set; }
    public double MinValue { get; private set; }
    public double MaxValue { get; private set; }
    public double MaxSpeed { get; private set; }

    public double Value
    {
      get { return Dof.Value; }
      set { ((Dof)Dof).Value = value; }
    }
  }

  public interface IRobotController
  {
    IList<IJoint> Joints { get; }
  }

  public interface IServoController : IRobotController
  {
    event EventHandler DofValueChanged;
  }

  public class ServoController : IServoController
  {
    public ServoController(IList<IJoint> joints)
    {
      Joints = joints;
      foreach (IJoint joint in joints)
        ((Dof)joint.Dof).ValueChanged += (sender, e) => DofValueChanged?.Invoke(this, e);
    }

    public event EventHandler DofValueChanged;

    public IList<IJoint> Joints { get; private set; }
  }

  public interface IRobot
  {
    IRobotController RobotController { get; }
  }

  public class Robot : IRobot
  {
    public Robot(IRobotController controller) { RobotController = controller; }
    public IRobotController RobotController { get; private set; }
  }

  public static class RobotExtensions
  {
    /// <summary>The robot of a robot component, else null.</summary>
    public static IRobot GetRobot(this ISimComponent component)
    {
      SimComponent simComponent = component as SimComponent;
      return simComponent == null ? null : simComponent.Robot;
    }
  }
}
