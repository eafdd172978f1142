/*
 * Runs a step-by-step guided tour as an overlay that dims everything except one highlighted
 * element and shows a card with that step's title and text. One of three launchers builds a list
 * of steps for the main window, the settings window or the auto-record explorer, resets the shared
 * state and shows the first step. Buttons and arrow, Enter and Escape keys move the shared index,
 * and each move rebuilds the card text, the progress dots and the optional site block on the last
 * step. Positioning is deferred to render priority so that the target's size is known. It then
 * cuts a padded hole around the target from four dim rectangles and places the card below or above
 * it. Resizing the control repeats the positioning for the current step.
 */
using QuavaRix.Services;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace QuavaRix
{
    public partial class TutorialOverlay : System.Windows.Controls.UserControl
    {
        // ── Шаги ─────────────────────────────────────────────────────────────
        private sealed class Step
        {
            public string                    Title;
            public string                    Desc;
            /// <summary>
            /// Invoked each time the step is shown or the control is resized, never stored as an
            /// element, so it always reads the element as it is at that moment; some targets also
            /// switch tabs as a side effect, and any exception it throws is caught and treated as
            /// no target.
            /// </summary>
            public Func<FrameworkElement>    Target;   // null = полноэкранный центр
            /// <summary>
            /// Runs before the overlay leaves the step, including on the last step just before the
            /// overlay is hidden, so the callback sees the overlay still on this step.
            /// </summary>
            public Action                    OnNext;   // вызывается при «Далее»
            public string                    NextLabel; // null = «Далее →»
        }

        /// <summary>
        /// Stays null until a launcher runs; ApplyStep and Refresh both return early on null so a
        /// resize before launch does nothing.
        /// </summary>
        private List<Step>   _steps;
        /// <summary>
        /// Index of the shown step; Next and Back keep it between 0 and the last index, and every
        /// launcher sets it back to 0.
        /// </summary>
        private int          _idx;
        /// <summary>
        /// Read from application resources by ApplyTheme and reused for the progress dots, the
        /// spotlight glow and the QR colour, so they must be set before the first ApplyStep.
        /// </summary>
        private Color        _dotActive, _dotInactive;
        /// <summary>
        /// Stops the QR image from being rebuilt each time the last step is shown; it is only set
        /// after a successful generation, so a failed attempt is retried on the next visit.
        /// </summary>
        private bool         _qrGenerated = false;
        /// <summary>
        /// Null after Launch, so closing the main tour only hides the overlay; the settings and
        /// explorer launchers store their callback here, and it runs on Escape, on close and on
        /// Next from the last step.
        /// </summary>
        private Action       _onComplete;                // вызывается при завершении обучения
        /// <summary>
        /// Only Launch sets it to true; the settings and explorer tours never show the site block.
        /// </summary>
        private bool         _showSiteBlockOnLast = true; // false = не показывать блок с сайтом и QR-кодом

        /// <summary>
        /// Extra space added on every side of the highlighted element, so the hole is 2 × Pad wider
        /// and taller than the target before clamping.
        /// </summary>
        private const double Pad = 10;
        /// <summary>
        /// Distance kept between the card and the hole, and between the card and the canvas edges.
        /// </summary>
        private const double Gap = 16;

        // ─────────────────────────────────────────────────────────────────────

        public TutorialOverlay()
        {
            // Loads the XAML-defined parts such as RootCanvas, InfoCard, SpotBorder and the four
            // dim rectangles, which every positioning method uses.
            InitializeComponent();
            // A resize moves the hole and the card at once through Refresh, without the deferred
            // dispatch that ApplyStep uses.
            SizeChanged    += (_, __) => Refresh();
            // Preview tunnelling gives the overlay the keys before the focused element inside it
            // handles them, so arrows and Enter are not consumed by the focused button first.
            PreviewKeyDown += OnKey;
        }

        /// <summary>Подключается к главному окну и запускает обучение.</summary>
        public void Launch(MainWindow mw,
                           IReadOnlyList<DevicePanel> panels,
                           bool isDark,
                           Action openSettingsTutorial  = null,
                           Action openExplorerTutorial  = null)
        {
            // With no device panels the card steps are skipped, because BuildSteps adds them only
            // for a non-null panel; only the first panel ever gets card steps.
            var firstPanel = panels.Count > 0 ? panels[0] : null;
            // The two optional callbacks only decide whether the two hand-off steps are added;
            // they are not called here.
            _steps = BuildSteps(mw, firstPanel, openSettingsTutorial, openExplorerTutorial);
            _idx         = 0;
            _onComplete  = null;
            _qrGenerated = false;
            _showSiteBlockOnLast = true;
            // Cleared together with _qrGenerated so the QR is rebuilt with the accent colour of
            // the theme that is active at this launch.
            ImgQr.Source = null;
            // Must run before ApplyStep, because ApplyStep builds the dots from the colours this
            // sets.
            ApplyTheme(isDark);
            Visibility = System.Windows.Visibility.Visible;
            // Taking focus lets the preview key events reach the overlay; without it the keyboard
            // navigation would go to whatever had focus before.
            Focus();
            // Shows step 0 and queues its positioning; the overlay stays visible until Escape,
            // close or Next on the last step.
            ApplyStep();
        }

        /// <summary>Запускает обучение по окну настроек.</summary>
        public void LaunchForSettings(SettingsWindow sw, bool isDark,
                                      Action onComplete = null)
        {
            // Same reset order as Launch, but with the caller's completion callback and the site
            // block switched off.
            _steps      = BuildSettingsSteps(sw);
            _idx        = 0;
            // Called once when this tour ends by any route, which lets the caller resume whatever
            // opened it.
            _onComplete = onComplete;
            _qrGenerated = false;
            // The last settings step tells the user to close the window instead of showing contact
            // details.
            _showSiteBlockOnLast = false;
            ImgQr.Source = null;
            ApplyTheme(isDark);
            Visibility = System.Windows.Visibility.Visible;
            Focus();
            ApplyStep();
        }

        /// <summary>Запускает обучение по окну Исследователя авто-записи.</summary>
        public void LaunchForExplorer(AutoRecordExplorerWindow ew, bool isDark,
                                      Action onComplete = null)
        {
            // Same reset sequence as LaunchForSettings, with the explorer step list.
            _steps      = BuildExplorerSteps(ew);
            _idx        = 0;
            _onComplete = onComplete;
            _qrGenerated = false;
            _showSiteBlockOnLast = false;
            ImgQr.Source = null;
            ApplyTheme(isDark);
            Visibility = System.Windows.Visibility.Visible;
            Focus();
            ApplyStep();
        }

        private void ApplyTheme(bool isDark)
        {
            // The resources are cast straight to Color, so both keys must hold Color values rather
            // than brushes.
            _dotActive   = (Color)Application.Current.Resources["AccentColor"];
            _dotInactive = (Color)Application.Current.Resources["Border2Color"];
            // Свечение вокруг Spotlight: тень цвета акцента (ореол вокруг рамки)
            SpotBorder.Effect = new System.Windows.Media.Effects.DropShadowEffect
            {
                Color      = _dotActive,
                BlurRadius = 18,
                ShadowDepth= 0,
                Opacity    = 0.8
            };
        }
        // ── Построение шагов ──────────────────────────────────────────────────

        private List<Step> BuildSteps(MainWindow mw, DevicePanel p, Action openSettings = null, Action openExplorer = null)
        {
            // Fixed opening steps: a centred welcome with no target, then the start-all, stop-all
            // and settings buttons of the main window.
            var list = new List<Step>
            {
                // ── Приветствие ────────────────────────────────────────────────────
                S("Добро пожаловать в PRITEZO SW Lite! 💧",
                  "Это интерактивное руководство проведёт по всем\n" +
                  "функциям программы мониторинга влагомеров.\n\n" +
                  "Синяя рамка подсвечивает элемент, о котором идёт речь.\n" +
                  "Навигация: кнопки ниже или клавиши ← → Enter Esc.\n\n" +
                  "Нажмите «Далее», чтобы начать.",
                  null),

                // ── Элементы главной панели ─────────────────────────────────
                S("▶▶  Все — запуск всех приборов",
                  "Одновременно запускает опрос всех приборов,\n" +
                  "настроенных в программе.\n\n" +
                  "Нажимайте после того, как:\n" +
                  "  •  Устройства подключены к COM-портам\n" +
                  "  •  Настройки (порт, адрес, скорость) заполнены\n\n" +
                  "Каждая карточка прибора начнёт обновляться независимо.",
                  () => mw.TutStartAll),

                S("■■  Стоп — остановить все приборы",
                  "Мгновенно завершает опрос всех приборов\n" +
                  "и освобождает COM-порты.\n\n" +
                  "Обязательно нажмите «Стоп» перед тем, как:\n" +
                  "  •  Менять COM-порт в настройках\n" +
                  "    (открытый порт нельзя переназначить)\n" +
                  "  •  Физически отключать устройство\n" +
                  "  •  Открывать настройки для смены конфигурации",
                  () => mw.TutStopAll),

                S("⚙  Настройки программы",
                  "Открывает диалог конфигурации.\n\n" +
                  "  ⚙ Общие — количество влагомеров, горячие клавиши,\n" +
                  "    авто-переподключение\n\n" +
                  "  Вкладка прибора — COM-порт, скорость, адрес,\n" +
                  "    пороги тревоги, авто-запись в CSV\n\n" +
                  "Нажмите «✔ СОХРАНИТЬ И ПРИМЕНИТЬ» — настройки\n" +
                  "записываются в SWLite.ini и вступают в силу сразу.",
                  () => mw.TutSettings),
            };

            // Added only when a callback is given; its Next button shows the custom label and runs
            // the callback while highlighting the same settings button as the step before.
            if (openSettings != null)
            {
                // Uses the full form of S, with the callback as OnNext and a custom Next label.
                list.Add(S("⚙  Изучим настройки подробнее",
                           "Сейчас откроется диалог настроек с пошаговым\n" +
                           "руководством по каждому параметру.\n\n" +
                           "После прохождения руководства вы автоматически\n" +
                           "вернётесь в это обучение.\n\n" +
                           "Нажмите «Далее → открыть настройки».",
                           () => mw.TutSettings, openSettings, "Далее → открыть настройки"));
            }

            // Theme toggle step, always present, placed after the optional settings hand-off.
            list.AddRange(new[]
            {
                S("☀️ / 🌙  Тема оформления",
                  "Переключает между тёмной 🌙 и светлой ☀️ темами.\n\n" +
                  "Выбор сохраняется в SWLite.ini и\n" +
                  "применяется при каждом запуске программы.\n\n" +
                  "Тёмная тема удобна при длительном наблюдении\n" +
                  "и в условиях слабого освещения.",
                  () => mw.TutTheme),
            });

            // ── Карточка прибора (пока только для первой) ────────────────────
            if (p != null)
            {
                // Thirteen steps that all point at parts of the first device card; the alarm step
                // reuses the header as its target.
                list.AddRange(new[]
                {
                    S("Заголовок карточки прибора",
                      "Каждый прибор — отдельная карточка. В заголовке:\n\n" +
                      "  •  Название прибора (задаётся в ⚙ Настройки)\n" +
                      "  •  COM-порт, Адрес, скорость в бодах\n" +
                      "  •  С/Н — серийный номер\n" +
                      "      (считывается автоматически при подключении)\n" +
                      "  •  Время последнего успешного ответа (ЧЧ:ММ:СС)\n\n" +
                      "Статус подключения (три состояния):\n" +
                      "  ● ОТКЛЮЧЕНО  — опрос не запущен\n" +
                      "  ● НЕТ СВЯЗИ  — запущен, но прибор не отвечает\n" +
                      "  ● ПОДКЛЮЧЕНО — данные получены успешно\n\n" +
                      "Ниже статуса — состояние авто-записи в файл.",
                      () => p.TutHeader),

                    S("▶ / ■  Запуск и остановка отдельного прибора",
                      "Управляет опросом только этого прибора,\n" +
                      "не затрагивая остальные.\n\n" +
                      "  ▶  — начать опрос (кнопка становится красной ■)\n" +
                      "  ■  — остановить опрос\n\n" +
                      "Полезно, если нужно перезапустить один прибор\n" +
                      "из нескольких, не трогая работающие.",
                      () => p.TutToggle),

                    S("↺  Быстрый перезапуск прибора",
                      "Кнопка ↺ перезапускает опрос этого прибора\n" +
                      "одним нажатием без лишних действий.\n\n" +
                      "Что происходит при нажатии:\n" +
                      "  1.  Текущий опрос останавливается\n" +
                      "  2.  COM-порт закрывается и открывается заново\n" +
                      "  3.  Опрос запускается снова\n\n" +
                      "Удобно когда прибор завис или потерял связь:\n" +
                      "нет нужды нажимать ■ а потом ▶ вручную.\n\n" +
                      "История измерений и настройки сохраняются.",
                      () => p.TutRestart),

                    S("▼  Компактный режим (свернуть карточку)",
                      "Кнопка ▼ / ▲ сворачивает и разворачивает\n" +
                      "карточку прибора.\n\n" +
                      "В компактном режиме:\n" +
                      "  •  Показывается только заголовок с кнопками\n" +
                      "  •  Графики и панели измерений скрыты\n" +
                      "  •  Опрос продолжается в фоне\n\n" +
                      "Удобно при большом количестве приборов:\n" +
                      "сверните те, за которыми не нужно следить,\n" +
                      "чтобы главное окно не занимало лишнее место.",
                      () => p.TutCollapse),

                    S("📋  Журнал событий (лог)",
                      "Кнопка с иконкой журнала открывает окно лога.\n\n" +
                      "В журнале сохраняются все события прибора:\n" +
                      "  •  ▶ Начало сессии — дата/время, серийный номер,\n" +
                      "       COM-порт, скорость, адрес\n" +
                      "  •  ● Подключено — успешный первый ответ\n" +
                      "  •  ⚠ Нет связи   — потеря соединения\n" +
                      "  •  ■ Остановлено — остановка опроса\n" +
                      "  •  Записи ошибок Modbus\n\n" +
                      "Журнал ведётся в файле рядом с программой:\n" +
                      "  «SW Lite Log.md»\n\n" +
                      "Полезно при диагностике проблем со связью:\n" +
                      "видно точное время потери и восстановления\n" +
                      "соединения с каждым прибором.",
                      () => p.TutLog),

                    S("💾  Авто-запись данных в CSV",
                      "Настраивает сохранение измерений в CSV-файл.\n\n" +
                      "При нажатии открывается диалог, где задаётся:\n" +
                      "  •  Путь к файлу (.csv)\n" +
                      "  •  Интервал записи (в секундах)\n" +
                      "  •  Включить / выключить авто-запись\n\n" +
                      "Статус кнопки меняет цвет:\n" +
                      "  🟢 — запись активна\n" +
                      "  🟡 — настроена, ожидает подключения\n" +
                      "  ⚫ — выключена или не настроена\n\n" +
                      "CSV-файл удобно открывать в Excel для анализа.",
                      () => p.TutAutoSave),

                    S("💧  Текущая влажность",
                      "Большое число — актуальная влажность в процентах (%)\n" +
                      "по последнему ответу прибора.\n\n" +
                      "  •  Обновляется с интервалом, заданным в\n" +
                      "     «📊 Настройки графика» → поле «Шаг[сек]»\n" +
                      "  •  При отсутствии связи показывает «—  %»\n" +
                      "  •  Синяя полоса под значением = цвет канала W",
                      () => p.TutHumidity),

                    S("🌡  Текущая температура",
                      "Актуальная температура в градусах Цельсия (°C).\n\n" +
                      "  •  Показывает температуру внутри корпуса датчика\n" +
                      "  •  При отсутствии связи показывает «—  °C»\n" +
                      "  •  Оранжевая полоса под значением = цвет канала T\n\n" +
                      "Канал T учитывается при анализе данных,\n" +
                      "тревогах и на графике истории.",
                      () => p.TutTemperature),

                    S("📈  График истории",
                      "Показывает накопленную историю измерений:\n\n" +
                      "  💧 Синяя линия  — влажность W (%)\n" +
                      "  🌡 Оранжевая линия — температура T (°C)\n\n" +
                      "  •  Ширина окна = «Время[мин]» в настройках графика\n" +
                      "  •  По оси X — реальное время (ЧЧ:ММ)\n" +
                      "  •  Ось Y левая — влажность,  правая — температура\n\n" +
                      "Наведите курсор на линию — всплывает подсказка\n" +
                      "с точным значением и временем записи (ЧЧ:ММ:СС).\n\n" +
                      "Режим отображения (один/два графика) и масштаб\n" +
                      "осей настраиваются в карточке «📊 НАСТРОЙКИ ГРАФИКА».",
                      () => p.TutChart),

                    S("🔴  Тревога — выход за пределы",
                      "Когда показания выходят за заданные пороги,\n" +
                      "появляется красный баннер с сообщением:\n\n" +
                      "  ⚠  Влажность 28.50% превысила максимум (28.50%)\n" +
                      "  ⚠  Температура −5.20°C ниже минимума (0.00°C)\n\n" +
                      "Одновременно карточка прибора обрамляется\n" +
                      "красной рамкой для привлечения внимания.\n\n" +
                      "Баннер пропадает автоматически, как только\n" +
                      "показания вернулись в допустимый диапазон.\n\n" +
                      "Пороги задаются в «📊 НАСТРОЙКИ ГРАФИКА»\n" +
                      "→ раздел «⚠ Пороговое значение».",
                      () => p.TutHeader),

                    S("📊  Настройки графика",
                      "Карточка быстрого доступа к параметрам:\n\n" +
                      "  ☑ Объед. графики — один совмещённый или два отдельных\n\n" +
                      "  📐 Масштаб по данным — одно нажатие подбирает\n" +
                      "    масштаб оси Y по реальным min/max на графике\n\n" +
                      "  ⚠ Пороговое значение (раскрыть ▶):\n" +
                      "    W(%) мин/макс — пороги тревоги влажности\n" +
                      "    T(°C) мин/макс — пороги тревоги температуры\n\n" +
                      "  📐 Ручной масштаб (раскрыть ▶):\n" +
                      "    W(%) мин/макс — границы оси Y для влажности\n" +
                      "    T(°C) мин/макс — границы оси Y для температуры\n\n" +
                      "  Время[мин] — ширина окна графика\n" +
                      "  Шаг[сек]   — интервал опроса прибора\n\n" +
                      "Все изменения сохраняются сразу в SWLite.ini.",
                      () => p.TutSettings),

                    S("🔬  Анализ данных",
                      "Статистика по накопленной истории за текущий период:\n\n" +
                      "  W (%) — влажность:\n" +
                      "    МИН / СР / МАКС по всем точкам в окне\n\n" +
                      "  t (°C) — температура:\n" +
                      "    МИН / СР / МАКС по всем точкам в окне\n\n" +
                      "  Fкалиб. — опорная частота калибровки прибора\n" +
                      "  Fрез.   — текущая резонансная частота датчика\n" +
                      "  K       — коэффициент замедления волны\n\n" +
                      "Данные пересчитываются автоматически каждый\n" +
                      "раз, когда добавляется новая точка на график.",
                      () => p.TutAnalysis),

                    S("📋  Калибровка",
                      "Позволяет выбрать активную таблицу калибровки.\n\n" +
                      "  •  Значок справа вверху — номер текущей таблицы\n" +
                      "     (загружается с прибора при подключении)\n" +
                      "  •  «Таблиц» — общее число таблиц в приборе\n" +
                      "  •  Список — все доступные таблицы с описаниями\n" +
                      "     (из файла TabDescr.ini)\n\n" +
                      "Чтобы переключить таблицу:\n" +
                      "  1.  Запустите опрос прибора (▶)\n" +
                      "  2.  Выберите таблицу из выпадающего списка\n" +
                      "  3.  Нажмите «✔ Применить»\n\n" +
                      "Команда записывается в прибор через Modbus.",
                      () => p.TutCalibration),
                });
            }

            // ── Строка состояния ─────────────────────────────────────────────
            list.Add(S("Строка состояния",
                "Нижняя строка окна — сводная информация о программе:\n\n" +
                "  •  Приборов — количество настроенных устройств\n" +
                "  •  Окно графика — ширина в минутах\n" +
                "  •  Опрос — интервал в секундах\n" +
                "  •  Тема — текущая тёмная / светлая\n" +
                "  •  Записей в TabDescr.ini — число загруженных\n" +
                "     описаний калибровочных таблиц",
                () => mw.TutStatusBar));

            // Hand-off to the explorer tour, added only when a callback is given; it highlights
            // the status bar again, the same target as the step before.
            if (openExplorer != null)
            {
                // ── Пауза + ссылка на Исследователь ────────────────────────
                list.Add(S("📈  Исследователь авто-записи",
                           "Программа умеет открывать и анализировать данные,\n" +
                           "записанные функцией авто-записи (кнопка 💾).\n\n" +
                           "Сейчас откроется окно Исследователя с пошаговым\n" +
                           "руководством по всем его функциям.\n\n" +
                           "После прохождения руководства вы автоматически\n" +
                           "вернётесь к этому обучению.\n\n" +
                           "Нажмите «Далее → открыть исследователь».",
                           () => mw.TutStatusBar, openExplorer, "Далее → открыть исследователь"));
            }

            // ── Финал ─────────────────────────────────────────────────────────
            list.Add(S("Обучение завершено! 🎉",
                "Вы познакомились со всеми функциями PRITEZO SW Lite.\n\n" +
                "Быстрый старт:\n" +
                "  1.  ⚙ Настройки → вкладка прибора\n" +
                "       укажите Название, COM-порт, Адрес, скорость\n" +
                "  2.  Нажмите «▶▶ Все» — начнётся опрос\n" +
                "  3.  Наблюдайте влажность, температуру и графики\n" +
                "  4.  При необходимости настройте пороги тревоги\n" +
                "       и масштаб в карточке «📊 Настройки графика»\n\n" +
                "Повторить обучение: «ℹ Свойства» → «📖 Пройти обучение»\n\n" +
                "Контакты производителя — ниже ↓",
                null));

            // The final step has no target, so it is centred, and as the last step of this list it
            // also shows the site block.
            return list;
        }

        // ── Шаги для окна настроек ────────────────────────────────────────────────

        private List<Step> BuildSettingsSteps(SettingsWindow sw)
        {
            // Seven steps; the tab switches happen inside the target functions, so the selected
            // tab follows the tour as the user moves forwards or back.
            return new List<Step>
            {
                S("⚙  Диалог настроек",
                    "Здесь задаётся вся конфигурация программы.\n\n" +
                    "Вкладки:\n" +
                    "  ⚙ Общие — количество приборов, горячие клавиши,\n" +
                    "    авто-переподключение\n\n" +
                    "  Вкладка прибора (по одной на каждый) — параметры\n" +
                    "    подключения, пороги тревоги, авто-запись в CSV\n\n" +
                    "Нажмите «✔ СОХРАНИТЬ» — настройки записываются в\n" +
                    "SWLite.ini и вступают в силу немедленно.",
                    () => sw.TutTabControl),

                S("Количество влагомеров",
                    "Задаёт число приборов (от 1 до 8).\n\n" +
                    "После изменения и сохранения интерфейс\n" +
                    "перестраивается: добавляются или удаляются\n" +
                    "карточки на главном экране.\n\n" +
                    "Все активные подключения при этом останавливаются.",
                    () => sw.TutNumDevices),

                S("Авто-переподключение",
                    "Когда включено, программа автоматически\n" +
                    "пробует восстановить связь после потери.\n\n" +
                    "«Задержка» — через сколько неудачных опросов\n" +
                    "подряд запускается попытка переподключения.\n\n" +
                    "Полезно при нестабильном USB-адаптере или\n" +
                    "при работе в автономном режиме длительное время.",
                    () => sw.TutAutoRecon),

                S("Горячие клавиши",
                    "Быстрый доступ к функциям с клавиатуры.\n\n" +
                    "По умолчанию:\n" +
                    "  F5        — Запустить все приборы\n" +
                    "  F6        — Остановить все\n" +
                    "  F4        — Открыть настройки\n" +
                    "  Ctrl+E    — Открыть исследователь авто-записи\n" +
                    "  F1        — Запустить обучение\n" +
                    "  Ctrl+T    — Переключить тему\n\n" +
                    "Формат: F1..F12, Ctrl+X, Alt+X и их комбинации.\n" +
                    "Оставьте поле пустым чтобы отключить.",
                    // «Назад» с вкладки прибора возвращает сюда: общая вкладка выбирается снова.
                    () => { sw.TabMain.SelectedIndex = 0; return sw.TutHkStartAll; }),

                S("Вкладка прибора — имя и подключение",
                    "Каждый прибор имеет свою вкладку с настройками.\n\n" +
                    "  «Название» — отображается в заголовке карточки.\n" +
                    "    Выберите понятное имя для прибора.\n\n" +
                    "  «COM Порт» — выберите порт USB-адаптера RS-485.\n" +
                    "    Список формируется из доступных в системе портов.\n\n" +
                    "  «Скорость» — обычно 19200 бод\n" +
                    "  «Стоп-биты» — обычно 1\n" +
                    "  «Адрес» — Modbus Slave ID прибора (обычно 127)",
                    () => {
                        // Переключиться на первую вкладку прибора
                        try {
                            // Index 1 is taken as the first device tab, and the count check keeps
                            // it from being selected when only the general tab exists; any
                            // exception is swallowed so the step still gets a target.
                            if (sw.TabMain.Items.Count > 1) sw.TabMain.SelectedIndex = 1;
                        } catch { }
                        // Returned even if no tab switch happened; an element that is not visible
                        // then makes UpdateLayout centre the card with no hole.
                        return sw.TutDeviceName;
                    }),

                S("Пороги тревоги",
                    "Когда показания выходят за эти пределы,\n" +
                    "программа отображает красный баннер тревоги\n" +
                    "и обрамляет карточку красной рамкой.\n\n" +
                    "  W(%) нижний / верхний — пределы влажности\n" +
                    "  T(°C) нижний / верхний — пределы температуры\n\n" +
                    "Пример: «Влажность — верхний предел = 80»\n" +
                    "означает: тревога если W > 80.00%",
                    () => sw.TutHumYMin),

                S("Авто-запись в CSV",
                    "Программа может автоматически записывать\n" +
                    "показания в CSV-файл.\n\n" +
                    "  «Путь к файлу» — полный путь к .csv файлу\n" +
                    "    Пример: C:\\Data\\Влагомер1.csv\n\n" +
                    "  «Интервал» — как часто делать запись (сек)\n\n" +
                    "Файл можно открыть в Excel или в\n" +
                    "«📈 Исследователе авто-записи» для анализа.\n\n" +
                    "Также настраивается кнопкой 💾 на панели прибора.",
                    () => sw.TutAutoSave),

                S("Сохранение настроек",
                    "Нажмите «✔ СОХРАНИТЬ И ПРИМЕНИТЬ» когда\n" +
                    "все параметры заполнены.\n\n" +
                    "  •  Настройки записываются в SWLite.ini\n" +
                    "  •  Интерфейс перестраивается при смене числа приборов\n" +
                    "  •  Горячие клавиши переназначаются\n\n" +
                    "Если нажать ✕ (закрыть окно) без сохранения —\n" +
                    "изменения не применятся.\n\n" +
                    "Обучение по настройкам завершено! Закройте окно.",
                    () => sw.TutBtnSave),
            };
        }

        // ── Шаги для окна Исследователя авто-записи ───────────────────────────────

        private List<Step> BuildExplorerSteps(AutoRecordExplorerWindow ew)
        {
            // The first step has no target and is centred; the last step tells the user to close
            // the window, and this list has no hand-off steps.
            return new List<Step>
            {
                S("📈  Исследователь авто-записи",
                    "Этот инструмент открывает и анализирует данные,\n" +
                    "сохранённые функцией авто-записи (кнопка 💾).\n\n" +
                    "Поддерживаемые форматы: CSV файлы,\n" +
                    "созданные программой SW Lite.\n\n" +
                    "Drag & Drop: перетащите CSV файл или папку\n" +
                    "прямо в окно для быстрой загрузки.\n\n" +
                    "Давайте рассмотрим все элементы интерфейса.",
                    null),

                S("📂  Открыть файл",
                    "Открывает один CSV файл с данными.\n\n" +
                    "Используйте, когда у вас есть конкретный файл\n" +
                    "авто-записи за определённый период.\n\n" +
                    "После загрузки сразу отображается:\n" +
                    "  •  График истории (W и T по времени)\n" +
                    "  •  Панель анализа (Мин / Ср / Макс)\n" +
                    "  •  Информация об устройстве и периоде",
                    () => ew.TutBtnOpenFile),

                S("🗂  Открыть папку",
                    "Сканирует целую папку в поиске CSV файлов.\n\n" +
                    "После сканирования появляется диалог выбора:\n" +
                    "  •  Список — все найденные влагомеры\n" +
                    "  •  Даты — все доступные даты записи\n" +
                    "  Ctrl+Click или Shift+Click = несколько дат\n\n" +
                    "Появится панель фильтров (Влагомер / Дата)\n" +
                    "для быстрого переключения между данными.",
                    () => ew.TutBtnOpenFolder),

                S("🔀  Сравнение периодов",
                    "Позволяет наложить данные за несколько дней\n" +
                    "или несколько влагомеров на один график.\n\n" +
                    "  •  Каждый период отображается своим цветом\n" +
                    "  •  Нажмите «＋ Добавить период» для добавления\n" +
                    "  •  Нажмите × справа от периода чтобы убрать его\n\n" +
                    "Полезно для сравнения:\n" +
                    "  — данных одного дня от двух приборов\n" +
                    "  — одного прибора за разные периоды",
                    () => ew.TutComparePanel),

                S("📈  График измерений",
                    "Отображает историю влажности (W) и температуры (T).\n\n" +
                    "Управление графиком:\n" +
                    "  🖱 ЛКМ-тяни        — выделить область для зума\n" +
                    "  🖱 ПКМ-тяни        — панорама (смещение)\n" +
                    "  🖱 Колесо           — зум по оси X\n" +
                    "  🖱 2×ЛКМ           — сброс зума\n" +
                    "  🖱 Наведите курсор — всплывает точное значение\n\n" +
                    "При увеличении зума данные автоматически\n" +
                    "перерисовываются с более высокой детализацией.",
                    () => ew.TutPlotArea),

                S("📊  Настройки графика",
                    "Панель управления отображением:\n\n" +
                    "  ☑ Объед. графики — совместить W и T на одном\n" +
                    "    графике или разделить на два отдельных\n\n" +
                    "  📐 Масштаб по данным — авто-подбор\n" +
                    "    границ Y по реальным мин/макс данных\n\n" +
                    "  ↺ Сбросить вид — вернуться к начальному масштабу\n\n" +
                    "  ⚙ Ручной масштаб — вручную задать\n" +
                    "    минимум и максимум оси Y\n\n" +
                    "  Пороговые значения — добавить горизонтальные\n" +
                    "    линии на графике для наглядности",
                    () => ew.TutBtnScale),

                S("📈  Анализ данных",
                    "Статистика по загруженным данным:\n\n" +
                    "  W (%) — влажность:\n" +
                    "    Мин / Ср / Макс по всем точкам\n\n" +
                    "  T (°C) — температура:\n" +
                    "    Мин / Ср / Макс по всем точкам\n\n" +
                    "  «Точек» — количество записей в выборке\n" +
                    "  «Калибровок» — число смен калибровки\n\n" +
                    "При нескольких периодах (сравнение)\n" +
                    "статистика считается по всем данным вместе.\n\n" +
                    "Обучение по Исследователю завершено! Закройте окно.",
                    () => ew.TutAnalysisPanel),
            };
        }

        /// <summary>Фабрика шага.</summary>
        private static Step S(string title, string desc,
                               Func<FrameworkElement> target,
                               Action onNext = null,
                               string nextLabel = null) =>
            new Step { Title = title, Desc = desc, Target = target,
                       OnNext = onNext, NextLabel = nextLabel };

        // ── Навигация ─────────────────────────────────────────────────────────

        private void BtnNext_Click(object sender, RoutedEventArgs e)
        {
            // The current step's callback runs before the index check, so a hand-off step starts
            // the other tour while this overlay moves on underneath.
            _steps[_idx].OnNext?.Invoke();
            // On the last step Next acts like close: it hides the overlay and fires the completion
            // callback instead of moving past the end.
            if (_idx >= _steps.Count - 1) { Visibility = System.Windows.Visibility.Collapsed; _onComplete?.Invoke(); return; }
            // Otherwise moves one step forward; the check above keeps _idx within the list.
            _idx++; ApplyStep();
        }

        private void BtnBack_Click(object sender, RoutedEventArgs e)
        {
            // Does nothing on the first step; no OnNext callback runs when going back.
            if (_idx > 0) { _idx--; ApplyStep(); }
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            // Closing from any step skips the remaining steps and their OnNext callbacks but still
            // fires the completion callback.
            Visibility = System.Windows.Visibility.Collapsed;
            _onComplete?.Invoke();
        }

        private void BtnWebsite_Click(object sender, RoutedEventArgs e)
        {
            // The shell opens the address with the system's default handler; any failure to start
            // it is swallowed, so the click then does nothing.
            try { Process.Start(new ProcessStartInfo("https://meters.example/") { UseShellExecute = true }); }
            catch { }
        }

        private void BtnEmail_Click(object sender, RoutedEventArgs e)
        {
            // Same pattern as the website button, opening a mail address through the shell; errors
            // are swallowed.
            try { Process.Start(new ProcessStartInfo("mailto:info@meters.example") { UseShellExecute = true }); }
            catch { }
        }

        private void OnKey(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Keys not listed are left unhandled and pass on to the focused element.
            switch (e.Key)
            {
                // Same effect as the close button: hide the overlay and fire the completion
                // callback.
                case Key.Escape:
                    Visibility = System.Windows.Visibility.Collapsed;
                    _onComplete?.Invoke();
                    e.Handled = true; break;
                // Enter and the right arrow share the Next path, including the OnNext callback and
                // finishing on the last step.
                case Key.Enter:
                case Key.Right:
                    // The click handlers ignore both arguments, so passing null is enough.
                    BtnNext_Click(null, null); e.Handled = true; break;
                // The left arrow is ignored on the first step, as BtnBack_Click checks.
                case Key.Left:
                    BtnBack_Click(null, null); e.Handled = true; break;
            }
        }

        // ── Применение шага ───────────────────────────────────────────────────

        private void ApplyStep()
        {
            // Guards against a call before any launcher has built steps.
            if (_steps == null || _steps.Count == 0) return;
            // The step and total are read once so the card, dots and site block all describe the
            // same step.
            var step  = _steps[_idx];
            int total = _steps.Count;

            // The number shown is one-based; for the third of 20 steps the format gets 3 and 20.
            TbStepNum.Text = LocalizationService.Format("TutorialStepFormat", _idx + 1, total);
            TbTitle.Text   = LocalizationService.Translate(step.Title);
            TbDesc.Text    = LocalizationService.TranslateMultiline(step.Desc);
            // The Back button is disabled on the first step, matching the index check in
            // BtnBack_Click.
            BtnBack.IsEnabled = _idx > 0;
            // Relocalises the whole control on each step; anything written before this that
            // Localize also touches could be overwritten, so the Next label is set after it.
            LocalizationService.Localize(this);
            // The last step always shows the finish label and ignores NextLabel. Earlier steps
            // fall back to the default label when NextLabel is null. Set after Localize, which
            // would otherwise write the XAML's recorded "Далее →" over it.
            BtnNext.Content   = _idx < total - 1
                ? LocalizationService.Translate(step.NextLabel ?? "Далее →")
                : LocalizationService.Translate("Завершить ✓");

            // Точки-пузырьки
            ProgressPanel.Children.Clear();
            // The dots are rebuilt from scratch on every step, with new brushes from the current
            // theme colours.
            for (int i = 0; i < total; i++)
            {
                // The active dot is 10 units wide and the rest are 7; with a 3-unit margin on each
                // side, every dot takes 6 extra units of width.
                bool active = i == _idx;
                ProgressPanel.Children.Add(new Ellipse
                {
                    Width  = active ? 10 : 7,
                    Height = active ? 10 : 7,
                    Fill   = active
                        ? new System.Windows.Media.SolidColorBrush(_dotActive)
                        : new System.Windows.Media.SolidColorBrush(_dotInactive),
                    Margin = new Thickness(3, 0, 3, 0),
                    VerticalAlignment = System.Windows.VerticalAlignment.Center,
                });
            }

            // Блок со ссылкой и QR-кодом — только на финальном шаге (если _showSiteBlockOnLast)
            bool isLast = _idx == _steps.Count - 1;
            // Collapsed on every step except the last, and on the last step too unless the main
            // tour launched the overlay.
            SiteBlock.Visibility = (isLast && _showSiteBlockOnLast)
                ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            // Generation happens only on the first visit to the last step, so going back and
            // forward again reuses the image.
            if (isLast && _showSiteBlockOnLast && !_qrGenerated)
            {
                try
                {
                    // Drawn in the accent colour's RGB values; the trailing argument is passed
                    // through unexplained.
                    ImgQr.Source = QrHelper.Generate("https://meters.example/",
                        _dotActive.R, _dotActive.G, _dotActive.B, 8);
                    // Set only after the image is assigned, so an exception here leaves it false
                    // and the next visit tries again.
                    _qrGenerated = true;
                }
                catch { }
            }

            // Позиционирование — после layout-прохода WPF
            FrameworkElement target = null;
            // Calls the target function now, which can switch tabs, but measuring waits until
            // after render, when the switched tab has been laid out.
            try { target = step.Target?.Invoke(); } catch { }
            // BeginInvoke(Render) откладывает расчёт до обновления ActualWidth/Height
            Dispatcher.BeginInvoke(DispatcherPriority.Render, (Action)(() => UpdateLayout(target)));
        }

        private void Refresh()
        {
            // Also rejects an index outside the list, since a resize can arrive at any time.
            if (_steps == null || _idx < 0 || _idx >= _steps.Count) return;
            FrameworkElement target = null;
            // Calls the target function again, so resizing during a settings step re-selects that
            // step's tab.
            try { target = _steps[_idx].Target?.Invoke(); } catch { }
            // Runs at once rather than deferred, because the size change has already been laid
            // out.
            UpdateLayout(target);
        }

        // ── Позиционирование ──────────────────────────────────────────────────

        private void UpdateLayout(FrameworkElement target)
        {
            // Works in RootCanvas coordinates; the canvas size bounds every rectangle and the
            // card.
            double cw = RootCanvas.ActualWidth;
            double ch = RootCanvas.ActualHeight;
            // Before the first layout pass the canvas is 0×0, so nothing is placed; a later resize
            // calls Refresh and places it.
            if (cw <= 0 || ch <= 0) return;

            // No target, or one that is not loaded or not visible (such as an element on an
            // unselected tab), gives a fully dimmed screen with a centred card.
            if (target == null || !target.IsLoaded || !target.IsVisible)
            {
                SetFullOverlay(cw, ch);
                CenterCard(cw, ch);
                return;
            }

            System.Windows.Point tl;
            // Going through screen coordinates maps the target's top-left corner into the canvas
            // even when the target sits in another visual tree, such as another window; if it
            // cannot be mapped the method falls back to the centred layout.
            try { tl = RootCanvas.PointFromScreen(target.PointToScreen(new System.Windows.Point(0, 0))); }
            catch { SetFullOverlay(cw, ch); CenterCard(cw, ch); return; }

            // Tiny or collapsed targets still get at least a 40×24 box before padding, so the hole
            // stays visible.
            double tw = Math.Max(40, target.ActualWidth);
            double th = Math.Max(24, target.ActualHeight);

            // The hole is the target grown by Pad on every side, then clamped to the canvas.
            // Example: target at (5, 100), size 80×30, gives sx = 0, sy = 90, tw = 100, th = 50.
            // The left padding is lost, but the width still adds both pads. A target below or right
            // of the canvas gives a zero-sized hole at its edge, never a negative size.
            double sx = Math.Min(cw, Math.Max(0, tl.X - Pad));
            double sy = Math.Min(ch, Math.Max(0, tl.Y - Pad));
            tw = Math.Min(tw + Pad * 2, cw - sx);
            th = Math.Min(th + Pad * 2, ch - sy);

            // 4 полосы затемнения
            SetRect(OvTop,    0,       0,       cw,                Math.Max(0, sy));
            // The top and bottom strips span the full width, and the left and right strips only
            // span the hole's height, so the four never overlap. Example: canvas 1000×700, hole at
            // (200, 100) sized 300×50: top 1000×100, bottom 1000×550 from y 150, left 200×50,
            // right 500×50 from x 500.
            SetRect(OvBottom, 0,       sy + th, cw,                Math.Max(0, ch - sy - th));
            // Math.Max keeps widths and heights from going negative after rounding or clamping.
            SetRect(OvLeft,   0,       sy,      Math.Max(0, sx),   th);
            SetRect(OvRight,  sx + tw, sy,      Math.Max(0, cw-sx-tw), th);

            // Границы spotlight-рамки
            Canvas.SetLeft(SpotBorder, sx);
            // The glowing border covers exactly the hole, so it outlines the padded area and not
            // the bare target.
            Canvas.SetTop(SpotBorder, sy);
            SpotBorder.Width      = tw;
            SpotBorder.Height     = th;
            SpotBorder.Visibility = System.Windows.Visibility.Visible;

            // The card is placed against the clamped, padded hole, not against the raw target
            // bounds.
            PlaceCard(sx, sy, tw, th, cw, ch);
        }

        /// <summary>Затемняет весь экран без «дырки».</summary>
        private void SetFullOverlay(double cw, double ch)
        {
            // Only the top strip is used to dim the whole canvas; the other three are shrunk to
            // nothing so no old hole is left.
            SetRect(OvTop, 0, 0, cw, ch);
            SetRect(OvBottom, 0, 0, 0, 0);
            SetRect(OvLeft,   0, 0, 0, 0);
            SetRect(OvRight,  0, 0, 0, 0);
            // Hidden border, so no glow is left where a previous step's hole was.
            SpotBorder.Visibility = System.Windows.Visibility.Collapsed;
        }

        /// <summary>Размещает карточку по центру экрана.</summary>
        private void CenterCard(double cw, double ch)
        {
            // Measured with the card's set width and unlimited height, so DesiredSize.Height
            // reports the height the current text needs.
            InfoCard.Measure(new System.Windows.Size(InfoCard.Width, double.PositiveInfinity));
            double w = InfoCard.Width;
            // 240 is used when the measure gives no height, so the card is still placed roughly in
            // the middle.
            double h = InfoCard.DesiredSize.Height > 0 ? InfoCard.DesiredSize.Height : 240;
            // Rounded to whole units so the card's text is not drawn at fractional positions; on a
            // 1000-wide canvas a 400-wide card sits at x = 300.
            Canvas.SetLeft(InfoCard, Math.Round((cw - w) / 2));
            Canvas.SetTop (InfoCard, Math.Round((ch - h) / 2));
        }

        /// <summary>Размещает карточку под или над подсвеченным элементом.</summary>
        private void PlaceCard(double tx, double ty, double tw, double th,
                                double cw, double ch)
        {
            // The same measuring rule as CenterCard applies here.
            InfoCard.Measure(new System.Windows.Size(InfoCard.Width, double.PositiveInfinity));
            // The horizontal clamp below relies on this set width rather than a measured one.
            double cardW = InfoCard.Width;
            double cardH = InfoCard.DesiredSize.Height > 0 ? InfoCard.DesiredSize.Height : 240;

            // Centres the card on the hole and places it Gap units below it.
            double x = tx + tw / 2 - cardW / 2;
            double y = ty + th + Gap;

            // If the card would run past the bottom margin it moves above the hole. Example:
            // canvas height 800, hole at y 600 with height 50, card 300 tall: below gives 666,
            // which ends at 966 > 784, so y becomes 600 − 300 − 16 = 284.
            if (y + cardH > ch - Gap)   // не влезает снизу
                y = ty - cardH - Gap;
            // If above does not fit either, the card is pinned to the top margin and may then
            // cover part of the hole.
            if (y < Gap)
                y = Gap;

            // Keeps the card Gap units from both sides; when the card is wider than the canvas
            // minus both gaps, the outer Math.Max wins and the card starts at the left gap.
            x = Math.Max(Gap, Math.Min(cw - cardW - Gap, x));

            // Rounded for the same reason as in CenterCard.
            Canvas.SetLeft(InfoCard, Math.Round(x));
            Canvas.SetTop (InfoCard, Math.Round(y));
        }

        /// <summary>
        /// Sets both the canvas position and the size of one shape, so each dim strip and the
        /// full-screen state are set in one call.
        /// </summary>
        private static void SetRect(Shape r, double x, double y, double w, double h)
        {
            Canvas.SetLeft(r, x);
            Canvas.SetTop (r, y);
            r.Width  = w;
            r.Height = h;
        }
    }
}
