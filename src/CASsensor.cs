using System;
using System.ComponentModel;

using VisualComponents.Create3D;
using VisualComponents.UX.Shared;

namespace ZALDETOR
{
  public partial class CASsensor
  {
    #region Members
    protected string m_name;

    public string Name
    {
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
        SensorParams p = SensorParams.Default();
        IProperty prop = Component.GetProperty(CASdefines.sensorC);
        if (prop != null)
        {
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
          p.T_R = Convert.ToDouble(prop.Value);
        }
        return p;
      }
      set
      {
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
      IProperty<string> name = Component.GetProperty("Name") as IProperty<string>;
      m_name = name.Value;
      name.PropertyChanged += OnSensorPropertyChanged;

      IComponentProperty isSensor = Component.GetProperty(CASdefines.isSensor) as IComponentProperty;
      if (isSensor == null)
      {
        isSensor = Component.CreateProperty(typeof(Boolean), PropertyConstraintType.None, CASdefines.isSensor) as IComponentProperty;
        isSensor.Value = true;
      }
      isSensor.IsPersistent = true;
      isSensor.IsVisible = false;
      isSensor.IsEditableDuringSimulation = false;
      isSensor.IsEditableWhenConnected = false;
      isSensor.IsEditableWhenDisconnected = false;

      IProperty<double> IC = Component.GetProperty(CASdefines.sensorC) as IProperty<double>;
      if (IC == null)
      {
        IC = Component.CreateProperty(typeof(double), PropertyConstraintType.MinMax, CASdefines.sensorC) as IProperty<double>;
        IC.IsPersistent = true;
      }
      IC.SetQuantity("Distance");
      IC.AllowedMinimum = 0.0;
      IC.AllowedMaximum = 10000.0;
      IC.SetUnitMagnitude(1.0);
      IC.PropertyChanged += OnSensorPropertyChanged;
      IC.IsEditableWhenConnected = true;
      IC.IsEditableWhenDisconnected = true;

      IProperty<double> IZS = Component.GetProperty(CASdefines.sensorZ_S) as IProperty<double>;
      if (IZS == null)
      {
        IZS = Component.CreateProperty(typeof(double), PropertyConstraintType.MinMax, CASdefines.sensorZ_S) as IProperty<double>;
        IZS.IsPersistent = true;
      }
      IZS.SetQuantity("Distance");
      IZS.AllowedMinimum = 0.0;
      IZS.AllowedMaximum = 10000.0;
      IZS.SetUnitMagnitude(1.0);
      IZS.PropertyChanged += OnSensorPropertyChanged;
      IZS.IsEditableWhenConnected = true;
      IZS.IsEditableWhenDisconnected = true;

      IProperty<double> ITR = Component.GetProperty(CASdefines.sensorT_R) as IProperty<double>;
      if (ITR == null)
      {
        ITR = Component.CreateProperty(typeof(double), PropertyConstraintType.MinMax, CASdefines.sensorT_R) as IProperty<double>;
        ITR.IsPersistent = true;
      }
      ITR.SetQuantity("Time");
      ITR.AllowedMinimum = 0.0;
      ITR.AllowedMaximum = 10000.0;
      ITR.SetUnitMagnitude(0.001);
      ITR.PropertyChanged += OnSensorPropertyChanged;
      ITR.IsEditableWhenConnected = true;
      ITR.IsEditableWhenDisconnected = true;

      IC.Order = 10;
      IZS.Order = 20;
      ITR.Order = 30;
    }

    private void OnSensorPropertyChanged(object sender, PropertyChangedEventArgs e)
    {
      if (e.PropertyName != "Value")
        return;

      // a renamed sensor stays the choice of the robots that had chosen it
      if (m_name != Name)
      {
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
      xml += indentation + "  <name>" + System.Security.SecurityElement.Escape(Name) + "</name>\n";
      xml += p.ToXml(indentation + "  ");
      xml += indentation + "</sensor>\n";
      return xml;
    }
    #endregion
  }
}
