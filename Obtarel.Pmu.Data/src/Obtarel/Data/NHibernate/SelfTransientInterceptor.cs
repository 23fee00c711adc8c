using NHibernate;
using NHibernate.Type;
using Obtarel.Pmu.Entities;

namespace Obtarel.Data.NHibernate
{
    /// <summary>
    /// Lets entities with assigned keys tell NHibernate themselves whether they are new: an
    /// ISelfTrackIfTransient is transient until it was loaded or saved.
    /// </summary>
    public class SelfTransientInterceptor : EmptyInterceptor
    {
        public static readonly SelfTransientInterceptor Instance = new SelfTransientInterceptor();

        public override bool? IsTransient(object entity)
        {
            var tracked = entity as ISelfTrackIfTransient;
            return tracked == null ? (bool?)null : !tracked.IsSaved;
        }

        public override bool OnLoad(object entity, object id, object[] state, string[] propertyNames, IType[] types)
        {
            MarkSaved(entity);
            return false;
        }

        public override bool OnSave(object entity, object id, object[] state, string[] propertyNames, IType[] types)
        {
            MarkSaved(entity);
            return false;
        }

        private static void MarkSaved(object entity)
        {
            if (entity is ISelfTrackIfTransient tracked)
                tracked.IsSaved = true;
        }
    }
}
