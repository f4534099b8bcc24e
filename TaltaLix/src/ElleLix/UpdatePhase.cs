/*
 * Names the stages of an update run, from preparation and downloads through hashing, validation,
 * waiting, backup and applying files to rollback, failure handling and finalization.
 */
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace ElleLix
{
    enum UpdatePhase
    {
        Preparation, ManifestDownload, InstalledFileScan, ObjectDownload, StagingCopy, FullPackageDownload,
        PackageHash, Extract, FinalValidation, IdleWait, ReleaseRecheck, UpdaterLaunch,
        InstallValidation, ParentExitWait, BrowserExitWait, FileLockWait, Backup, ApplyFiles,
        InstalledValidation, StartupHealth, Rollback, FailureHandling, Finalization
    }
}
