// Stand-in for the front program's plug-in API: no registry serves the real one, so this holds
// only what src/ calls, written from those calls. The front program (here stubs/FrontHost) fills
// PluginContext before it creates a plug-in.
using System;
using System.Collections.Generic;
using System.Linq;
using Resto.Front.Api.UI;

namespace Resto.Front.Api
{
    /// <summary>A plug-in: created by the front program, disposed when it is unloaded.</summary>
    public interface IFrontPlugin : IDisposable
    {
    }

    public interface ILog
    {
        void Info(string message);
        void Warn(string message);
        void Error(string message);
        void Error(string message, Exception exception);
    }

    public interface IOperationService
    {
        /// <summary>Adds a button to the plugins menu; disposing the result removes it. A press
        /// calls <paramref name="callback"/> with the screen's view manager as Item1.</summary>
        IDisposable AddButtonToPluginsMenu(string caption, Action<Tuple<IViewManager>> callback);
    }

    /// <summary>What the front program hands to its plug-ins; it sets both before creating them.</summary>
    public static class PluginContext
    {
        public static ILog Log { get; set; }
        public static IOperationService Operations { get; set; }
    }
}

namespace Resto.Front.Api.Attributes
{
    /// <summary>The module of the front program's licence that the plug-in runs under. The front
    /// program checks it before it starts the plug-in; this stand-in has no licensing.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PluginLicenseModuleIdAttribute : Attribute
    {
        public PluginLicenseModuleIdAttribute(int moduleId)
        {
        }
    }
}

namespace Resto.Front.Api.UI
{
    public interface IViewManager
    {
        void ShowOkPopup(string title, string message);
        void ShowErrorPopup(string message);

        /// <summary>Shows the texts to choose from; returns the chosen index, or -1 for none.</summary>
        int ShowChooser(string title, IReadOnlyList<string> texts);
    }
}

namespace Resto.Front.Api.Extensions
{
    public static class ViewManagerExtensions
    {
        /// <summary>Lets the user choose one of <paramref name="items"/>, shown by
        /// <paramref name="textGetter"/>; returns it, or the default (null) when nothing is chosen.</summary>
        public static T ShowChooserPopup<T>(this IViewManager viewManager, string title, IReadOnlyList<T> items, Func<T, string> textGetter)
        {
            int index = viewManager.ShowChooser(title, items.Select(textGetter).ToList());
            return index >= 0 ? items[index] : default(T);
        }
    }
}
