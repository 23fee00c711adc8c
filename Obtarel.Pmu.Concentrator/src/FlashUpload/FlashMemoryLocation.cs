/*
 * Target memory of a flash page; zero means not set.
 */
namespace Obtarel.Pmu.Concentrator.FlashUpload
{
    public enum FlashMemoryLocation
    {
        Undefined = 0,
        Internal,
        External,
        CommModule,
        ObtarelPmuR2
    }
}
