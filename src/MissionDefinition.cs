/*
 * Builds a fixed, read-only catalogue of flight missions once, in the static constructor, and
 * exposes each mission's data along with two derived services. Each mission stores its texts,
 * site, kind, three ascending time limits, waypoints and labels. At construction it also wraps
 * site, weather and wind into an EnvironmentConfig. MedalFor turns a finishing time into a medal
 * name by comparing it against those limits. CreateAircraft picks a drone preset by an explicit
 * aircraft index or by mission kind, then applies the cargo payload.
 */
using UnityEngine;
using System.Collections.Generic;

namespace CalroNia
{
    public sealed class MissionDefinition
    {
        /// <summary>
        /// Raw texts are kept private and handed to Loc.T on every read through Description and
        /// Objective. SourceTitle likewise exposes the raw title beside the Title wrapper.
        /// </summary>
        private readonly string description;
        private readonly string objective;
        public string Id { get; }
        internal string SourceTitle { get; }
        public string Title => Loc.T(SourceTitle);
        public string Description => Loc.T(description);
        public string Objective => Loc.T(objective);
        public SiteKind Site { get; }
        public MissionKind Kind { get; }
        /// <summary>
        /// Builds the summary from three choices. The first is the aircraft name when an index was
        /// set, otherwise a label picked by kind in the same way CreateAircraft picks its preset.
        /// The second is the weather, with anything other than Cloudy or Night shown as clear. The
        /// third is the wind, formatted as 0.#, so 1.5 prints as 1.5 and 2 as 2. The temperature
        /// part is fixed text.
        /// </summary>
        public string Conditions => Loc.F($"{(aircraftIndex >= 0 ? AircraftName : Kind == MissionKind.Cargo ? Loc.T("Cargo Quad Angle, груз 2 кг") : Kind == MissionKind.Race ? "5″ Angle" : "7″ Angle")} · {Loc.T(Environment.weather == WeatherKind.Cloudy ? "облачно" : Environment.weather == WeatherKind.Night ? "ночь" : "ясно")} · западный ветер {Environment.windSpeedMs:0.#} м/с · 15 °C");
        public float GoldSeconds { get; }
        public float SilverSeconds { get; }
        public float BronzeSeconds { get; }
        /// <summary>
        /// Set only through object initializers in the static constructor. It stays null for most
        /// missions, and then CreateAircraft leaves the preset payload as it is. ClipSeconds stays
        /// 0 unless an initializer sets it.
        /// </summary>
        internal float[] DeliveryMasses { get; private set; }
        internal float ClipSeconds { get; private set; }
        /// <summary>
        /// Points and Labels are stored exactly as passed, not copied. Race entries pass no labels,
        /// so params gives them an empty array rather than null.
        /// </summary>
        internal Vector3[] Points { get; }
        internal string[] Labels { get; }
        internal EnvironmentConfig Environment { get; }
        /// <summary>
        /// Index into Presets.Drones(), where -1 means choose by mission kind. Only the static
        /// constructor's initializers change it.
        /// </summary>
        int aircraftIndex = -1;
        /// <summary>
        /// Meaningful only when aircraftIndex is non-negative, as Conditions checks. Index 5, used
        /// by the video missions, falls through to the last name, as does any value other than 6
        /// and 7.
        /// </summary>
        private string AircraftName => aircraftIndex == 7 ? "VTOL Courier" : aircraftIndex == 6 ? "Cargo X8" : "Cinewhoop 3.5";

        internal MissionDefinition(string id, string title, string description, string objective, SiteKind site, MissionKind kind, WeatherKind weather, float wind, float gold, float silver, float bronze, Vector3[] points, params string[] labels)
        {
            // Requires 0 < gold ≤ silver ≤ bronze, and equal limits pass. Because the test is
            // written as a negated conjunction, a NaN limit (which makes every comparison false)
            // is rejected too. Every catalogue entry is built in the static constructor, so a bad
            // entry surfaces as a TypeInitializationException on first use of the type.
            if (!(gold > 0 && gold <= silver && silver <= bronze)) throw new System.ArgumentOutOfRangeException("gold", "Нормативы должны идти по возрастанию.");
            Id = id; SourceTitle = title; this.description = description; this.objective = objective; Site = site; Kind = kind;
            GoldSeconds = gold; SilverSeconds = silver; BronzeSeconds = bronze; Points = points; Labels = labels;
            // Gusts are fixed at a fifth of the mean wind: 2 m/s gives 0.4 m/s, and calm missions
            // get no gusts.
            Environment = new EnvironmentConfig { site = site, weather = weather, windSpeedMs = wind, gustMs = wind * 0.2f };
        }

        /// <summary>
        /// Limits are inclusive and are checked from best to worst. With the airfield sprint's
        /// 30/48/80, a time of 30 s earns gold, 48 s silver, 80 s bronze, and 80.5 s no medal.
        /// </summary>
        public string MedalFor(float totalSeconds) =>
            totalSeconds <= GoldSeconds ? "Золото" : totalSeconds <= SilverSeconds ? "Серебро" : totalSeconds <= BronzeSeconds ? "Бронза" : "Без медали";

