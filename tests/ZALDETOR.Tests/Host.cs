using System;
using System.Collections.Generic;
using System.Linq;
using VisualComponents.Create3D;
using VisualComponents.UX.Shared;
using Xunit;
using ZALDETOR.HostExample;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZALDETOR.Tests
{
    /// <summary>
    /// The host example's layout with the plug-in composed and started as the host does it.
    /// </summary>
    public class Host : Layout, IDisposable, IMessageService
    {
        public List<string> Messages = new List<string>();
        private readonly IPlugin[] m_plugins;

        /// <param name="before">changes the layout before the start, as a saved layout holds them</param>
        public Host(Action<Host> before = null)
        {
            // This runs before Compose, so the plug-in starts on a layout that already holds these
            // changes, as it would on loading a saved one.
            before?.Invoke(this);
            // The host passes itself as the message service, so whatever the plug-ins print ends
            // up in Messages, where the tests look for it.
            m_plugins = Program.Compose(Application, this);
            foreach (IPlugin plugin in m_plugins)
                plugin.Initialize();
        }

        public void AppendMessage(string message)
        {
            Messages.Add(message);
        }

        /// <summary>
        /// Each test disposes its host so the plug-ins exit before the next test starts. SSMPlugin
        /// and SSM are reached through static members, which is why the assembly runs its tests one
        /// at a time.
        /// </summary>
        public void Dispose()
        {
            foreach (IPlugin plugin in m_plugins)
                plugin.Exit();
        }

        /// <summary>
        /// Single throws unless exactly one wrapped robot belongs to this layout's Robot.
        /// </summary>
        public CASrobot CASrobot { get { return SSMPlugin.Robots().Single(r => r.m_component == Robot); } }

        public void Set(ISimComponent component, string property, object value)
        {
            component.GetProperty(property).Value = value;
        }

        public T Get<T>(ISimComponent component, string property)
        {
            // T must be the property's own type, because this cast converts nothing.
            return ((IProperty<T>)component.GetProperty(property)).Value;
        }

        public ISimNode Node(string name)
        {
            return Robot.FindNode(name);
        }

        /// <summary>The largest distance of the drawn contour's points from the robot's base, in mm.</summary>
        public double ContourRadius(string name)
        {
            // This is the distance in the XY plane only, so z is ignored. Max throws on an empty
            // contour.
            return Contour.GetContour(Node(name)).Max(p => Math.Sqrt(p.X * p.X + p.Y * p.Y));
        }
    }
}
