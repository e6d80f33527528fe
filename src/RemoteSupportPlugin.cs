/*
 * Adds one entry to the front application's plugins menu that opens a chooser with three support
 * actions: start or install Aspia, start or install RuDesktop, and ping two sites to test the
 * internet connection. The constructor registers the button and keeps its subscription, which
 * Dispose releases. The chosen action's delegate runs synchronously on the calling thread, and
 * each handler catches its own exceptions, logs them and shows an error popup. Both remote-desktop
 * handlers follow one sequence: kill running copies, start the installed executable if present,
 * otherwise launch an installer kept next to the plugin assembly with elevation and ask the user
 * to press the button again afterwards.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using System.Net.NetworkInformation;
using Resto.Front.Api;
using Resto.Front.Api.Attributes;
using System.Collections.Generic;
using System.Linq;
using Resto.Front.Api.Extensions;
using Resto.Front.Api.UI;

namespace BELSAVEL.RemoteSupport
{
    [PluginLicenseModuleId(19011701)]
    sealed class RemoteSupportPlugin : IFrontPlugin
    {
        /// <summary>
        /// Kept so Dispose can release the menu registration made in the constructor.
        /// </summary>
        private readonly IDisposable _buttonSubscription;

        public RemoteSupportPlugin()
        {
            PluginContext.Log.Info("Инициализация плагина RemoteSupport");

            try
            {
                // The callback receives a tuple whose first item is the view manager; it is passed
                // down to every handler so all popups go through it.
                _buttonSubscription = PluginContext.Operations.AddButtonToPluginsMenu(
                    "Удаленная поддержка",
                    x => ShowSupportMenu(x.Item1));

                PluginContext.Log.Info("Плагин RemoteSupport успешно инициализирован");
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error("Ошибка инициализации", ex);
                // Rethrowing after logging makes construction fail instead of leaving a plugin
                // instance that has no menu button.
                throw;
            }
        }

        private void ShowSupportMenu(IViewManager viewManager)
        {
            try
            {
                // Создаем список доступных пунктов меню
                var menuItems = new List<SupportMenuItem>
                {
                    new SupportMenuItem { Id = 1, Name = "Запустить Aspia", Action = () => RunAspia(viewManager) },
                    new SupportMenuItem { Id = 2, Name = "Запустить RuDesktop", Action = () => RunOrInstallRuDesktop(viewManager) },
                    new SupportMenuItem { Id = 3, Name = "Проверить интернет", Action = () => CheckInternetConnection(viewManager) }
                };

                // Показываем выбор действия
                var selected = viewManager.ShowChooserPopup(
                    "Выберите действие",
                    menuItems,
                    item => item.Name);

                // A null result is treated as no choice, so nothing is run or logged.
                if (selected != null)
                {
                    PluginContext.Log.Info($"Выбрано: {selected.Name}");
                    // The action runs synchronously here, so the internet check blocks until all
                    // its pings and pauses are done; the outer catch handles errors from building
                    // or showing the chooser.
                    selected.Action?.Invoke();
                }
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error("Ошибка меню", ex);
                viewManager.ShowErrorPopup("Ошибка: " + ex.Message);
            }
        }

        private void RunAspia(IViewManager viewManager)
        {
            try
            {
                string processName = "aspia_host";
                string exePath = @"C:\Program Files (x86)\Aspia\Host\aspia_host.exe";
                string userDataPath = @"C:\ProgramData\Aspia";
                
                // The installer is looked up in the folder of the plugin's own assembly, so it has
                // to be deployed there for the install branch to work.
                string pluginFolder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                string installerPath = Path.Combine(pluginFolder, "itbservice_2.7.0.exe");

                // Both file checks are logged up front so a support log shows which branch will
                // run.
                PluginContext.Log.Info("=== Aspia ===");
                PluginContext.Log.Info($"Папка плагина: {pluginFolder}");
                PluginContext.Log.Info($"Установщик: {installerPath}");
                PluginContext.Log.Info($"Установщик существует: {File.Exists(installerPath)}");
                PluginContext.Log.Info($"Программа установлена: {File.Exists(exePath)}");

                // Шаг 1: Закрываем aspia_host если он запущен
                Process[] processes = Process.GetProcessesByName(processName);
                
                // Every running instance is killed before the start so the new launch is the only
                // one; a failure on one process is logged as a warning and the loop goes on with
                // the rest.
                if (processes.Length > 0)
                {
                    PluginContext.Log.Info($"Найдено процессов: {processes.Length}, завершаем...");
                    foreach (Process proc in processes)
                    {
                        try 
                        { 
                            proc.Kill();
                            PluginContext.Log.Info($"Процесс {proc.Id} завершен");
                        }
                        catch (Exception ex)
                        {
                            PluginContext.Log.Warn($"Ошибка при завершении {proc.Id}: {ex.Message}");
                        }
                        finally
                        {
                            // Each Process returned by GetProcessesByName holds a handle, so it is
                            // disposed whether Kill succeeded or not.
                            proc.Dispose();
                        }
                    }
                    // Kill does not wait for exit, so this fixed one-second pause gives the killed
                    // processes time to end before the executable starts again; it is skipped when
                    // none were found.
                    Thread.Sleep(1000);
                }

                // Шаг 2: Если программа установлена - запускаем
                if (File.Exists(exePath))
                {
                    PluginContext.Log.Info("Aspia установлен, запускаем...");
                    // Process.Start can return null when no new process object is produced, hence
                    // the null-conditional Dispose; the started program keeps running after the
                    // handle is released.
                    Process.Start(exePath)?.Dispose();
                    return;
                }

                // Шаг 3: Программа не установлена - устанавливаем
                PluginContext.Log.Info("Aspia не установлен, ищем установщик...");

                // A missing installer ends the action with a message naming the expected file and
                // folder; no cleanup happens then, because that step comes after this check.
                if (!File.Exists(installerPath))
                {
                    string errorMsg = "Установщик Aspia не найден!\n\n" +
                                     $"Положите файл itbservice_2.7.0.exe в папку:\n{pluginFolder}\n\n" +
                                     "После этого нажмите кнопку снова.";
                    PluginContext.Log.Error(errorMsg);
                    viewManager.ShowErrorPopup(errorMsg);
                    return;
                }

                // Шаг 4: Удаляем старую папку если есть
                if (Directory.Exists(userDataPath))
                {
                    PluginContext.Log.Info($"Найдена старая папка {userDataPath}, запрашиваем права для удаления...");
                    
                    // Создаем bat-файл с правами администратора
                    string batPath = Path.Combine(Path.GetTempPath(), "clean_aspia.bat");
                    // The script waits two seconds, removes the data folder recursively without
                    // prompting, then deletes itself; both paths are quoted so a temp path
                    // containing spaces still works.
                    string batContent = "@echo off\n" +
                                        "timeout /t 2 /nobreak > nul\n" +
                                        $"rd /s /q \"{userDataPath}\"\n" +
                                        $"del \"{batPath}\" /q\n";
                    // The script name is fixed, so each run overwrites the same file in the temp
                    // folder.
                    File.WriteAllText(batPath, batContent);
                    
                    // The runas verb needs UseShellExecute and makes Windows ask for elevation; if
                    // the user declines, Process.Start throws and the outer catch shows the error,
                    // so the installer below is not started.
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = batPath,
                        UseShellExecute = true,
                        Verb = "runas",
                        WindowStyle = ProcessWindowStyle.Hidden,
                        CreateNoWindow = true
                    })?.Dispose();
                    
                    // Ждем запуска
                    Thread.Sleep(3000);
                    // Process.Start does not wait for the script, so the fixed three-second pause
                    // before this line is the only ordering between the folder removal and the
                    // installer start.
                    PluginContext.Log.Info("Запрос на удаление старой папки отправлен");
                }

                // Шаг 5: Запускаем установщик с правами администратора
                PluginContext.Log.Info($"Запускаем установку из {installerPath}");
                
                // The installer runs elevated with a visible window so the user can go through its
                // setup; the method returns right after starting it and does not wait for
                // completion.
                Process.Start(new ProcessStartInfo
                {
                    FileName = installerPath,
                    UseShellExecute = true,
                    Verb = "runas",
                    WindowStyle = ProcessWindowStyle.Normal
                })?.Dispose();

                // Because the method cannot tell when installation ends, the user is told to press
                // the button again, which then takes the launch branch.
                viewManager.ShowOkPopup("Установка", 
                    "Запущена установка Aspia.\n\n" +
                    "После завершения установки нажмите кнопку еще раз для запуска.");
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error("Ошибка при работе с Aspia", ex);
                viewManager.ShowErrorPopup("Ошибка: " + ex.Message);
            }
        }

        /// <summary>
        /// Same sequence as RunAspia, but without the data-folder cleanup and with an MSI package
        /// installed through msiexec.
        /// </summary>
        private void RunOrInstallRuDesktop(IViewManager viewManager)
        {
            try
            {
                string processName = "RuDesktop";
                string exePath = @"C:\Program Files\RuDesktop\RuDesktop.exe";
                
                string pluginFolder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                string installerPath = Path.Combine(pluginFolder, "rudesktop-x32.msi");

                PluginContext.Log.Info("=== RuDesktop ===");
                PluginContext.Log.Info($"Папка плагина: {pluginFolder}");
                PluginContext.Log.Info($"Установщик: {installerPath}");
                PluginContext.Log.Info($"Установщик существует: {File.Exists(installerPath)}");
                PluginContext.Log.Info($"Программа установлена: {File.Exists(exePath)}");

                // Шаг 1: Закрываем если запущен
                Process[] processes = Process.GetProcessesByName(processName);
                
                if (processes.Length > 0)
                {
                    PluginContext.Log.Info($"Найдено процессов: {processes.Length}, завершаем...");
                    foreach (Process proc in processes)
                    {
                        try 
                        { 
                            proc.Kill();
                            PluginContext.Log.Info($"Процесс {proc.Id} завершен");
                        }
                        catch (Exception ex)
                        {
                            PluginContext.Log.Warn($"Ошибка при завершении {proc.Id}: {ex.Message}");
                        }
                        finally
                        {
                            proc.Dispose();
                        }
                    }
                    Thread.Sleep(1000);
                }

                // Шаг 2: Если программа установлена - запускаем
                if (File.Exists(exePath))
                {
                    PluginContext.Log.Info("RuDesktop установлен, запускаем...");
                    Process.Start(exePath)?.Dispose();
                    return;
                }

                // Шаг 3: Программа не установлена - устанавливаем
                PluginContext.Log.Info("RuDesktop не установлен, ищем установщик...");

                if (!File.Exists(installerPath))
                {
                    string errorMsg = "Установщик RuDesktop не найден!\n\n" +
                                     $"Положите файл rudesktop-x32.msi в папку:\n{pluginFolder}\n\n" +
                                     "После этого нажмите кнопку снова.";
                    PluginContext.Log.Error(errorMsg);
                    viewManager.ShowErrorPopup(errorMsg);
                    return;
                }

                // Шаг 4: Запускаем установщик через msiexec с правами администратора
                PluginContext.Log.Info($"Запускаем установку из {installerPath}");
                
                // msiexec /i installs the package, /quiet hides its interface and /norestart
                // prevents an automatic reboot, so the popup below is the only feedback; declining
                // elevation throws into the outer catch.
                Process.Start(new ProcessStartInfo
                {
                    FileName = "msiexec.exe",
                    Arguments = $"/i \"{installerPath}\" /quiet /norestart",
                    Verb = "runas",
                    WindowStyle = ProcessWindowStyle.Hidden,
                    CreateNoWindow = true
                })?.Dispose();

                viewManager.ShowOkPopup("Установка", 
                    "Запущена установка RuDesktop.\n\n" +
                    "После завершения установки нажмите кнопку еще раз для запуска.");
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error("Ошибка при работе с RuDesktop", ex);
                viewManager.ShowErrorPopup("Ошибка: " + ex.Message);
            }
        }

        /// <summary>
        /// Pings each site four times with a three-second timeout and half-second gaps, collects
        /// per-packet times and a summary as text lines, and picks the popup by the overall success
        /// count. It blocks the calling thread for the whole run: with two sites that is 3 seconds
        /// of pauses plus up to 24 seconds of timeouts.
        /// </summary>
        private void CheckInternetConnection(IViewManager viewManager)
        {
            try
            {
                PluginContext.Log.Info("Запуск проверки интернет-соединения (4 пинга на сайт)");
                
                // Сайты для проверки
                var sites = new Dictionary<string, string>
                {
                    { "ya.ru", "Яндекс" },
                    { "vk.com", "ВКонтакте" }
                };

                // The header uses local time, and the empty string becomes a blank line once the
                // lines are joined with the platform newline.
                var results = new List<string>
                {
                    "=== Проверка интернет-соединения ===",
                    $"Время: {DateTime.Now:dd.MM.yyyy HH:mm:ss}",
                    ""
                };

                int totalSuccess = 0;
                int totalRequests = 0;

                foreach (var site in sites)
                {
                    PluginContext.Log.Info($"Пингую {site.Key} (4 пакета)...");
                    results.Add($"--- {site.Value} ({site.Key}) ---");
                    
                    int successful = 0;
                    // Only successful replies add to totalTime, so the average below divides by
                    // the successful count rather than by four.
                    long totalTime = 0;
                    List<long> times = new List<long>();

                    // 4 пинга с минимальной задержкой (0.5 сек между пакетами)
                    using (Ping ping = new Ping())
                    {
                        for (int i = 0; i < 4; i++)
                        {
                            try
                            {
                                // The timeout is in milliseconds; a name-resolution failure raises
                                // an exception instead of returning a reply, and the catch below
                                // records it as a lost packet.
                                PingReply reply = ping.Send(site.Key, 3000);
                                
                                if (reply != null && reply.Status == IPStatus.Success)
                                {
                                    successful++;
                                    totalTime += reply.RoundtripTime;
                                    times.Add(reply.RoundtripTime);
                                    PluginContext.Log.Info($"{site.Key} - пакет {i + 1}: {reply.RoundtripTime} мс");
                                }
                                else
                                {
                                    // Zero marks a lost packet, keeping one entry per attempt in
                                    // order so the packet line always has four items.
                                    times.Add(0);
                                    PluginContext.Log.Warn($"{site.Key} - пакет {i + 1}: {reply?.Status.ToString() ?? "Timeout"}");
                                }
                            }
                            catch (Exception ex)
                            {
                                times.Add(0);
                                PluginContext.Log.Error($"{site.Key} - пакет {i + 1}: ошибка", ex);
                            }

                            // Пауза 0.5 сек между пакетами (минимум)
                            if (i < 3)
                            {
                                Thread.Sleep(500);
                            }
                        }
                    }

                    // Выводим результат
                    string packetTimes = string.Join(" ", times.Select(t => t > 0 ? $"{t}мс" : "✗"));
                    // Each entry becomes its time with a ms suffix or a cross, for example 12, 0,
                    // 15, 14 gives "12мс ✗ 15мс 14мс".
                    results.Add($"Пакеты: {packetTimes}");
                    
                    if (successful > 0)
                    {
                        // Integer division truncates: times 12, 15 and 14 from three successes
                        // give 41 / 3 = 13 ms; the branch guard keeps successful above zero.
                        long avgResponse = totalTime / successful;
                        results.Add($"Результат: {successful}/4 пакетов, среднее {avgResponse} мс");
                        totalSuccess += successful;
                    }
                    else
                    {
                        results.Add("Результат: 0/4 пакетов - хост недоступен");
                    }
                    
                    // All four attempts count as requests whether they succeeded or not, giving 8
                    // for the two sites.
                    totalRequests += 4;
                    results.Add("");
                }

                // Итоговый результат
                results.Add("=== ИТОГО ===");
                // The percentage is computed in integers and truncated: 7 of 8 gives 700 / 8 =
                // 87%; totalRequests is at least 4 here because the site list is not empty.
                results.Add($"Успешно: {totalSuccess} из {totalRequests} пакетов ({(totalSuccess * 100 / totalRequests)}%)");
                
                // All packets lost shows an error popup, partial loss adds a warning line to an OK
                // popup, and no loss reports success.
                if (totalSuccess == 0)
                {
                    results.Add("⚠ Нет подключения к интернету!");
                    viewManager.ShowErrorPopup(string.Join(Environment.NewLine, results));
                }
                else if (totalSuccess < totalRequests)
                {
                    results.Add("⚠ Частичная потеря пакетов");
                    viewManager.ShowOkPopup("Проверка интернета", string.Join(Environment.NewLine, results));
                }
                else
                {
                    results.Add("✓ Все пакеты доставлены успешно");
                    viewManager.ShowOkPopup("Проверка интернета", string.Join(Environment.NewLine, results));
                }

                PluginContext.Log.Info($"Проверка завершена: успешно {totalSuccess} из {totalRequests}");
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error("Ошибка при проверке интернета", ex);
                viewManager.ShowErrorPopup("Ошибка проверки соединения: " + ex.Message);
            }
        }

        public void Dispose()
        {
            // Releases the menu registration kept from the constructor before logging the stop.
            _buttonSubscription?.Dispose();
            PluginContext.Log.Info("Плагин RemoteSupport остановлен");
        }

        // Класс для пунктов меню
        private class SupportMenuItem
        {
            /// <summary>
            /// The chooser displays Name, and ShowSupportMenu runs the chosen item's Action,
            /// skipping it when null.
            /// </summary>
            public int Id { get; set; }
            public string Name { get; set; }
            public Action Action { get; set; }
        }
    }
}