        internal DroneConfig CreateAircraft()
        {
            var presets = Presets.Drones();
            // An explicit index wins. Otherwise cargo uses preset 2, race uses 0 and every other
            // kind uses 1, matching the fallback names in Conditions.
            int index = aircraftIndex >= 0 ? aircraftIndex : Kind == MissionKind.Cargo ? 2 : Kind == MissionKind.Race ? 0 : 1;
            var c = presets[index];
            // Angle mode is forced whatever mode the preset holds.
            c.mode = ControlMode.Angle;
            if (Kind == MissionKind.Cargo)
            {
                c.payloadOffsetM = new Vector3(0f, -0.1f, 0f);
                // The payload becomes the sum of all delivery masses, for example 2 + 1.5 = 3.5 kg
                // for the two-address run. It is reset to zero first so that the preset's own
                // payload is not added on top.
                if (DeliveryMasses != null) { c.payloadKg = 0f; foreach (float m in DeliveryMasses) c.payloadKg += m; }
            }
            return c;
        }

        public static IReadOnlyList<MissionDefinition> Catalog { get; }
        /// <summary>
        /// Returns a fresh array on every access, so the two race missions that use this layout do
        /// not share one array instance.
        /// </summary>
        private static Vector3[] LegacyGates => new[]{new Vector3(0,4,25),new Vector3(7,5,55),new Vector3(-8,6,90),new Vector3(4,4,125),new Vector3(-6,7,160),new Vector3(8,5,200),new Vector3(-5,4,240),new Vector3(0,4,280)};
        private static Vector3 P(float x, float y, float z) => new Vector3(x,y,z);
        static MissionDefinition()
        {
            // List order is catalogue order, including the entries added after the initializer.
            var list = new List<MissionDefinition>
            {
                new MissionDefinition("town-survey-v1","Панорама города","Городскому архиву нужны снимки двух ориентиров с воздуха.","Взлетите выше 2 м и снимите обе башни на FPV-камеру. Дальность 8–42 м, ориентир в центре кадра.",SiteKind.Downtown,MissionKind.Photo,WeatherKind.Clear,0,55,85,130,new[]{P(0,8,64),P(60,11,120)},"Часовая башня","Смотровая башня"),
                new MissionDefinition("harbor-survey-v1","Огни гавани","Служба гавани обновляет карточки навигационных знаков.","Взлетите выше 2 м и снимите оба навигационных знака на FPV-камеру. Дальность 8–42 м, ориентир в центре кадра.",SiteKind.Harbor,MissionKind.Photo,WeatherKind.Night,2,60,95,140,new[]{P(-60,8,60),P(-60,9,120)},"Входной маяк","Створный знак"),
                new MissionDefinition("village-parcel-v1","Посылка в мастерскую","В сельскую мастерскую ждут коробку с инструментами.","Доставьте 2 кг и вернитесь к старту. После каждого взлёта наберите 2 м. На посадке опустите газ ниже 8%.",SiteKind.Village,MissionKind.Cargo,WeatherKind.Clear,0,70,105,160,new[]{P(0,0,60),P(0,0,0)},"Мастерская","Площадка старта"),
                new MissionDefinition("harbor-parcel-v1","Запчасти для причала","Доставьте крепёж на береговой склад. Летите 60 м по улице вперёд, затем налево вдоль складов. Возвращайтесь по тому же маршруту.","Доставьте 2 кг и вернитесь к старту. После каждого взлёта наберите 2 м. На посадке опустите газ ниже 8%.",SiteKind.Harbor,MissionKind.Cargo,WeatherKind.Cloudy,2,100,145,210,new[]{P(-60,0,60),P(0,0,0)},"Береговой склад","Площадка старта"),
                new MissionDefinition("village-balloon-v1","Аэростат над селом","Сопровождайте прогулочный аэростат на участке маршрута.","Наберите 2 м и держите аэростат в поле зрения с борта 15 с подряд на дальности 12–65 м.",SiteKind.Village,MissionKind.Observe,WeatherKind.Clear,0,42,65,110,new[]{P(0,18,58),P(0,18,134)},"Прогулочный аэростат"),
                new MissionDefinition("urban-balloon-v1","Аэростат над бульваром","Проверьте видимость прогулочного аэростата с городской воздушной трассы.","Наберите 2 м и держите аэростат в поле зрения с борта 20 с подряд на дальности 12–65 м.",SiteKind.Downtown,MissionKind.Observe,WeatherKind.Cloudy,1.5f,50,80,125,new[]{P(0,23,72),P(0,23,174)},"Прогулочный аэростат"),
                new MissionDefinition("village-search-v1","Метки в селе","Три учебных маяка потерялись в одном поисковом квадрате.","Взлетите выше 2 м и обследуйте круг радиусом 38 м. Различив маяк, подлетите на 7 м и удержите видимость.",SiteKind.Village,MissionKind.Search,WeatherKind.Clear,0,75,120,185,new[]{P(0,0,60),P(0,0.45f,42),P(-24,0.45f,60),P(0,0.45f,86)},"Оранжевый футляр","Зелёный маяк","Синий футляр"),
                new MissionDefinition("park-search-v1","Снаряжение парковой службы","Найдите три вещи полевой бригады среди кварталов.","Взлетите выше 2 м и обследуйте круг радиусом 38 м. Различив предмет, подлетите на 7 м и удержите видимость.",SiteKind.Residential,MissionKind.Search,WeatherKind.Cloudy,1,85,130,195,new[]{P(60,0,60),P(60,0.45f,40),P(32,0.45f,60),P(80,0.45f,60)},"Чехол","Аптечка","Полевой маяк"),
                new MissionDefinition("airfield-race-v1","Спринт аэродрома","Пройдите восьмикольцевую трассу вдоль взлётного поля.","Пересеките 8 колец по порядку с лицевой стороны. Промах через плоскость у кольца: +3 с.",SiteKind.Airfield,MissionKind.Race,WeatherKind.Clear,0,30,48,80,LegacyGates),
                new MissionDefinition("mountain-race-v1","Спринт предгорья","Пройдите восьмикольцевую трассу с боковым ветром.","Пересеките 8 колец по порядку с лицевой стороны. Промах через плоскость у кольца: +3 с.",SiteKind.Mountain,MissionKind.Race,WeatherKind.Cloudy,3,35,55,90,LegacyGates),
                new MissionDefinition("city-slalom-v1","Городской слалом","Пройдите маршрут с четырьмя поворотами вдоль городских улиц.","Пересеките 9 колец по порядку. У каждого кольца курс задаёт следующий участок улицы.",SiteKind.Downtown,MissionKind.Race,WeatherKind.Clear,0,42,68,105,new[]{P(0,5,32),P(0,7,60),P(35,8,60),P(60,8,60),P(60,12,100),P(60,14,120),P(22,10,120),P(0,7,120),P(0,6,166)}),
                new MissionDefinition("courtyard-landing-v1","Посадка у сквера","Отработайте мягкую посадку рядом с жилым кварталом.","Поднимитесь выше 2 м и сядьте в круг радиусом 0,9 м с газом ниже 8%.",SiteKind.Residential,MissionKind.Landing,WeatherKind.Clear,0,34,55,85,new[]{P(0,0,38)},"Посадочный круг"),
                new MissionDefinition("industrial-landing-v1","Посадка у ангара","Посадите лёгкий дрон на размеченную площадку в боковой ветер.","Поднимитесь выше 2 м и сядьте в круг радиусом 0,9 м с газом ниже 8%.",SiteKind.Industrial,MissionKind.Landing,WeatherKind.Cloudy,2,40,65,100,new[]{P(0,0,19)},"Посадочный круг")
            };
            // These missions are added separately because they use object initializers. Those set
            // the private aircraft index, delivery masses and clip length, which the constructor
            // does not take.
            list.Add(new MissionDefinition("dual-cargo-v1","Два адреса","Развезите два ящика с инструментами и вернитесь на базу.","Сядьте на обе площадки по очереди. Опускайте газ ниже 8% при посадке.",SiteKind.Village,MissionKind.Cargo,WeatherKind.Cloudy,1,135,205,295,new[]{P(0,0,60),P(60,0,120),P(0,0,0)},"Мастерская","Пункт приёма","Площадка старта"){aircraftIndex=6,DeliveryMasses=new[]{2f,1.5f}});
            list.Add(new MissionDefinition("vtol-delivery-v1","Курьер VTOL","Доставьте контейнер с пробами на дальнюю площадку и вернитесь на аэродром.","Наберите 8 м, перейдите в крейсерский полёт [T]. Перед посадкой вернитесь в режим висения [T].",SiteKind.Airfield,MissionKind.Cargo,WeatherKind.Clear,0,140,210,320,new[]{P(0,0,334),P(0,0,0)},"Полевая лаборатория","Площадка старта"){aircraftIndex=7,DeliveryMasses=new[]{0.45f}});
            list.Add(new MissionDefinition("village-video-v1","Репортаж из посёлка","Снимите два общих плана для местного репортажа.","Включите подвес [G] и запись [V]. Держите каждый ориентир в центре кадра 6 с на дальности 10–65 м.",SiteKind.Village,MissionKind.Video,WeatherKind.Clear,0,68,105,160,new[]{P(0,9,65),P(60,11,120)},"Башня посёлка","Смотровая вышка"){aircraftIndex=5,ClipSeconds=6f});
            list.Add(new MissionDefinition("port-video-v1","Видеопанорама гавани","Снимите навигационные ориентиры гавани в вечернем свете.","Включите подвес [G] и запись [V]. Держите каждый ориентир в центре кадра 8 с на дальности 10–65 м.",SiteKind.Harbor,MissionKind.Video,WeatherKind.Night,1,85,130,195,new[]{P(-60,9,60),P(-60,12,120)},"Входной маяк","Створный знак"){aircraftIndex=5,ClipSeconds=8f});
            // AsReadOnly wraps the list so that callers cannot add or remove missions.
            Catalog = list.AsReadOnly();
        }
    }
}
