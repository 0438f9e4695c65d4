/*
 * Builds the lab's menu, the flight HUD and the notices in code on one overlay canvas, and joins
 * each control to one call of the simulator. Initialize draws the canvas in LicenseScreen's colours
 * through its Rect and Paint and LabUI's own At, TextInside, Label, Field, Entry, Number, Check and
 * Button helpers: behind everything the
 * RawImage that shows the flight camera's reduced-resolution output, then the HUD, the menu with
 * its eight tab buttons, and the notice lines on top. The open tab is destroyed and built again
 * from the current state by RefreshPanel; the HUD and the live values of the radio, firmware and
 * display tabs are rewritten in Update. Notices last a few seconds of unscaled time, because the
 * open menu sets Time.timeScale to 0. A language change rebuilds the whole canvas.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using static CalroNia.LicenseScreen;

namespace CalroNia
{
    /// <summary>
    /// Menu tabs by index: 0 aircraft, 1 environment, 2 missions, 3 radio and input, 4 firmware
    /// (SITL), 5 display, 6 reports and licence, 7 mission result.
    /// </summary>
    public sealed class LabUI : MonoBehaviour
    {
        /// <summary>
        /// Seconds of unscaled time a notice stays; at most three are shown, newest last.
        /// </summary>
        private const double NoticeSeconds = 4;
        /// <summary>
        /// Order must match the tab indices that Rebuild's switch selects; Build reads
        /// TabNames[index] for each of the eight tab buttons, so the array needs at least
        /// tabs.Length entries.
        /// </summary>
        private static readonly string[] TabNames =
            { "Аппарат", "Условия", "Миссии", "Пульт", "Прошивка SITL", "Экран", "Отчёты", "Результат" };
        /// <summary>
        /// Indexed by channel 0 to 3 in RadioTab, the same index given to profile.Channels and
        /// radio.SetChannel.
        /// </summary>
        private static readonly string[] ChannelNames = { "Крен", "Тангаж", "Рыскание", "Газ" };
        /// <summary>
        /// Indexed by RadioAction value.
        /// </summary>
        private static readonly string[] ActionNames =
            { "ARM", "Пауза", "Сброс", "Камера", "Аварийное отключение", "Режим полёта", "Переход VTOL" };
        /// <summary>
        /// Indexed by axis 0 to 2, paired with profile.gimbalAxes[axis] and radio.SetGimbalAxis.
        /// </summary>
        private static readonly string[] GimbalNames = { "Подвес: наклон", "Подвес: поворот", "Подвес: зум" };
        /// <summary>
        /// EnvironmentTab casts each index to SiteKind, so the order has to follow that enum's
        /// values.
        /// </summary>
        private static readonly string[] SiteNames =
            { "Аэродром", "Промзона", "Предгорье", "Центр города", "Село", "Жилой квартал", "Гавань" };
        /// <summary>
        /// Cast index by index to WeatherKind in EnvironmentTab, so the order follows that enum.
        /// </summary>
        private static readonly string[] WeatherNames = { "ясно", "облачно", "туман", "дождь", "ночь" };
        /// <summary>
        /// Cast index by index to GraphicsPreset in DisplayTab.
        /// </summary>
        private static readonly string[] GraphicsNames = { "Экономная графика", "Сбалансированная графика", "Детальная графика" };
        /// <summary>
        /// ResultTab picks an entry with (int)result.Status, so the order follows MissionStatus.
        /// </summary>
        private static readonly string[] StatusNames =
            { "Миссия не начата", "Миссия идёт", "Миссия выполнена", "Миссия провалена", "Миссия отменена" };
        /// <summary>
        /// An entry's index becomes plotChannel and TelemetryPlot.Channel.
        /// </summary>
        private static readonly string[] PlotNames = { "Высота, м", "Ток, А", "Скорость, м/с" };

        /// <summary>
        /// Set once by Initialize; every handler reaches the simulator through it, so nothing here
        /// works before Initialize.
        /// </summary>
        private CalroNiaBootstrap app;
        /// <summary>
        /// Read again on each Build, so a rebuilt canvas takes whatever Loc.UiFont is at that
        /// moment.
        /// </summary>
        private Font font;
        /// <summary>
        /// The whole canvas; RefreshLanguage destroys it and Build makes a new one.
        /// </summary>
        private GameObject root;
        /// <summary>
        /// Parent that At places on: the HUD, the menu or the open tab's content.
        /// </summary>
        private RectTransform area;
        /// <summary>
        /// Null until Build, which is why RefreshPanel and Update return early while it is unset;
        /// its interactable flag locks every control of the menu at once.
        /// </summary>
        private CanvasGroup menu;
        private GameObject hud;
        /// <summary>
        /// content is the fixed holder made once per Build; page is its single child, the open tab,
        /// replaced on each Rebuild.
        /// </summary>
        private RectTransform content, page;
        private readonly Button[] tabs = new Button[8];
        private Text hudFlight, hudMission, notice;
        /// <summary>
        /// Shown only while the mission HUD reports CanCapture.
        /// </summary>
        private Button photo;
        /// <summary>
        /// Text of the open tab that Update rewrites each frame; null on tabs without live values.
        /// </summary>
        private Text live;
        /// <summary>
        /// Open tab index; Build does not reset it, so a language change reopens the same tab, and
        /// the Refresh…IfOpen methods test it even while the menu is hidden.
        /// </summary>
        private int tab;
        /// <summary>
        /// Each notice carries the unscaled time at which Update drops it.
        /// </summary>
        private readonly List<(string text, double until)> notices = new();
        /// <summary>
        /// Edited copy of the environment, kept across rebuilds of the tab until it is applied or
        /// the state changes (RefreshPanel clears it).
        /// </summary>
        private EnvironmentConfig environment;
        /// <summary>
        /// Created on the first FirmwareTab as a Betaflight quad profile and replaced by the
        /// firmware buttons; unlike environment, RefreshPanel does not clear it.
        /// </summary>
        private FirmwareProfile firmware;
        /// <summary>
        /// Empty until the user fills them; kept across rebuilds of the firmware tab and handed to
        /// the session as typed.
        /// </summary>
        private string settingsPath = "", bridgePort = "", configuratorPort = "";
        private bool serialConfigurator;
        /// <summary>
        /// Survives Rebuild, so the telemetry plot reopens on the channel last chosen.
        /// </summary>
        private int plotChannel;

        public void Initialize(CalroNiaBootstrap bootstrap)
        {
            // Must be stored before Build, which reads app.View, app.ActivationOpen and
            // app.MenuOpen.
            app = bootstrap;
            Build();
        }

        /// <summary>
        /// Builds the whole canvas; the menu shows or hides as the app's menu state is, and stays
        /// locked while the licence screen is open.
        /// </summary>
        private void Build()
        {
            // TextInside assigns this font to every text made during this Build.
            font = Loc.UiFont;
            // The canvas is a child of this behaviour, so it goes away with it.
            root = new GameObject("CalroNia lab", typeof(RectTransform), typeof(Canvas));
            root.transform.SetParent(transform, false);
            var canvas = root.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            var scaler = root.AddComponent<CanvasScaler>();
            // Scaling with screen size against 1280×800 keeps the fixed coordinates below usable:
            // content at x 24 with width 1232 ends at 1256, leaving 24 units on each side.
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1280, 800);
            scaler.matchWidthOrHeight = .5f;
            // Without a raycaster on the canvas no button, field or toggle would receive clicks.
            root.AddComponent<GraphicRaycaster>();
            var screen = (RectTransform)root.transform;
            // The flight view fills the screen behind the interface; the camera enables it only
            // while it renders into a reduced texture.
            var view = Rect("Flight view", screen, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero)
                .gameObject.AddComponent<RawImage>();
            // The full-screen image must not catch clicks meant for the HUD and menu drawn above
            // it.
            view.raycastTarget = false;
            // The view gets the image to show its reduced-resolution render in.
            app.View.SetDisplay(view);

            // From here At places controls on the HUD; area is reassigned to the menu and later to
            // each tab page.
            area = Rect("HUD", screen, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            hud = area.gameObject;
            hudFlight = Label("", new Vector2(20, -16), new Vector2(760, 48), 16, Color.white);
            hudMission = Label("", new Vector2(20, -70), new Vector2(760, 190), 15, Accent);
            // The handler runs through app.Missions, which decides whether a photo is taken.
            photo = Button(Loc.T("Снимок [I]"), new Vector2(20, -268), 160, () => app.Missions.CapturePhoto(), true);

            // Second full-screen layer, made after the HUD so it is drawn over it.
            area = Rect("Menu", screen, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            // Nearly opaque, so the paused flight still shows faintly behind the menu.
            Paint(area, new Color(Card.r, Card.g, Card.b, .96f));
            menu = area.gameObject.AddComponent<CanvasGroup>();
            // The open tab lives in a holder made before the tab buttons, so a tab's own name
            // finds the tab button even when a control of the open tab contains it.
            content = At("Tab content", new Vector2(24, -64), new Vector2(1232, 712));
            // Buttons are 130 wide every 136 units, so the last tab spans 976 to 1106 and leaves
            // room for the Continue button at 1124.
            for (var index = 0; index < tabs.Length; index++)
            {
                // Captures a copy of the loop variable; capturing index itself would make every
                // button open tab 8.
                var selected = index;
                tabs[index] = Button(Loc.T(TabNames[index]), new Vector2(24 + 136 * index, -16), 130, () => ShowTab(selected));
            }
            // Closing goes through the app, which then calls SetMenuVisible(false).
            Button(Loc.T("Продолжить"), new Vector2(1124, -16), 132, () => app.SetMenuOpen(false), true);

            // Anchored at the bottom centre of the screen, 70 units up, 960 × 90, outside both the
            // HUD and the menu so notices show in either state.
            notice = TextInside(Rect("Notices", screen, new Vector2(.5f, 0), new Vector2(.5f, 0), new Vector2(0, 70),
                new Vector2(960, 90)), "", 17, Color.white);
            // Bottom alignment keeps the newest notice, added last, nearest the screen edge.
            notice.alignment = TextAnchor.LowerCenter;
            // The notices list is a field, so notices already showing survive a language rebuild.
            ShowNotices();
            // Applied before SetMenuVisible so the menu is already locked when it opens under the
            // licence screen.
            SetActivationBlocked(app.ActivationOpen);
            SetMenuVisible(app.MenuOpen);
        }

        public void Notify(string text)
        {
            // Unscaled time keeps notices expiring while the menu has Time.timeScale at 0.
            notices.Add((text, Time.unscaledTimeAsDouble + NoticeSeconds));
            // A fourth notice pushes out the oldest, so at most three show.
            if (notices.Count > 3) notices.RemoveAt(0);
            ShowNotices();
        }

        private void ShowNotices()
        {
            // Notify can run before Build has made the notice text; the list still keeps the
            // notice for later.
            if (notice != null) notice.text = string.Join("\n", notices.Select(n => n.text));
        }

        /// <summary>
        /// Hiding also clears the UI selection, so a button clicked in the menu neither takes the
        /// Space key nor counts as a focused field while flying.
        /// </summary>
        public void SetMenuVisible(bool open)
        {
            menu.gameObject.SetActive(open);
            hud.SetActive(!open);
            // Opening always rebuilds the open tab, so it shows current state.
            if (open) Rebuild();
            else
            {
                // EventSystem.current can be null, for example before an event system exists.
                EventSystem.current?.SetSelectedGameObject(null);
                // Fills the HUD at once instead of waiting for the next Update.
                RefreshHud();
            }
        }

        public void SetActivationBlocked(bool blocked)
        {
            // Only interaction is blocked; the menu stays visible.
            menu.interactable = !blocked;
        }

        public void ShowTab(int index)
        {
            // Works whether or not the menu is open; a hidden menu shows the tab the next time it
            // opens.
            tab = index;
            RefreshPanel();
        }

        /// <summary>
        /// Does nothing before Initialize has built the canvas (Reset reaches it as UI?.RefreshPanel).
        /// </summary>
        public void RefreshPanel()
        {
            // Guard for calls that arrive before Build has run.
            if (menu == null) return;
            // Any unapplied environment edits are thrown away here, so EnvironmentTab starts a
            // fresh copy.
            environment = null;
            // With the menu hidden, only the HUD is brought up to date.
            if (menu.gameObject.activeSelf) Rebuild();
            else RefreshHud();
        }

        public void RefreshLanguage()
        {
            // Missions are refreshed first so the rebuilt canvas reads their new texts.
            app.Missions.RefreshLanguage();
            // Deactivated first because Destroy waits until the end of the frame.
            root.SetActive(false);
            Destroy(root);
            // The old page died with root; clearing it stops Rebuild from destroying it again.
            page = null;
            // Build ends with SetMenuVisible, which rebuilds the open tab if the menu is open.
            Build();
        }

        /// <summary>
        /// Same effect as RefreshDisplayIfOpen: the display tab is rebuilt only if it is the open
        /// one.
        /// </summary>
        public void SyncDisplayMode() => RefreshDisplayIfOpen();
        /// <summary>
        /// Radio and input changes both concern tab 3, so both methods refresh the same tab.
        /// </summary>
        public void RefreshRadioIfOpen() { if (tab == 3) RefreshPanel(); }
        public void RefreshInputIfOpen() { if (tab == 3) RefreshPanel(); }
        public void RefreshFirmwareIfOpen() { if (tab == 4) RefreshPanel(); }
        public void RefreshDisplayIfOpen() { if (tab == 5) RefreshPanel(); }

        /// <summary>
        /// Runs every frame; notices expire and live values update even while the game is paused.
        /// </summary>
        private void Update()
        {
            // Nothing exists to update before Build.
            if (menu == null) return;
            // RemoveAll returns how many notices expired; the text is rewritten only when some
            // did.
            if (notices.RemoveAll(n => n.until <= Time.unscaledTimeAsDouble) > 0) ShowNotices();
            // A hidden menu means the HUD is showing, so its figures are refreshed each frame.
            if (!menu.gameObject.activeSelf) RefreshHud();
            else if (live != null) live.text = tab == 3 ? RadioStatus() : tab == 4 ? FirmwareStatus() : DisplayStatus();
        }

        /// <summary>
        /// Flight figures always; the mission lines and the photo button only while a mission
        /// shows its HUD.
        /// </summary>
        private void RefreshHud()
        {
            // Two lines of flight figures, always written even when no mission is active.
            var drone = app.Drone;
            hudFlight.text = Loc.F($"Высота {drone.AltitudeAGL:0.0} м · скорость {drone.Body.linearVelocity.magnitude:0.0} м/с · время полёта {drone.Elapsed:0.0} с")
                + "\n" + Loc.F($"Батарея {drone.VoltageV:0.00} В · заряд {drone.Soc * 100:0}% · израсходовано {drone.UsedMah:0} мА·ч · ток {drone.CurrentA:0.0} А");
            var mission = app.Missions.Hud;
            // The button appears only when a mission HUD exists and allows capture.
            photo.gameObject.SetActive(mission?.CanCapture == true);
            // With no mission HUD the mission text is emptied rather than left stale.
            hudMission.text = mission == null ? "" : mission.Title + "\n" + mission.Objective + "\n"
                + mission.Progress + " · " + mission.TargetLabel + "\n"
                + Loc.F($"До цели {mission.DistanceMeters:0} м · направление {mission.DirectionDegrees:+0;-0;0}° · по высоте {mission.RelativeAltitudeMeters:+0.0;-0.0;0.0} м") + "\n"
                + Loc.F($"Время {mission.ElapsedSeconds:0.0} с · штраф {mission.PenaltySeconds:0.0} с")
                + (string.IsNullOrEmpty(mission.PenaltySummary) ? "" : " · " + mission.PenaltySummary)
                + (mission.DeltaSeconds is float delta ? Loc.F($" · Δ {delta:+0.0;-0.0;0.0} с") : "")
                + "\n" + mission.SplitSummary;
        }

        /// <summary>
        /// Replaces the open tab's content with one built from the current state.
        /// </summary>
        private void Rebuild()
        {
            // Deactivated first because Destroy waits until the end of the frame.
            if (page != null)
            {
                page.gameObject.SetActive(false);
                Destroy(page.gameObject);
            }
            // Setting area to the new page makes every At call in the tab builders place on it.
            area = page = Rect("Tab " + tab, content, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            // Only tabs 3, 4 and 5 set live again, so Update rewrites nothing on the others.
            live = null;
            for (var index = 0; index < tabs.Length; index++)
            {
                // The open tab's button takes the accent fill with dark text, the others the dark
                // fill with white text.
                tabs[index].targetGraphic.color = index == tab ? Accent : Ink;
                tabs[index].GetComponentInChildren<Text>().color = index == tab ? Ink : Color.white;
            }
            // Any index other than 0 to 6 falls to the result tab.
            switch (tab)
            {
                case 0: AircraftTab(); break;
                case 1: EnvironmentTab(); break;
                case 2: MissionsTab(); break;
                case 3: RadioTab(); break;
                case 4: FirmwareTab(); break;
                case 5: DisplayTab(); break;
                case 6: ReportsTab(); break;
                default: ResultTab(); break;
            }
        }

        private void AircraftTab()
        {
            // Preset buttons are stacked 38 units apart below the caption.
            var presets = Presets.Drones();
            var config = app.Configuration;
            Label(Loc.T("Пресеты"), Vector2.zero, new Vector2(400, 24), 15, Muted);
            for (var index = 0; index < presets.Length; index++)
            {
                var selected = index;
                // Unavailable presets still get a button, marked with the locked text; the preset
                // whose name matches the current configuration is highlighted.
                Button(presets[index].name + (app.IsPresetAvailable(index) ? "" : " · " + Loc.T(CalroNiaBootstrap.Locked)),
                    new Vector2(0, -28 - 38 * index), 400, () => app.SelectPreset(selected), presets[index].name == config.name);
            }
            // The second line appears only when the configuration carries a thrust curve.
            Label(config.name + (config.thrustCurve == null ? "" : "\n" + Loc.T("Таблица тяги: ") + config.thrustCurve.name),
                new Vector2(430, 0), new Vector2(380, 48), 17, Color.white);
            // The x position uses the enum's numeric value, so ControlMode's values decide where
            // these two buttons land.
            foreach (var mode in new[] { ControlMode.Angle, ControlMode.Acro })
                Button(mode.ToString(), new Vector2(430 + 130 * (int)mode, -56), 120, () => app.SetControlMode(mode), config.mode == mode);
            // Recomputed on every rebuild from the current configuration and environment.
            var estimate = Estimate.Calculate(config, app.Environment);
            Label(Loc.F($"Масса {estimate.massKg:0.00} кг · тяга/вес {estimate.thrustWeight:0.00}") + "\n"
                + Loc.F($"Висение: газ {estimate.hoverThrottle * 100:0}%, ток {estimate.hoverCurrentA:0.0} А") + "\n"
                + Loc.F($"Время полёта ≈ {estimate.enduranceMin:0.0} мин"), new Vector2(430, -100), new Vector2(380, 80), 15, Color.white);
            // One warning per line, in the error colour.
            Label(string.Join("\n", config.Warnings(app.Environment)), new Vector2(430, -190), new Vector2(380, 200), 14, Error);
            Button(Loc.T("Импорт таблицы тяги (CSV)"), new Vector2(840, 0), 380, ImportThrustCurve);
            Label(Loc.T("Автотесты: ×4, 30 с, отчёт"), new Vector2(840, -48), new Vector2(380, 24), 15, Muted);
            Button(Loc.T("Автотест: висение"), new Vector2(840, -76), 380, () => app.BeginAuto("Hover"));
            Button(Loc.T("Автотест: ступень газа"), new Vector2(840, -114), 380, () => app.BeginAuto("Throttle step"));
            Button(Loc.T("Автотест: отказ мотора"), new Vector2(840, -152), 380, () => app.BeginAuto("Motor failure"));
            // The caption follows Drone.Running at build time; the next rebuild updates it.
            Button(app.Drone.Running ? Loc.T("Завершить полёт") : Loc.T("Начать полёт"), new Vector2(840, -210), 380,
                app.ToggleFlight, true);
        }

        /// <summary>
        /// The curve replaces the one of a copy of the current configuration, which Configure then
        /// validates and saves; a cancelled dialog changes nothing.
        /// </summary>
        private void ImportThrustCurve()
        {
            // A cancelled dialog returns null and nothing changes.
            var path = SitlFilePicker.OpenFile(Loc.T("Таблица тяги"), "csv");
            if (path == null) return;
            try
            {
                // The current configuration is cloned so a failed parse or rejected configuration
                // leaves it as it was.
                var next = app.Configuration.Clone();
                // The file name without extension becomes the curve's name; any parse or read
                // exception ends up as a notice.
                next.thrustCurve = ThrustCurve.ParseCsv(File.ReadAllText(path), Path.GetFileNameWithoutExtension(path));
                app.Configure(next);
            }
            catch (Exception error) { Notify(error.Message); }
        }

        private void EnvironmentTab()
        {
            // The draft persists across the Rebuild calls made by the site and weather buttons,
            // because Rebuild, unlike RefreshPanel, does not clear environment.
            var draft = environment ??= app.Environment.Clone();
            Label(Loc.T("Площадка"), Vector2.zero, new Vector2(400, 24), 15, Muted);
            for (var index = 0; index < SiteNames.Length; index++)
            {
                var site = (SiteKind)index;
                // Rebuild rather than RefreshPanel, so the draft with the new site survives.
                Button(Loc.T(SiteNames[index]), new Vector2(0, -28 - 38 * index), 300, () => { draft.site = site; Rebuild(); },
                    draft.site == site);
            }
            Label(Loc.T("Погода"), new Vector2(330, 0), new Vector2(300, 24), 15, Muted);
            for (var index = 0; index < WeatherNames.Length; index++)
            {
                var weather = (WeatherKind)index;
                Button(Loc.T(WeatherNames[index]), new Vector2(330, -28 - 38 * index), 240, () => { draft.weather = weather; Rebuild(); },
                    draft.weather == weather);
            }
            // Each number field writes straight into the draft; nothing reaches the simulator
            // until the apply button.
            Number(Loc.T("Ветер, м/с"), new Vector2(600, 0), 280, draft.windSpeedMs, value => draft.windSpeedMs = value);
            Number(Loc.T("Направление ветра, °"), new Vector2(600, -58), 280, draft.windFromDeg, value => draft.windFromDeg = value);
            Number(Loc.T("Порывы, м/с"), new Vector2(600, -116), 280, draft.gustMs, value => draft.gustMs = value);
            Number(Loc.T("Температура, °C"), new Vector2(910, 0), 280, draft.temperatureC, value => draft.temperatureC = value);
            Number(Loc.T("Высота над уровнем моря, м"), new Vector2(910, -58), 280, draft.elevationM, value => draft.elevationM = value);
            // The cast truncates toward zero, so an entered 3.9 becomes seed 3.
            Number(Loc.T("Зерно турбулентности"), new Vector2(910, -116), 280, draft.turbulenceSeed,
                value => draft.turbulenceSeed = (int)value);
            // Hands the draft object itself to the app.
            Button(Loc.T("Применить условия"), new Vector2(600, -190), 590, () => app.ConfigureEnvironment(draft), true);
        }

        private void MissionsTab()
        {
            var missions = app.Missions;
            var selected = missions.Selected;
            for (var index = 0; index < missions.Definitions.Count; index++)
            {
                var id = missions.Definitions[index].Id;
                // Selecting a mission only changes the selection and redraws; Start is a separate
                // button.
                Button(missions.Definitions[index].Title, new Vector2(0, -38 * index), 380, () => { missions.Select(id); Rebuild(); },
                    missions.Definitions[index] == selected);
            }
            Label(selected.Title, new Vector2(410, 0), new Vector2(400, 34), 22, Color.white);
            Label(selected.Description + "\n\n" + selected.Objective + "\n\n" + selected.Conditions + "\n\n"
                + Loc.F($"Золото ≤ {selected.GoldSeconds:0} с · серебро ≤ {selected.SilverSeconds:0} с · бронза ≤ {selected.BronzeSeconds:0} с"),
                new Vector2(410, -40), new Vector2(400, 300), 15, Color.white);
            // A locked mission still shows its details, with the locked text under them.
            if (!app.IsMissionAvailable(selected.Id))
                Label(Loc.T(CalroNiaBootstrap.Locked), new Vector2(410, -346), new Vector2(400, 24), 15, Error);
            // The pilot name is written to missions on every keystroke.
            Entry(Loc.T("Имя пилота"), new Vector2(840, 0), 380, missions.PilotName, InputField.ContentType.Standard,
                value => missions.PilotName = value);
            Label(Loc.T("Лучшие результаты"), new Vector2(840, -64), new Vector2(380, 24), 15, Muted);
            // Only the first ten records are listed, numbered from 1.
            Label(string.Join("\n", missions.Records.Take(10).Select((record, index) =>
                    Loc.F($"{index + 1}. {record.Pilot} · {record.TotalSeconds:0.0} с · {Loc.T(record.Medal)}"))),
                new Vector2(840, -92), new Vector2(380, 250), 15, Color.white);
            Button(Loc.T("Начать миссию"), new Vector2(840, -350), 380, missions.Start, true);
        }

        /// <summary>
        /// Each channel, switch and gimbal button assigns the next control of its list, so
        /// repeated clicks step through them; the switch and gimbal lists begin with no control.
        /// </summary>
        private void RadioTab()
        {
            var radio = app.Radio;
            var profile = radio.Profile;
            // Switching the source rebuilds so the highlighted button follows radio.Source.
            Button(Loc.T("Клавиатура"), Vector2.zero, 195, () => { radio.Source = InputKind.Keyboard; Rebuild(); },
                radio.Source == InputKind.Keyboard);
            Button(Loc.T("USB-пульт"), new Vector2(205, 0), 195, () => { radio.Source = InputKind.UsbRadio; Rebuild(); },
                radio.Source == InputKind.UsbRadio);
            var devices = radio.Devices;
            // With no device the message takes the row where the first device button would be.
            if (devices.Count == 0) Label(Loc.T("USB-пульт не найден"), new Vector2(0, -38), new Vector2(400, 32), 15, Muted);
            for (var index = 0; index < devices.Count; index++)
            {
                var device = devices[index];
                Button(device.displayName, new Vector2(0, -38 - 38 * index), 400, () => { radio.Select(device); Rebuild(); },
                    device == radio.Device);
            }
            // Channel rows start below the device list, which always reserves at least one row: no
            // device gives y = -86, three devices give y = -162.
            var y = -48 - 38 * Math.Max(1, devices.Count);
            var axes = radio.AxisNames();
            for (var channel = 0; channel < 4; channel++)
            {
                var index = channel;
                // The control currently bound to this channel, used both for the caption and as
                // the start point for Next.
                var path = profile.Channels[channel].controlPath;
                Button(Loc.T(ChannelNames[channel]) + ": " + ControlName(path), new Vector2(0, y - 38 * channel), 250,
                    () => { radio.SetChannel(index, Next(axes, path)); Rebuild(); });
                Button(Loc.T("Обучить: ") + Loc.T(ChannelNames[channel]), new Vector2(260, y - 38 * channel), 140,
                    () => Report(radio.LearnAxis(index), Loc.T("Подключите USB-пульт.")));
            }
            // Skips the four channel rows plus a 10-unit gap before the gimbal rows.
            y -= 38 * 4 + 10;
            // The leading empty entry lets cycling reach "no control" and lets a new binding start
            // from it.
            var gimbal = new[] { "" }.Concat(radio.GimbalAxisNames()).ToArray();
            for (var axis = 0; axis < 3; axis++)
            {
                var index = axis;
                // A null path becomes empty so it matches the leading entry and ControlName shows
                // a dash.
                var path = profile.gimbalAxes[axis] ?? "";
                Button(Loc.T(GimbalNames[axis]) + ": " + ControlName(path), new Vector2(0, y - 38 * axis), 400,
                    () => { radio.SetGimbalAxis(index, Next(gimbal, path)); Rebuild(); });
            }
            var switches = new[] { "" }.Concat(radio.ActionNames()).ToArray();
            var bindings = profile.Bindings;
            // Rows follow the profile's bindings; ActionNames needs an entry for each binding
            // index.
            for (var action = 0; action < bindings.Length; action++)
            {
                var selected = (RadioAction)action;
                var path = bindings[action].controlPath;
                Button(Loc.T(ActionNames[action]) + ": " + ControlName(path), new Vector2(430, -38 * action), 250,
                    () => { radio.SetBinding(selected, Next(switches, path)); Rebuild(); });
                Button(Loc.T("Обучить: ") + Loc.T(ActionNames[action]), new Vector2(690, -38 * action), 140,
                    () => Report(radio.LearnAction(selected), Loc.T("Подключите USB-пульт.")));
            }
            // The out error is filled by the radio call and passed to Report, which shows it only
            // when the call fails.
            Button(Loc.T("Начать калибровку"), new Vector2(430, -290), 400,
                () => Report(radio.BeginCalibration(out var error), error));
            Button(Loc.T("Завершить калибровку"), new Vector2(430, -328), 400,
                () => Report(radio.FinishCalibration(out var error), error));
            Button(Loc.T("Запомнить центр стиков"), new Vector2(430, -366), 400,
                () => Report(radio.CaptureCenter(out var error), error));
            // Deadzone, expo, timeout and the arm toggle write straight into the profile; keeping
            // them across restarts needs the save button.
            Number(Loc.T("Зона нечувствительности"), new Vector2(860, 0), 372, profile.deadzone, value => profile.deadzone = value);
            Number(Loc.T("Экспонента"), new Vector2(860, -58), 372, profile.expo, value => profile.expo = value);
            Number(Loc.T("Таймаут сигнала, с"), new Vector2(860, -116), 372, profile.signalTimeoutS,
                value => profile.signalTimeoutS = value);
            Check(Loc.T("ARM тумблером (переключение)"), new Vector2(860, -174), 372, profile.armToggle,
                value => profile.armToggle = value);
            // No error text is given, so a failed save shows the radio's Status.
            Button(Loc.T("Сохранить профиль пульта"), new Vector2(860, -214), 372, () => Report(radio.SaveProfile(), ""));
            Button(Loc.T("Экспорт диагностики"), new Vector2(860, -252), 372, () =>
            {
                // Any exception from the export becomes a notice instead of escaping the click
                // handler.
                try { Notify(Loc.T("Диагностика сохранена: ") + radio.ExportDiagnostics()); }
                catch (Exception error) { Notify(error.Message); }
            });
            // Update replaces this text every frame with a fresh RadioStatus while the tab is
            // open.
            live = Label(RadioStatus(), new Vector2(860, -300), new Vector2(372, 160), 15, Accent);
        }

        /// <summary>
        /// An empty or null path shows as a dash.
        /// </summary>
        private static string ControlName(string controlPath) => string.IsNullOrEmpty(controlPath) ? "—" : controlPath;

        /// <summary>
        /// With names "", "a", "b": current "b" is at 2 and (2+1)%3 gives ""; a current not in the
        /// list gives -1+1 = 0, the first entry; an empty list keeps current.
        /// </summary>
        private static string Next(string[] names, string current) =>
            names.Length == 0 ? current : names[(Array.IndexOf(names, current) + 1) % names.Length];

        /// <summary>
        /// A refused radio call shows its error, or the radio's status when the error is empty.
        /// </summary>
        private void Report(bool done, string error)
        {
            // A failed call shows its error, or the radio's status when the error is empty.
            if (!done) Notify(string.IsNullOrEmpty(error) ? app.Radio.Status : error);
            // The panel is rebuilt after every call, successful or not, so captions show the new
            // bindings.
            RefreshPanel();
        }

        private string RadioStatus()
        {
            var radio = app.Radio;
            var values = radio.ChannelValues;
            // Roll, pitch and yaw carry an explicit sign; throttle is shown unsigned.
            return radio.Status + "\n" + radio.LearningStatus + "\n"
                + Loc.F($"Крен {values[0]:+0.00;-0.00;0.00} · тангаж {values[1]:+0.00;-0.00;0.00} · рыскание {values[2]:+0.00;-0.00;0.00} · газ {values[3]:0.00}")
                + "\n" + Loc.F($"Пакетов {radio.ReportsReceived} · {radio.ReportHz:0} Гц");
        }

        private void FirmwareTab()
        {
            var session = app.Firmware;
            // This profile is what every start, connect and configurator button passes to the
            // session.
            var profile = firmware ??= FirmwareProfile.Quad(FirmwareKind.Betaflight2026);
            // Button x is 205 times the enum value, so FirmwareKind's values place the two
            // buttons.
            foreach (var kind in new[] { FirmwareKind.Betaflight2026, FirmwareKind.ArduCopter })
                Button(kind == FirmwareKind.ArduCopter ? "ArduCopter" : "Betaflight", new Vector2(205 * (int)kind, 0), 195,
                    () => { firmware = FirmwareProfile.Quad(kind); Rebuild(); }, profile.firmware == kind);
            Label(string.IsNullOrEmpty(settingsPath) ? Loc.T("Файл настроек не выбран") : settingsPath,
                new Vector2(0, -40), new Vector2(400, 40), 14, Muted);
            Button(Loc.T("Выбрать файл настроек"), new Vector2(0, -84), 400, () =>
            {
                // A cancelled dialog returns null and the previous path is kept.
                settingsPath = SitlFilePicker.OpenFile(Loc.T("Файл настроек SITL"), "txt,diff,parm,param") ?? settingsPath;
                Rebuild();
            });
            Check(Loc.T("Конфигуратор через последовательный порт"), new Vector2(0, -126), 400, serialConfigurator,
                value => serialConfigurator = value);
            Entry(Loc.T("Порт моста"), new Vector2(0, -166), 400, bridgePort, InputField.ContentType.Standard,
                value => bridgePort = value);
            Entry(Loc.T("Порт конфигуратора"), new Vector2(0, -224), 400, configuratorPort, InputField.ContentType.Standard,
                value => configuratorPort = value);
            // Takes the settings path, serial choice and both ports as they stand when clicked.
            Button(Loc.T("Запустить локальный SITL"), new Vector2(430, 0), 400,
                () => Try(() => session.StartLocal(profile, settingsPath, serialConfigurator, bridgePort, configuratorPort)), true);
            Button(Loc.T("Подключиться к запущенной прошивке"), new Vector2(430, -38), 400, () => Try(() => session.Connect(profile)));
            Button(Loc.T("Подключить внешний конфигуратор"), new Vector2(430, -76), 400,
                () => Try(() => session.ConnectExternal(profile, serialConfigurator, bridgePort, configuratorPort)));
            Button(Loc.T("Отключить SITL"), new Vector2(430, -114), 400, () => Try(session.Disconnect));
            // Arming goes through the app, not straight to the session.
            Button(Loc.T("ARM: включить"), new Vector2(430, -166), 195, () => app.ArmFirmware(true));
            Button(Loc.T("ARM: выключить"), new Vector2(635, -166), 195, () => app.ArmFirmware(false));
            // One button per entry of ModePwm, captioned from 1 but passing the zero-based index
            // to SetMode.
            for (var index = 0; index < FirmwareWire.ModePwm.Length; index++)
            {
                var mode = index;
                Button(Loc.T("Режим ") + (index + 1), new Vector2(430 + 136 * index, -204), 128,
                    () => { session.SetMode(mode); Rebuild(); }, session.ModeIndex == index);
            }
            // Update rewrites this with FirmwareStatus every frame while the tab is open.
            live = Label(FirmwareStatus(), new Vector2(860, 0), new Vector2(372, 400), 15, Accent);
        }

        private void Try(Action action)
        {
            // Exceptions from session calls become notices.
            try { action(); }
            catch (Exception error) { Notify(error.Message); }
            // Rebuilt after success and failure alike, so the tab shows the session's current
            // state.
            RefreshPanel();
        }

        private string FirmwareStatus()
        {
            var session = app.Firmware;
            var run = session.RunInfo;
            // The optional lines appear only when their value is present: configurator warning,
            // run details and log directory.
            return Loc.FirmwareMessage(session.Status) + "\n"
                + Loc.F($"Готовность: {(session.Ready ? Loc.T("да") : Loc.T("нет"))} · кадров {session.Received} · {session.FrameHz} Гц")
                + (string.IsNullOrEmpty(session.ConfiguratorWarning) ? "" : "\n" + session.ConfiguratorWarning)
                + (run == null ? "" : "\n" + run.engine + " · " + run.runId + " · " + run.rate + " Гц"
                    + (string.IsNullOrEmpty(run.configuratorAddress) ? "" : "\n" + Loc.T("Конфигуратор: ") + run.configuratorAddress))
                + (string.IsNullOrEmpty(session.RunDirectory) ? "" : "\n" + Loc.T("Журналы: ") + session.RunDirectory);
        }

        private void DisplayTab()
        {
            var view = app.View;
            var glasses = app.Glasses;
            for (var index = 0; index < GraphicsNames.Length; index++)
            {
                // Index cast to GraphicsPreset, highlighted when it equals app.Graphics.
                var preset = (GraphicsPreset)index;
                Button(Loc.T(GraphicsNames[index]), new Vector2(0, -38 * index), 400, () => { app.SetGraphics(preset); Rebuild(); },
                    app.Graphics == preset);
            }
            // Stereo goes through the glasses display, which ignores clicks while it moves the
            // window and leaves the glasses when stereo is switched off there.
            Button(Loc.T("Моно (без стерео)"), new Vector2(0, -130), 400,
                () => Try(() => glasses.SetManualStereo(false, view.StereoLayout)), !view.StereoEnabled);
            Button("SBS 16:9", new Vector2(0, -168), 195, () => Try(() => glasses.SetManualStereo(true, StereoFormat.Wide1080p)),
                view.StereoEnabled && view.StereoLayout == StereoFormat.Wide1080p);
            Button("SBS 1:1 TDO", new Vector2(205, -168), 195, () => Try(() => glasses.SetManualStereo(true, StereoFormat.SquareTdo)),
                view.StereoEnabled && view.StereoLayout == StereoFormat.SquareTdo);
            // Eye distance, convergence and eye swap write straight to the view on each valid
            // edit.
            Number(Loc.T("Межзрачковое расстояние, м"), new Vector2(0, -216), 400, view.EyeDistance, value => view.EyeDistance = value);
            Number(Loc.T("Схождение, м"), new Vector2(0, -274), 400, view.Convergence, value => view.Convergence = value);
            Check(Loc.T("Поменять глаза местами"), new Vector2(0, -334), 400, view.SwapEyes, value => view.SwapEyes = value);
            // The checkbox hands its value directly to glasses.SetAutomatic.
            Check(Loc.T("Автоматически выводить на очки"), new Vector2(430, 0), 400, glasses.Automatic, glasses.SetAutomatic);
            for (var index = 0; index < glasses.Monitors.Count; index++)
            {
                var monitor = glasses.Monitors[index];
                // Remembering a monitor marks it as preferred; the button whose Id equals
                // PreferredId is highlighted.
                Button(Loc.T("Очки: ") + monitor.Name, new Vector2(430, -40 - 38 * index), 195, () => { glasses.Remember(monitor.Id); Rebuild(); },
                    monitor.Id == glasses.PreferredId);
                // Moves the window to that monitor's display without a rebuild; the status line
                // reports the move while it lasts.
                Button(Loc.T("Перенести: ") + monitor.Name, new Vector2(635, -40 - 38 * index), 195, () => glasses.MoveManually(monitor.Display));
            }
            // Placed just below the monitor rows: with two monitors at y -126.
            Button(glasses.IsFullscreen ? Loc.T("Выйти из полноэкранного режима") : Loc.T("Полноэкранный режим"),
                new Vector2(430, -50 - 38 * glasses.Monitors.Count), 400, glasses.ToggleFullscreen);
            // Update rewrites this every frame with DisplayStatus while the tab is open.
            live = Label(DisplayStatus(), new Vector2(860, 0), new Vector2(372, 120), 15, Accent);
        }

        private string DisplayStatus()
        {
            var view = app.View;
            return (view.StereoEnabled ? Loc.T("Стерео: ") + view.StereoLayout : Loc.T("Стерео выключено")) + "\n"
                + Loc.F($"Рендер {view.RenderSize.x}×{view.RenderSize.y} · {view.RenderFps:0} кадр/с")
                + (app.Glasses.IsMoving ? "\n" + Loc.T("Перенос окна…") : "");
        }

        private void ReportsTab()
        {
            var recorder = app.Recorder;
            // Shows History[0], or the no-reports text when the history is empty.
            var report = recorder.History.Count > 0 ? recorder.History[0] : null;
            Label(report == null ? Loc.T("Отчётов пока нет.")
                : report.scenario + " · " + Loc.T(report.outcome) + " · " + report.startedUtc + "\n"
                + Loc.F($"Длительность {report.durationS:0.0} с · путь {report.distanceM:0} м · энергия {report.energyWh:0.00} Вт·ч · колец {report.gatesPassed}") + "\n"
                + Loc.F($"Макс. высота {report.maxAltitude:0.0} м · макс. скорость {report.maxSpeed:0.0} м/с · макс. ток {report.maxCurrent:0.0} А · ошибка висения {report.hoverRmsM:0.00} м"),
                Vector2.zero, new Vector2(1232, 70), 15, Color.white);
            Label(string.IsNullOrEmpty(recorder.LastSaved) ? Loc.T("Отчёты в файл не сохранялись.") : Loc.T("Последний сохранённый отчёт: ") + recorder.LastSaved,
                new Vector2(0, -74), new Vector2(1232, 24), 14, Muted);
            // The plot is a component on a new child of the page, so every Rebuild makes a fresh
            // plot from report and plotChannel.
            var plot = At("Telemetry plot", new Vector2(0, -148), new Vector2(820, 320)).gameObject.AddComponent<TelemetryPlot>();
            plot.Report = report;
            plot.Channel = plotChannel;
            for (var index = 0; index < PlotNames.Length; index++)
            {
                var channel = index;
                Button(Loc.T(PlotNames[index]), new Vector2(136 * index, -106), 128, () =>
                {
                    // plotChannel is set first so the Rebuild that follows gives the new plot the
                    // chosen channel.
                    plotChannel = plot.Channel = channel;
                    plot.SetVerticesDirty();
                    Rebuild();
                }, plotChannel == index);
            }
            // The caption and the action both follow HasFullAccess at click time.
            Button(app.HasFullAccess ? Loc.T("Управление лицензией") : Loc.T("Активировать полную версию"), new Vector2(860, -148), 372,
                () => { if (app.HasFullAccess) app.OpenLeaseManagement(); else app.OpenActivation(); }, true);
            Button(Loc.T("Выход из программы"), new Vector2(860, -196), 372, app.Quit);
        }

        private void ResultTab()
        {
            var result = app.Missions.Result;
            // Without a result only the notice text is shown, with no buttons.
            if (result == null)
            {
                Label(Loc.T("Результата миссии пока нет."), Vector2.zero, new Vector2(600, 30), 17, Muted);
                return;
            }
            // Completed missions are shown in the accent colour, other outcomes in white.
            Label(Loc.T(StatusNames[(int)result.Status]) + " · " + Loc.T(result.Medal), Vector2.zero, new Vector2(1232, 36), 26,
                result.Status == MissionStatus.Completed ? Accent : Color.white);
            Label(Loc.T(result.Message), new Vector2(0, -42), new Vector2(1232, 28), 17, Color.white);
            // The delta part appears only when the result has a DeltaSeconds value.
            Label(Loc.F($"Время {result.ElapsedSeconds:0.0} с · штраф {result.PenaltySeconds:0.0} с")
                + Loc.F($" · итог {result.TotalSeconds:0.0} с")
                + (result.DeltaSeconds is float delta ? Loc.F($" · Δ {delta:+0.0;-0.0;0.0} с") : "") + "\n"
                + result.PenaltySummary + "\n" + result.SplitSummary,
                new Vector2(0, -76), new Vector2(800, 260), 15, Color.white);
            // Photo paths are listed first, then video paths, one per line.
            Label(Loc.F($"Снимков {result.Photos.Count} · роликов {result.Videos.Count}") + "\n"
                + string.Join("\n", result.Photos.Concat(result.Videos)), new Vector2(0, -346), new Vector2(1232, 200), 14, Muted);
            // Retry is handed over as a method group, bound to this Missions instance when the tab
            // is built.
            Button(Loc.T("Повторить миссию"), new Vector2(860, -76), 372, app.Missions.Retry, true);
            Button(Loc.T("Закрыть результат"), new Vector2(860, -114), 372, () => app.SetMenuOpen(false));
        }

        /// <summary>
        /// A label above a field whose placeholder repeats the caption; every edit is handed on at
        /// once.
        /// </summary>
        private InputField Entry(string caption, Vector2 position, float width, string value,
            InputField.ContentType contentType, Action<string> changed)
        {
            // The caption sits in a 20-unit row and the field 20 units under it.
            Label(caption, position, new Vector2(width, 20), 13, Muted);
            // The field is limited to 80 characters.
            var input = Field(caption, caption, position + new Vector2(0, -20), width, 80, contentType);
            // Setting the text without notify stops the initial value from calling changed.
            input.SetTextWithoutNotify(value);
            input.onValueChanged.AddListener(text => changed(text));
            return input;
        }

        /// <summary>
        /// Decimal entry with a point as separator; text that does not parse yet is ignored.
        /// </summary>
        private InputField Number(string caption, Vector2 position, float width, float value, Action<float> changed)
        {
            // The initial text uses the invariant culture, so the same parser below reads it back.
            return Entry(caption, position, width, value.ToString(CultureInfo.InvariantCulture), InputField.ContentType.DecimalNumber,
                text =>
                {
                    // Partial text such as "-" or "1." may not parse; the last parsed value stays
                    // in effect.
                    if (float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var number)) changed(number);
                });
        }

        private Toggle Check(string caption, Vector2 position, float width, bool value, Action<bool> changed)
        {
            // The row is 32 units high; the box and the caption sit inside it.
            var row = At(caption, position, new Vector2(width, 32));
            // A 26 × 26 box centred 13 right of and 16 below the row's top-left corner.
            var box = Rect("Checkbox background", row, Vector2.up, Vector2.up, new Vector2(13, -16), new Vector2(26, 26));
            // The tick is shrunk by 8 in each dimension, leaving a 4-unit dark border inside the
            // box.
            var tick = Rect("Checkbox tick", box, Vector2.zero, Vector2.one, Vector2.zero, new Vector2(-8, -8));
            var toggle = row.gameObject.AddComponent<Toggle>();
            toggle.targetGraphic = Paint(box, Ink);
            toggle.graphic = Paint(tick, Accent);
            var label = TextInside(row, caption, 15, Color.white);
            // The caption starts 36 units in, clear of the box.
            label.rectTransform.offsetMin = new Vector2(36, 0);
            // TextInside turns raycasts off; turning them back on lets a click on the caption
            // toggle the box.
            label.raycastTarget = true;
            // Set without notify so building the tab does not call changed.
            toggle.SetIsOnWithoutNotify(value);
            toggle.onValueChanged.AddListener(on => changed(on));
            return toggle;
        }

        private InputField Field(string name, string placeholder, Vector2 position, float width, int limit,
            InputField.ContentType contentType)
        {
            // The name is also the placeholder here, so the field's object carries the caption.
            var fieldArea = At(name, position, new Vector2(width, 32));
            var backing = Paint(fieldArea, Ink);
            var input = fieldArea.gameObject.AddComponent<InputField>();
            input.targetGraphic = backing;
            input.textComponent = TextInside(fieldArea, "", 16, Color.white);
            // 10 units of horizontal and 2 of vertical padding, the same for text and placeholder.
            input.textComponent.rectTransform.offsetMin = new Vector2(10, 2);
            input.textComponent.rectTransform.offsetMax = new Vector2(-10, -2);
            input.characterLimit = limit;
            // The content type limits what can be typed, for example decimal digits in Number.
            input.contentType = contentType;
            input.placeholder = TextInside(fieldArea, placeholder, 15, Muted);
            input.placeholder.rectTransform.offsetMin = new Vector2(10, 2);
            input.placeholder.rectTransform.offsetMax = new Vector2(-10, -2);
            return input;
        }

        /// <summary>
        /// Anchored and pivoted at the top-left of the current area, so (430, -56) puts the
        /// element's top-left corner 430 units right and 56 down.
        /// </summary>
        private RectTransform At(string name, Vector2 position, Vector2 size)
        {
            // Anchored at the top-left of the current area; the pivot is then moved there too and
            // the position set again so position names the element's top-left corner.
            var rect = Rect(name, area, Vector2.up, Vector2.up, position, size);
            rect.pivot = Vector2.up;
            rect.anchoredPosition = position;
            return rect;
        }

        /// <summary>
        /// The value arrives translated, since many texts here are built from figures and names.
        /// </summary>
        private Text TextInside(RectTransform parent, string value, int size, Color color)
        {
            // The text fills its parent.
            var rect = Rect("Label", parent, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            var field = rect.gameObject.AddComponent<Text>();
            field.font = font;
            field.text = value;
            field.fontSize = size;
            field.color = color;
            field.alignment = TextAnchor.MiddleLeft;
            // Raycasts are off so labels never swallow clicks meant for the buttons and fields
            // under them.
            field.supportRichText = field.raycastTarget = false;
            return field;
        }

        private Text Label(string value, Vector2 position, Vector2 size, int fontSize, Color color)
        {
            var label = TextInside(At("Text block", position, size), value, fontSize, color);
            // Block labels read from the top, unlike the centred-left default of TextInside.
            label.alignment = TextAnchor.UpperLeft;
            return label;
        }

        private Button Button(string caption, Vector2 position, float width, Action handler,
            bool highlight = false, float height = 32)
        {
            // The caption also names the button's object.
            var buttonArea = At(caption, position, new Vector2(width, height));
            // Highlighted buttons take the accent fill with dark text; others the dark fill with
            // white text.
            var image = Paint(buttonArea, highlight ? Accent : Ink);
            var button = buttonArea.gameObject.AddComponent<Button>();
            button.targetGraphic = image;
            // Wrapping keeps the handler as given and calls it on each click.
            button.onClick.AddListener(() => handler());
            var labelText = TextInside(buttonArea, caption, 15, highlight ? Ink : Color.white);
            labelText.alignment = TextAnchor.MiddleCenter;
            // Best fit shrinks long captions from 15 down to 10 to fit the width.
            labelText.resizeTextForBestFit = true;
            labelText.resizeTextMinSize = 10;
            labelText.resizeTextMaxSize = 15;
            return button;
        }
    }
}
