/*
 * Flags that tell a record-list entry parser how to treat device data blocks.
 */
namespace Obtarel.Weld.Communication
{
    interface IRecListEntryParserSettings
    {
        bool Data_DataBlockCrcIsNotCalculatedCorrectly { get; }
        bool Data_DataBlockContainsAdditionalPowerFields { get; }
    }
}
