using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using FrontHost;
using Resto.Front.Api;
using Resto.Front.Api.UI;
using Xunit;

// The jobs of the plug-in, started as the stand-in front host starts them: its log and plugins
// menu in PluginContext, the plug-in loaded from its assembly, its button pressed.
public sealed class PluginTests : IDisposable
{
    /// <summary>
    /// The run's base directory, where RemoteSupport.dll and the placed installers sit; the
    /// trailing slash is trimmed so the popup-message check looks for the bare folder path.
    /// </summary>
    private static readonly string PluginFolder = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/');
    private readonly string _temp = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Saved so that Dispose can undo the folder the RuDesktop test puts in front of PATH.
    /// </summary>
    private readonly string _path = Environment.GetEnvironmentVariable("PATH");
    private readonly TextWriter _console = Console.Out;
    private readonly StringWriter _log = new StringWriter();
    /// <summary>
    /// These files sit in the plug-in folder, outside _temp, so Dispose deletes them one by one.
    /// </summary>
    private readonly List<string> _placed = new List<string>();
    private readonly List<Process> _started = new List<Process>();
    private readonly PluginsMenu _menu = new PluginsMenu();
    /// <summary>
    /// Created in the constructor; a test that disposes them also clears the list so that Dispose
    /// does not dispose them twice.
    /// </summary>
    private readonly List<IFrontPlugin> _plugins;

    public PluginTests()
    {
        Directory.CreateDirectory(_temp);
        // The redirect must come before Start, because the plug-in logs through ConsoleLog, which
        // writes to Console.
        Console.SetOut(_log);
        _plugins = Program.Start(Path.Combine(PluginFolder, "RemoteSupport.dll"), _menu);
    }

    public void Dispose()
    {
        // The plug-ins are disposed before the console is restored, so their stop messages still
        // go to _log.
        _plugins.ForEach(plugin => plugin.Dispose());
        Console.SetOut(_console);
        Environment.SetEnvironmentVariable("PATH", _path);
        foreach (var process in _started.Where(process => !process.HasExited))
            process.Kill();
        _placed.ForEach(File.Delete);
        Directory.Delete(_temp, true);
    }

    [Fact]
    public void LoadAddsTheButtonAndUnloadRemovesIt()
    {
        Assert.Equal(new[] { "Удаленная поддержка" }, _menu.Buttons.Select(button => button.Caption));
        Assert.Contains("Плагин RemoteSupport успешно инициализирован", _log.ToString());

        // Unloading is done here so that its effects can be checked; Clear keeps Dispose from
        // repeating it.
        _plugins.ForEach(plugin => plugin.Dispose());
        _plugins.Clear();

        Assert.Empty(_menu.Buttons);
        Assert.Contains("Плагин RemoteSupport остановлен", _log.ToString());
    }

    [Fact]
    public void MenuOffersTheThreeActionsAndChoosingNothingRunsNothing()
    {
        // -1 is the chooser's answer for no choice, so the test expects no popup at all.
        var screen = Press(-1);

        Assert.Equal("Выберите действие", screen.ChooserTitle);
        Assert.Equal(new[] { "Запустить Aspia", "Запустить RuDesktop", "Проверить интернет" }, screen.ChooserTexts);
        Assert.Empty(screen.Popups);
    }

    [Fact]
    public void AspiaKillsTheRunningHostAndStartsTheInstaller()
    {
        // A sleep process that would run for 60 seconds unless it is killed; the WaitForExit below
        // proves the plug-in ended it.
        var host = StartProcessNamed("aspia_host");
        string mark = Path.Combine(_temp, "installed");
        // The script only creates the mark file, so the file's appearance shows the installer was
        // started.
        Place("itbservice_2.7.0.exe", $"#!/bin/sh\ntouch '{mark}'\n");

        var screen = Press(0);

        Assert.True(host.WaitForExit(5000));
        Assert.True(WaitFor(() => File.Exists(mark)));
        Assert.Equal("Установка", screen.Popups.Single().Title);
    }

