/*
 * Declares get, set and delete of a pending setting upload for each device, each addressed by the
 * int device id rather than by the entity.
 */
using Obtarel.Core;

namespace Obtarel.Pmu.Entities.RepoInterfaces
{
    public interface IPendingPmuSettingUploadRepo : IRepo<PendingPmuSettingUpload>
    {
        PendingPmuSettingUpload GetPendingSettingsForPmu(int pmuId);
        void SetPendingSettingsForPmu(int pmuId, PendingPmuSettingUpload settings);
        void DeletePendingSettingsForPmu(int pmuId);
    }
}
