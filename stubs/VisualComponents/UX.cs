// Stand-in for the Visual Components UX API (VisualComponents.UX.Shared and .Ribbon), which cannot
// be had here: the plug-in contract and the ribbon base classes. The ribbon compiles against WPF
// and is not run here.
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Windows;
using Caliburn.Micro;

namespace VisualComponents.UX.Shared
{
  public interface IPlugin
  {
    void Initialize();
    void Exit();
  }

  public interface ILocalizationService
  {
  }

  public interface IActionItem
  {
  }

  public enum ToolSizingMode { Regular, Big }

  public class ActionItem : PropertyChangedBase, IActionItem
  {
    /// <summary>
    /// This stub's constructor ignores all its arguments, so the item keeps no id, text or icon,
    /// unlike Visual Components, where these are what the ribbon shows for the action.
    /// </summary>
    public ActionItem(string id, string text, string icon, object parameter, string toolType, bool isEnabled, bool isCheckable)
    {
    }

    public Visibility ToolTipVisibility { get; set; }
    public string ToolTipHeader { get; set; }
    public string ToolTipContent { get; set; }
    public string ToolTipFooter { get; set; }
    public ToolSizingMode ToolSize { get; set; }

    public virtual void Execute()
    {
    }
  }

  public class ActionItem<T> : ActionItem
  {
    public ActionItem(string id, string text, string icon, object parameter, string toolType, bool isEnabled, bool isCheckable)
      : base(id, text, icon, parameter, toolType, isEnabled, isCheckable)
    {
    }

    public virtual void Execute(T value)
    {
    }
  }
}

namespace VisualComponents.UX.Ribbon
{
  using VisualComponents.UX.Shared;

  public interface IRibbonGroup
  {
  }

  public interface IRibbonTab
  {
  }

  [MetadataAttribute]
  public class RibbonGroupMetadataAttribute : System.Attribute
  {
    public int MinRows { get; set; }
    public int MaxRows { get; set; }
  }

  public abstract class RibbonGroupBase : IRibbonGroup
  {
    protected RibbonGroupBase(ILocalizationService localizationService)
    {
    }

    public abstract string Header { get; }
    public abstract string Id { get; }
    public abstract string Icon { get; }
  }

  public abstract class RibbonTabBase : IRibbonTab
  {
    protected RibbonTabBase(ILocalizationService localizationService, IEnumerable<IRibbonGroup> groups)
    {
      Groups = groups;
    }

    public IEnumerable<IRibbonGroup> Groups { get; private set; }
    public abstract string Header { get; }
    public abstract string Id { get; }
    public abstract string Name { get; }
    public abstract string ContextualTabGroupKey { get; }
    public abstract double Order { get; }
  }
}
