/*
 * Wraps one simulation component as a sensor. Construction ensures the component has a hidden
 * sensor flag and three numeric parameter properties, and hooks their change events. SensorParams
 * reads and writes those properties, scaling C and Z_S by 1000. A change of the name or of a
 * parameter value moves a rename over to the robots that chose this sensor and has SSMPlugin
 * refresh its sensor names. ToXml writes the name and the parameters as a sensor element.
 */
using System;
using System.ComponentModel;

using VisualComponents.Create3D;
using VisualComponents.UX.Shared;

namespace ZALDETOR
{
  public partial class CASsensor
  {
    #region Members
    /// <summary>
    /// Name at the last handled change, compared with the current name to detect a rename.
    /// </summary>
    protected string m_name;

    public string Name
    {
      // Yields an empty string while no component is attached; the setter then does nothing.
      get
      {
        if (Component == null)
        {
          return "";
        }
        return Component.Name;
      }
      set
      {
        if (Component != null)
        {
          Component.Name = value;
        }
      }
    }

    public ISimComponent Component { get; set; }

    public SensorParams SensorParams
    {
      get
      {
        // Parameters whose property is missing keep the values from SensorParams.Default().
        SensorParams p = SensorParams.Default();
        IProperty prop = Component.GetProperty(CASdefines.sensorC);
        if (prop != null)
        {
          // The stored value is divided by 1000, e.g. a property value of 500 gives C = 0.5; Z_S
          // is converted the same way.
          p.C = Convert.ToDouble(prop.Value) / 1000.0;
        }
        prop = Component.GetProperty(CASdefines.sensorZ_S);
        if (prop != null)
        {
          p.Z_S = Convert.ToDouble(prop.Value) / 1000.0;
        }
        prop = Component.GetProperty(CASdefines.sensorT_R);
        if (prop != null)
        {
          // T_R is taken as stored, with no scaling.
          p.T_R = Convert.ToDouble(prop.Value);
        }
        return p;
      }
      set
      {
        // Writes only to properties typed as double; the factor 1000 undoes the getter's division,
        // e.g. C = 0.5 is stored as 500.
        IProperty<double> prop = Component.GetProperty(CASdefines.sensorC) as IProperty<double>;
        if (prop != null)
        {
          prop.Value = value.C * 1000.0;
        }
        prop = Component.GetProperty(CASdefines.sensorZ_S) as IProperty<double>;
        if (prop != null)
        {
          prop.Value = value.Z_S * 1000.0;
        }
        prop = Component.GetProperty(CASdefines.sensorT_R) as IProperty<double>;
        if (prop != null)
        {
          prop.Value = value.T_R;
        }
      }
    }
    #endregion

    #region Constructors
    public CASsensor(ISimComponent component)
    {
      Component = component;
      // Must run after Component is assigned, since it reads and creates properties on it.
      CreateProperties();
    }
    #endregion

