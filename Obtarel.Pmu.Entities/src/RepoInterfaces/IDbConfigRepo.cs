/*
 * Config repository that also reads a string value by a string key.
 */
namespace Obtarel.Pmu.Entities.RepoInterfaces
{
	public interface IDbConfigRepo : IRepo<DbConfig>
	{
		string GetValue(string key);
	}
}
