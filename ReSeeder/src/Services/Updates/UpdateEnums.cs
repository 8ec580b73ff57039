/*
 * Status values for the geo and manifest checks and the stages of an app update; each enum
 * includes Failed.
 */
namespace ReSeeder.Services.Updates;

public enum GeoCheckStatus
{
    UpToDate,
    UpdateAvailable,
    Failed
}

public enum ManifestCheckStatus
{
    UpToDate,
    TrackersUpdated,
    Failed
}

public enum AppUpdateStage
{
    PreparingFolder,
    Downloading,
    Extracting,
    PreparingUpdater,
    LaunchingUpdater,
    Failed
}