    #region Methods
    protected void RemoveDeprecatedProperties()
    {
    }
    protected void CreateProperties()
    {
      RemoveDeprecatedProperties();
      // properties
      IProperty<string> propertyName = Component.GetProperty("Name") as IProperty<string>;
      m_name = propertyName.Value;
      propertyName.PropertyChanged += OnSensorPropertyChanged;

      IComponentProperty propertyIsSensor = Component.GetProperty(CASdefines.isSensor) as IComponentProperty;
      // Created only when absent, so an existing component keeps its stored flag; the settings
      // below are applied on every construction.
      if (propertyIsSensor == null)
      {
        propertyIsSensor = Component.CreateProperty(typeof(Boolean), PropertyConstraintType.None, CASdefines.isSensor) as IComponentProperty;
        propertyIsSensor.Value = true;
      }
      propertyIsSensor.IsPersistent = true;
      propertyIsSensor.IsVisible = false;
      propertyIsSensor.IsEditableDuringSimulation = false;
      propertyIsSensor.IsEditableWhenConnected = false;
      propertyIsSensor.IsEditableWhenDisconnected = false;

      IProperty<double> propertyC = Component.GetProperty(CASdefines.sensorC) as IProperty<double>;
      if (propertyC == null)
      {
        // Only a newly created property is marked persistent here; quantity, limits, unit and
        // editability are applied to existing ones too.
        propertyC = Component.CreateProperty(typeof(double), PropertyConstraintType.MinMax, CASdefines.sensorC) as IProperty<double>;
        propertyC.IsPersistent = true;
      }
      propertyC.SetQuantity("Distance");
      propertyC.AllowedMinimum = 0.0;
      propertyC.AllowedMaximum = 10000.0;
      propertyC.SetUnitMagnitude(1.0);
      propertyC.PropertyChanged += OnSensorPropertyChanged;
      propertyC.IsEditableWhenConnected = true;
      propertyC.IsEditableWhenDisconnected = true;

      IProperty<double> propertyZ_S = Component.GetProperty(CASdefines.sensorZ_S) as IProperty<double>;
      if (propertyZ_S == null)
      {
        propertyZ_S = Component.CreateProperty(typeof(double), PropertyConstraintType.MinMax, CASdefines.sensorZ_S) as IProperty<double>;
        propertyZ_S.IsPersistent = true;
      }
      propertyZ_S.SetQuantity("Distance");
      propertyZ_S.AllowedMinimum = 0.0;
      propertyZ_S.AllowedMaximum = 10000.0;
      propertyZ_S.SetUnitMagnitude(1.0);
      propertyZ_S.PropertyChanged += OnSensorPropertyChanged;
      propertyZ_S.IsEditableWhenConnected = true;
      propertyZ_S.IsEditableWhenDisconnected = true;

      IProperty<double> propertyT_R = Component.GetProperty(CASdefines.sensorT_R) as IProperty<double>;
      if (propertyT_R == null)
      {
        propertyT_R = Component.CreateProperty(typeof(double), PropertyConstraintType.MinMax, CASdefines.sensorT_R) as IProperty<double>;
        propertyT_R.IsPersistent = true;
      }
      propertyT_R.SetQuantity("Time");
      propertyT_R.AllowedMinimum = 0.0;
      propertyT_R.AllowedMaximum = 10000.0;
      // T_R is a time with unit magnitude 0.001, unlike the distance properties at 1.0.
      propertyT_R.SetUnitMagnitude(0.001);
      propertyT_R.PropertyChanged += OnSensorPropertyChanged;
      propertyT_R.IsEditableWhenConnected = true;
      propertyT_R.IsEditableWhenDisconnected = true;

      propertyC.Order = 10;
      propertyZ_S.Order = 20;
      propertyT_R.Order = 30;
    }

    private void OnSensorPropertyChanged(object sender, PropertyChangedEventArgs e)
    {
      // Only notifications about a property's Value go on; any other return at once.
      if (e.PropertyName != "Value")
        return;

      // a renamed sensor stays the choice of the robots that had chosen it
      if (m_name != Name)
      {
        // Robots are matched on the old name still held in m_name, so m_name is overwritten only
        // after this loop.
        foreach (CASrobot robot in SSMPlugin.Robots())
        {
          if (robot.SensorName == m_name)
          {
            robot.UpdateSensor(Name);
          }
        }
        m_name = Name;
      }

      // refresh the sensor lists and the values of the robots that chose a sensor
      SSMPlugin.UpdateAllowedSensorNames();
    }
    #endregion

    #region Serialization
    public string ToXml(string indentation="")
    {
      SensorParams p = SensorParams;
      string xml = "";
      xml += indentation + "<sensor>\n";
      // Escaping keeps characters such as < and & in a name from breaking the XML.
      xml += indentation + "  <name>" + System.Security.SecurityElement.Escape(Name) + "</name>\n";
      // Parameters are nested two spaces deeper than the sensor element, e.g. indentation ""
      // yields "<sensor>\n" followed by lines indented by two spaces.
      xml += p.ToXml(indentation + "  ");
      xml += indentation + "</sensor>\n";
      return xml;
    }
    #endregion
  }
}
