// Stand-in for the Visual Components API (VisualComponents.Create3D), which cannot be had here:
// properties that keep their value and raise PropertyChanged("Value") when it changes.
// Limits and allowed values are kept, not enforced.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;

namespace VisualComponents.Create3D
{
  /// <summary>
  /// Properties keep a typed value and raise PropertyChanged with "Value" only when the new value
  /// differs from the old one; the untyped setter converts other types with the invariant culture.
  /// A PropertyContainer creates a ButtonProperty for IButtonProperty and a Property&lt;T&gt; of
  /// the given type for anything else, then appends it. GetProperty returns the first property with
  /// the name, or null.
  /// </summary>
  public enum PropertyConstraintType { None, MinMax, Range, List, Options }

  public interface IProperty : INotifyPropertyChanged
  {
    string Name { get; }
    object Value { get; set; }
    object Container { get; }
  }

  public interface IComponentProperty : IProperty
  {
    bool IsPersistent { get; set; }
    bool IsVisible { get; set; }
    bool IsEditableWhenConnected { get; set; }
    bool IsEditableWhenDisconnected { get; set; }
    bool IsEditableDuringSimulation { get; set; }
    int Order { get; set; }
  }

  public interface IUnit
  {
    string Quantity { get; }
    double Magnitude { get; }
  }

  public class PropertyAllowedValue<T>
  {
    public T Value { get; set; }
  }

  public interface IProperty<T> : IComponentProperty
  {
    new T Value { get; set; }
    T AllowedMinimum { get; set; }
    T AllowedMaximum { get; set; }
    IList<PropertyAllowedValue<T>> AllowedValues { get; }
    IUnit Unit { get; }
    void SetQuantity(string quantity);
    void SetUnitMagnitude(double magnitude);
  }

  public class ButtonPropertyClickedEventArgs : EventArgs
  {
  }

  public interface IButtonProperty : IComponentProperty
  {
    event EventHandler<ButtonPropertyClickedEventArgs> OnClick;
  }

  public class Property<T> : IProperty<T>, IUnit
  {
    private T m_value;

    public Property(string name, object container)
    {
      Name = name;
      Container = container;
      m_value = typeof(T) == typeof(string) ? (T)(object)"" : default(T);
      IsVisible = true;
      IsEditableWhenConnected = true;
      IsEditableWhenDisconnected = true;
      IsEditableDuringSimulation = true;
      Magnitude = 1.0;
    }

    public event PropertyChangedEventHandler PropertyChanged;

    public string Name { get; private set; }
    public object Container { get; private set; }

    public T Value
    {
      get { return m_value; }
      set
      {
        if (EqualityComparer<T>.Default.Equals(m_value, value))
          return;
        m_value = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Value"));
      }
    }

    object IProperty.Value
    {
      get { return Value; }
      set { Value = value is T ? (T)value : (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture); }
    }

    public bool IsPersistent { get; set; }
    public bool IsVisible { get; set; }
    public bool IsEditableWhenConnected { get; set; }
    public bool IsEditableWhenDisconnected { get; set; }
    public bool IsEditableDuringSimulation { get; set; }
    public int Order { get; set; }

    public T AllowedMinimum { get; set; }
    public T AllowedMaximum { get; set; }
    public IList<PropertyAllowedValue<T>> AllowedValues { get; } = new List<PropertyAllowedValue<T>>();

    public IUnit Unit { get { return this; } }
    public string Quantity { get; private set; }
    public double Magnitude { get; private set; }

    public void SetQuantity(string quantity) { Quantity = quantity; }
    public void SetUnitMagnitude(double magnitude) { Magnitude = magnitude; }
  }

  public class ButtonProperty : Property<object>, IButtonProperty
  {
    public ButtonProperty(string name, object container) : base(name, container) { }

    public event EventHandler<ButtonPropertyClickedEventArgs> OnClick;

    /// <summary>What a click on the button in the property grid does.</summary>
    public void Click()
    {
      OnClick?.Invoke(this, new ButtonPropertyClickedEventArgs());
    }
  }

  /// <summary>Holds the properties of a component or a feature.</summary>
  public class PropertyContainer
  {
    private readonly object m_owner;

    public PropertyContainer() { m_owner = this; }

    public PropertyContainer(object owner) { m_owner = owner; }

    public IList<IProperty> Properties { get; } = new List<IProperty>();

    public IProperty GetProperty(string name)
    {
      foreach (IProperty property in Properties)
        if (property.Name == name)
          return property;
      return null;
    }

    public IProperty CreateProperty(Type type, PropertyConstraintType constraint, string name)
    {
      IProperty property = type == typeof(IButtonProperty)
        ? new ButtonProperty(name, m_owner)
        : (IProperty)Activator.CreateInstance(typeof(Property<>).MakeGenericType(type), name, m_owner);
      Properties.Add(property);
      return property;
    }
  }
}
