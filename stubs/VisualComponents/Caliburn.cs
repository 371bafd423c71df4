// Stand-in for Caliburn.Micro (not served by NuGet here): the service locator and the
// property-change base class that the project's code calls.
using System;
using System.ComponentModel;
using System.Linq.Expressions;

namespace Caliburn.Micro
{
  public static class IoC
  {
    /// <summary>Set by the host: finds the service of a type (and key).</summary>
    public static Func<Type, string, object> GetInstance;

    public static T Get<T>(string key = null)
    {
      return (T)GetInstance(typeof(T), key);
    }
  }

  public class PropertyChangedBase : INotifyPropertyChanged
  {
    public event PropertyChangedEventHandler PropertyChanged;

    public void NotifyOfPropertyChange(string propertyName)
    {
      // Raised here on the caller's thread; Caliburn.Micro raises it on the UI thread and only
      // while IsNotifying is true.
      PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    public void NotifyOfPropertyChange<T>(Expression<Func<T>> property)
    {
      NotifyOfPropertyChange(((MemberExpression)property.Body).Member.Name);
    }
  }
}
