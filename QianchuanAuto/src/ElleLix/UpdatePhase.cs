/*
 * Names each update phase, from preparation, manifest and object downloads and validation, through
 * waiting for exits and locks, backup and applying files, to health checks, rollback and
 * finalization.
 */
namespace ElleLix
{
    internal enum UpdatePhase
    {
        Preparation,
        ManifestDownload,
        InstalledFileScan,
        ObjectDownload,
        StagingCopy,
        FullPackageDownload,
        PackageHash,
        Extract,
        FinalValidation,
        IdleWait,
        ReleaseRecheck,
        UpdaterLaunch,
        InstallValidation,
        ParentExitWait,
        BrowserExitWait,
        FileLockWait,
        Backup,
        ApplyFiles,
        InstalledValidation,
        StartupHealth,
        Rollback,
        FailureHandling,
        Finalization
    }
}
