namespace Obtarel.Pmu.Entities
{
    /// <summary>
    /// Any repository, whatever its entity type. IRepoFactory hands repos out by this type.
    /// </summary>
    public interface IRepo
    {
    }

    /// <summary>
    /// A repository that needs no session: IRepoFactory.GetSelfManagedRepo hands it out.
    /// </summary>
    public interface ISelfManagedRepo
    {
    }

    /// <summary>
    /// Any remote repository, whatever its entity type.
    /// </summary>
    public interface IRemoteRepo
    {
    }
}
