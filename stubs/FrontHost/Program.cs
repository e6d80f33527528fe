// Stand-in for the front program, the restaurant front that loads plug-ins: a console program that
// loads a plug-in assembly, fills PluginContext, shows the plugins menu and the popups as text.
// It has no licensing: it starts the plug-ins where the front program would after its own licence
// check of their module.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Resto.Front.Api;
using Resto.Front.Api.UI;

namespace FrontHost
{
    /// <summary>The front program's log: one console line a message.</summary>
    public sealed class ConsoleLog : ILog
    {
        public void Info(string message) => Write("INFO", message, null);
        public void Warn(string message) => Write("WARN", message, null);
        public void Error(string message) => Write("ERROR", message, null);
        public void Error(string message, Exception exception) => Write("ERROR", message, exception);

        private static void Write(string level, string message, Exception exception) =>
            Console.WriteLine(exception == null
                ? $"[{level}] {message}"
                : $"[{level}] {message}: {exception.GetType().Name}: {exception.Message}");
    }

    /// <summary>The plugins menu: a list of buttons.</summary>
    public sealed class PluginsMenu : IOperationService
    {
        public List<Button> Buttons { get; } = new List<Button>();

        public IDisposable AddButtonToPluginsMenu(string caption, Action<Tuple<IViewManager>> callback)
        {
            var button = new Button(caption, callback, Buttons);
            Buttons.Add(button);
            return button;
        }

        public sealed class Button : IDisposable
        {
            private readonly Action<Tuple<IViewManager>> _callback;
            private readonly List<Button> _menu;

            internal Button(string caption, Action<Tuple<IViewManager>> callback, List<Button> menu)
            {
                Caption = caption;
                _callback = callback;
                _menu = menu;
            }

            public string Caption { get; }

            public void Press(IViewManager viewManager) => _callback(Tuple.Create(viewManager));

            public void Dispose() => _menu.Remove(this);
        }
    }

    /// <summary>The screen: popups are printed, the chooser reads a line.</summary>
    public sealed class ConsoleViewManager : IViewManager
    {
        public void ShowOkPopup(string title, string message) =>
            Console.WriteLine($"=== {title} ==={Environment.NewLine}{message}");

        public void ShowErrorPopup(string message) =>
            Console.WriteLine($"!!! Ошибка !!!{Environment.NewLine}{message}");

        public int ShowChooser(string title, IReadOnlyList<string> texts)
        {
            PrintNumbered(title, texts, "отмена");
            return IndexOf(Console.ReadLine(), texts.Count);
        }

        internal static void PrintNumbered(string title, IReadOnlyList<string> texts, string zero)
        {
            Console.WriteLine(title);
            for (int i = 0; i < texts.Count; i++)
                Console.WriteLine($"{i + 1} - {texts[i]}");
            Console.WriteLine($"0 - {zero}");
        }

        /// <summary>The index that a typed number from 1 to count stands for; -1 for anything else.</summary>
        internal static int IndexOf(string line, int count)
        {
            int number;
            return int.TryParse(line, out number) && number >= 1 && number <= count ? number - 1 : -1;
        }
    }

    public static class Program
    {
        /// <summary>Fills PluginContext, then loads the assembly from its own folder and creates each
        /// plug-in class in it through its public constructor.</summary>
        public static List<IFrontPlugin> Start(string assemblyPath, PluginsMenu menu)
        {
            PluginContext.Log = new ConsoleLog();
            PluginContext.Operations = menu;
            return Assembly.LoadFrom(Path.GetFullPath(assemblyPath)).GetTypes()
                .Where(type => !type.IsAbstract && typeof(IFrontPlugin).IsAssignableFrom(type))
                .Select(type => (IFrontPlugin)Activator.CreateInstance(type))
                .ToList();
        }

        public static int Main(string[] args)
        {
            Console.OutputEncoding = Console.InputEncoding = new UTF8Encoding(false);
            var menu = new PluginsMenu();
            var plugins = Start(args.Length > 0 ? args[0] : "src/bin/Debug/net48/RemoteSupport.dll", menu);
            var viewManager = new ConsoleViewManager();
            while (true)
            {
                ConsoleViewManager.PrintNumbered("Плагины:", menu.Buttons.Select(button => button.Caption).ToList(), "выход");
                string line = Console.ReadLine();
                if (line == null || line.Trim() == "0")
                    break;
                int index = ConsoleViewManager.IndexOf(line, menu.Buttons.Count);
                if (index >= 0)
                    menu.Buttons[index].Press(viewManager);
            }
            foreach (var plugin in plugins)
                plugin.Dispose();
            return 0;
        }
    }
}
