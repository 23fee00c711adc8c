/*
 * Keeps the pending settings upload for each PMU, looked up by PmuId. SetPendingSettingsForPmu
 * replaces whatever is stored in one transaction and retries on failure. A null settings value
 * turns the call into a delete through DeletePendingSettingsForPmu.
 */
using log4net;
using Obtarel.Pmu.Entities;
using Obtarel.Pmu.Entities.RepoInterfaces;
using System;
using System.Linq;

namespace Obtarel.Pmu.Data.Repositories
{
    internal class PendingPmuSettingUploadRepo : BaseRepo<PendingPmuSettingUpload>, IPendingPmuSettingUploadRepo
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof (PendingPmuSettingUploadRepo));

        public PendingPmuSettingUploadRepo(NhSessionWrapper sessionwrapper) : base(sessionwrapper)
        {
        }

        public PendingPmuSettingUpload GetPendingSettingsForPmu(int pmuId)
        {
            // Returns the first stored upload for the PMU, or null when none exists.
            return Session.Query<PendingPmuSettingUpload>().Where(s => s.PmuId == pmuId).FirstOrDefault();
        }

        public void SetPendingSettingsForPmu(int pmuId, PendingPmuSettingUpload settings)
        {
            // Passing null clears the pending upload instead of storing one.
            if (settings == null)
            {
                DeletePendingSettingsForPmu(pmuId);
                return;
            }
            // The settings must already carry the same PMU id as the argument; otherwise nothing
            // is written.
            if (settings.PmuId != pmuId)
            {
                throw new ArgumentOutOfRangeException($"Pmu ID {pmuId} does not match settings id {settings.PmuId}");
            }
            // Makes up to three attempts. Each failure is logged and then retried, and after the
            // third failure the error is rethrown to the caller.
            int repcount = 3;
            // repcount is tested before it drops, so the body runs three times and sees 2, 1 and
            // 0. Only a failure on the last pass sees 0.
            while (repcount-- > 0)
            {
                try
                {
                    // The delete of the old row and the save of the new one are committed together
                    // in one transaction.
                    using (var trans = Session.NhSession.BeginTransaction())
                    {
                        var existing = GetPendingSettingsForPmu(pmuId);
                        if (existing != null)
                        {
                            Session.NhSession.Delete(existing);
                        }
                        Session.NhSession.Save(settings);
                        trans.Commit();
                    }
                    // Leaves the loop after a successful commit, so no further attempts are made.
                    break;
                }
                catch (Exception ex)
                {
                    Log.Error(ex);
                    if (repcount == 0)
                    {
                        throw;
                    }
                }
            }
        }
        public void DeletePendingSettingsForPmu(int pmuId)
        {
            // Does nothing when the PMU has no pending upload.
            PendingPmuSettingUpload existing = GetPendingSettingsForPmu(pmuId);
            if (existing != null)
            {
                Delete(existing);
            }
        }
    }
}
