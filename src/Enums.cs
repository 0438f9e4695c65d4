/*
 * Holds the enumerations that settings, missions and world building choose from, and the constants
 * of the embedded public key used for distribution licenses.
 */
using UnityEngine;

namespace CalroNia
{
    /// <summary>
    /// Each enum's members take values from 0 in declaration order, so inserting or reordering a
    /// member renumbers every later one.
    /// </summary>
    public enum FirmwareKind { Betaflight2026, ArduCopter }
    public enum GraphicsPreset { Low, Balanced, Detailed }
    public enum StereoFormat { Wide1080p, SquareTdo }
    public enum InputKind { Keyboard, UsbRadio }
    public enum AirframeKind { Multirotor, Ducted, CoaxialX8, QuadPlane }
    public enum VtolMode { Hover, Transition, Cruise, BackTransition }
    public enum ControlMode { Angle, Acro }
    public enum FlightView { Follow, FPV, Tower, Orbit, Gimbal }
    public enum RadioAction { Arm, Pause, Reset, Camera, Emergency, FlightMode, VtolTransition }
    public enum WeatherKind { Clear, Cloudy, Fog, Rain, Night }

    public enum SiteKind
    {
        /// <summary>
        /// Airfield, as member zero, is the value of any unset SiteKind.
        /// </summary>
        Airfield,
        Industrial, Mountain, Downtown, Village, Residential, Harbor
    }

    public enum MissionKind { Photo, Cargo, Observe, Search, Race, Landing, Video }
    /// <summary>
    /// Idle is the zero value, so a default MissionStatus reads Idle.
    /// </summary>
    public enum MissionStatus { Idle, Active, Completed, Failed, Cancelled }

    /// <summary>Languages offered by the user interface.</summary>
    enum UiLanguage { Russian, English, SimplifiedChinese }

    /// <summary>Embedded distribution authority public key.</summary>
    static class LicenseTrust
    {
        /// <summary>
        /// KeyId labels this key; Modulus and Exponent hold the key's two numeric parts as text.
        /// </summary>
        public const string KeyId = "2ef3c04810c8d893f36be5cd";
        public const string Modulus = "kvc/mMyGbJBFIh/qe+6sp/DP8uLQXp7c2bSckPrveaGZYhCmYyHyHw3h5d0JyFiZXIz2TOkYvNRBsUQuKHS3rAlIhIt/FhBegHUrEpT7lIA/28/dXFwCORRvgygCNzMyxZOfnXgHGC30WHC0cb2K6/BaulgRh80FQd/ya4IahgYsyXODS4b8kIAZ/7q7dcsB/KXGNX02XUg/jnCP/9X4za3hVwnbEX1Q1A7qI0WlNXbI/EnYE9etnpUVk3anqf/Ek2lwR7/Z+6lMCNk+zfORIvYO9OP+2ysx1HRuPpudv2Jd9H+g5E92KkPLo2OA2q36FkufzJsGATkDgCOJBpeLPQlCy/YH78OTZ18ieRQtKUZocGXPuQ2q//zPAcbKpRPP2nEjf5IJKvUPiSFk+S9v89B91CDX/e2UOP4DJxaIdMeh17X8Za61cvAKVsa1eUJYxpamIaXkcICQ43rAOgDIGzQmOrv6bVmFDuFmzqzEeG30Va8Ok316AagMjprSJ7e7";
        public const string Exponent = "AQAB";
    }

    /// <summary>
    /// Internal; tile values follow declaration order, so Asphalt is 0 and Lamp is 52.
    /// </summary>
    internal enum DistrictTile
    {
        Asphalt, Walk, Pavers, Grass, Stone, Concrete, Roof, Paint, Wood, Water,
        Brick, Sand, Cream, RedRoof, Slate, Copper, Steel, Black, Leaves,
        DarkLeaves, LightLeaves, Ochre, Navy, Teal, Red, White, Yellow,
        Shutter, Solar, Soil, Glass, GlassBlue, GlassTeal,
        BrickBay, SandBay, CreamBay, PlasterBay, TimberBay, ConcreteBay, TerracottaBay,
        Shop, ShopGreen, ShopRed, Garage,
        ShedBay, ShedRed, ContainersRed, ContainersGreen, ContainersBlue, ContainersYellow,
        Door, Fence, Lamp
    }
}
