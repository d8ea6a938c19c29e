// The program's code names several of its types under two names: the DxSpots, Core and window
// files use one, the App.Awards files hold the type under another. These aliases join each caller's
// name to the one type that does the work.
global using ApiHost = App.Awards.WebJson;
global using BandCondition = App.Awards.BandStatus;
global using BandState = DxSpots.BandState;
global using ClientInfo = App.Awards.ClientIdentity;
global using Clock = App.Awards.TrustedClock;
global using ClockGuard = App.Awards.TrustedClock;
global using Conditions = App.Awards.SpaceWeatherStatus;
global using DisplayLanguage = DxSpots.DisplayMode;
global using ErrorLog = App.Awards.ConditionsCache;
global using LicenseParser = DxSpots.LicenseManager;
global using PlatformInfo = DxSpots.AppConfig;
global using SolarData = App.Awards.PropagationReport;
global using Spot = App.Awards.DxSpot;
global using SubscriptionStatus = DxSpots.ConnectionState;

// LicenseManager imports Core, whose one file (LicenseFlow.cs) stays out of the build until the
// window files join it.
namespace Core { }
