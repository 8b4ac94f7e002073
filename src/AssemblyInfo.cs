using MelonLoader;
using NightlyDealerReports;

// The loader finds the mod's class and the game it belongs to by these attributes.
[assembly: MelonInfo(typeof(NightlyDealerReportsMod), "NightlyDealerReports", "2.8.10", "NightlyDealerReports developers")]
[assembly: MelonGame("TVGS", "Schedule I")]