    [Fact]
    public void RuDesktopKillsTheRunningProgramAndInstallsThePackageWithMsiexec()
    {
        var program = StartProcessNamed("RuDesktop");
        string msi = Place("rudesktop-x32.msi", "package");
        string record = Path.Combine(_temp, "msiexec-arguments");
        string msiexec = Path.Combine(_temp, "bin", "msiexec.exe");
        Directory.CreateDirectory(Path.GetDirectoryName(msiexec));
        // The fake msiexec writes each argument on its own line to a .part file and then renames
        // it, so WaitFor never sees a half-written record.
        WriteExecutable(msiexec, $"#!/bin/sh\nprintf '%s\\n' \"$@\" > '{record}.part' && mv '{record}.part' '{record}'\n");
        // The ':' separator is the Unix one; putting the folder first makes this fake msiexec.exe
        // the one found.
        Environment.SetEnvironmentVariable("PATH", Path.GetDirectoryName(msiexec) + ":" + _path);

        var screen = Press(1);

        Assert.True(program.WaitForExit(5000));
        Assert.True(WaitFor(() => File.Exists(record)));
        Assert.Equal(new[] { "/i", msi, "/quiet", "/norestart" }, File.ReadAllLines(record));
        Assert.Equal("Установка", screen.Popups.Single().Title);
    }

    [Theory]
    [InlineData(0, "Установщик Aspia не найден!", "itbservice_2.7.0.exe")]
    [InlineData(1, "Установщик RuDesktop не найден!", "rudesktop-x32.msi")]
    public void AMissingInstallerShowsAnErrorNamingTheFileAndTheFolder(int action, string error, string installer)
    {
        var popup = Press(action).Popups.Single();

        Assert.True(popup.IsError);
        Assert.StartsWith(error, popup.Message);
        Assert.Contains(installer, popup.Message);
        Assert.Contains(PluginFolder, popup.Message);
    }

    [Fact]
    public void InternetCheckReportsFourPacketsASiteAndIsAnErrorExactlyWhenNoneAnswered()
    {
        var popup = Press(2).Popups.Single();

        Assert.Contains("--- Яндекс (ya.ru) ---", popup.Message);
        Assert.Contains("--- ВКонтакте (vk.com) ---", popup.Message);
        var packetLines = popup.Message.Split('\n').Where(line => line.StartsWith("Пакеты: ")).ToList();
        Assert.Equal(2, packetLines.Count);
        // A line made of "Пакеты:" and four space-separated marks splits into five parts, so the
        // count minus one must be 4.
        Assert.All(packetLines, line => Assert.Equal(4, line.Trim().Split(' ').Length - 1));
        Assert.Contains(" из 8 пакетов", popup.Message);
        // The test holds with or without a network: the popup must be an error exactly when none
        // of the 8 packets answered.
        Assert.Equal(popup.Message.Contains("Успешно: 0 из 8"), popup.IsError);
    }

    private RecordingViewManager Press(int choice)
    {
        var screen = new RecordingViewManager(choice);
        // Single also checks that the plug-in added exactly one button.
        _menu.Buttons.Single().Press(screen);
        return screen;
    }

    private string Place(string name, string content)
    {
        string path = Path.Combine(PluginFolder, name);
        _placed.Add(path);
        WriteExecutable(path, content);
        return path;
    }

    private Process StartProcessNamed(string name)
    {
        string path = Path.Combine(_temp, name);
        File.Copy("/bin/sleep", path);
        var process = Process.Start(new ProcessStartInfo(path, "60") { UseShellExecute = false });
        _started.Add(process);
        return process;
    }

    private static void WriteExecutable(string path, string content)
    {
        File.WriteAllText(path, content);
        // The files are scripts run directly, so they need the execute bit; waiting for chmod
        // keeps the test from running the file before the bit is set.
        Process.Start(new ProcessStartInfo("chmod", $"+x \"{path}\"") { UseShellExecute = false }).WaitForExit();
    }

    private static bool WaitFor(Func<bool> condition)
    {
        // Checks up to 100 times, 100 ms apart (about 10 seconds), then returns one last check.
        for (int i = 0; i < 100 && !condition(); i++)
            Thread.Sleep(100);
        return condition();
    }

    private sealed class RecordingViewManager : IViewManager
    {
        private readonly int _choice;

        public RecordingViewManager(int choice)
        {
            _choice = choice;
        }

        public string ChooserTitle { get; private set; }
        public IReadOnlyList<string> ChooserTexts { get; private set; }
        public List<(bool IsError, string Title, string Message)> Popups { get; } = new List<(bool, string, string)>();

        public void ShowOkPopup(string title, string message) => Popups.Add((false, title, message));

        /// <summary>
        /// Error popups have no title, so they are recorded with IsError true and a null Title.
        /// </summary>
        public void ShowErrorPopup(string message) => Popups.Add((true, null, message));

        public int ShowChooser(string title, IReadOnlyList<string> texts)
        {
            ChooserTitle = title;
            ChooserTexts = texts;
            return _choice;
        }
    }
}
