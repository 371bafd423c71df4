// Stand-in for the Visual Components API (VisualComponents.Create3D), which cannot be had here:
// the application with its world of components, its materials, its messages and a simulation
// that steps time.
using System;
using System.Collections.Generic;
using System.Linq;

namespace VisualComponents.Create3D
{
  public class ComponentEventArgs : EventArgs
  {
    public ComponentEventArgs(ISimComponent component) { Component = component; }
    public ISimComponent Component { get; private set; }
  }

  public interface IWorld
  {
    IEnumerable<ISimComponent> Components { get; }
    ISimComponent CreateComponent(string name);
    event EventHandler<ComponentEventArgs> ComponentAdded;
    event EventHandler<ComponentEventArgs> ComponentRemoving;
  }

  public class World : IWorld
  {
    private readonly List<ISimComponent> m_components = new List<ISimComponent>();

    public IEnumerable<ISimComponent> Components { get { return m_components.ToArray(); } }

    public event EventHandler<ComponentEventArgs> ComponentAdded;
    public event EventHandler<ComponentEventArgs> ComponentRemoving;

    public ISimComponent CreateComponent(string name)
    {
      return Add(new SimComponent(name));
    }

    /// <summary>Adds a component made elsewhere, as loading one from a file does.</summary>
    public SimComponent Add(SimComponent component)
    {
      component.m_world = this;
      m_components.Add(component);
      ComponentAdded?.Invoke(this, new ComponentEventArgs(component));
      return component;
    }

    internal void Remove(SimComponent component)
    {
      ComponentRemoving?.Invoke(this, new ComponentEventArgs(component));
      m_components.Remove(component);
      component.m_world = null;
    }
  }

  public interface ISimulation
  {
    bool IsRunning { get; }
    double Elapsed { get; }
    event EventHandler SimulationStarted;
    event EventHandler SimulationStopped;
    event EventHandler SimulationStep;
  }

  public class Simulation : ISimulation
  {
    public bool IsRunning { get; private set; }
    public double Elapsed { get; private set; }

    public event EventHandler SimulationStarted;
    public event EventHandler SimulationStopped;
    public event EventHandler SimulationStep;

    public void Start()
    {
      IsRunning = true;
      SimulationStarted?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Advances the running simulation by the given seconds.</summary>
    public void Step(double seconds)
    {
      if (!IsRunning)
        return;
      Elapsed += seconds;
      SimulationStep?.Invoke(this, EventArgs.Empty);
    }

    public void Stop()
    {
      IsRunning = false;
      SimulationStopped?.Invoke(this, EventArgs.Empty);
    }
  }

  public interface IMessageService
  {
    void AppendMessage(string message);
  }

  public interface IApplication
  {
    IWorld World { get; }
    ISimulation Simulation { get; }
    Uri LayoutUri { get; }
    IMaterial FindMaterial(string name, bool createIfMissing);
  }

  public class Application : IApplication
  {
    private readonly List<IMaterial> m_materials = new List<IMaterial>();

    /// <summary>An application with the named materials of the default library.</summary>
    public Application()
    {
      foreach (string name in new[] { "red", "orange", "blue", "light_red", "light_orange", "transp_red", "transp_orange", "transp_blue" })
        m_materials.Add(new Material(name));
    }

    public IWorld World { get; } = new World();
    public ISimulation Simulation { get; } = new Simulation();
    public Uri LayoutUri { get; set; }

    /// <summary>The named material; the plug-in only looks up (second argument false).</summary>
    public IMaterial FindMaterial(string name, bool createIfMissing)
    {
      return m_materials.FirstOrDefault(m => m.Name == name);
    }
  }
}
