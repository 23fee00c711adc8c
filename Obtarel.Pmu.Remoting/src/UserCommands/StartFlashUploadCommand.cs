using System;
using ProtoBuf;
using Obtarel.Pmu.Entities;

namespace Obtarel.Pmu.Remoting.UserCommands
{
    /// <summary>
    /// Used by Master to ask PMU to start download of new firmware,
    /// </summary>
    [ProtoContract]
    [ProtoInterProc(InterProcMsgId.StartFlashUpload)]
    public class StartFlashUploadCommand : IFlashUserCommand
    {
        [ProtoMember(1)]
        public String HexFilename { get; set; }

        [ProtoMember(2)]
        public int Major { get; set; }
        [ProtoMember(3)]
        public int Minor { get; set; }
        [ProtoMember(4)]
        public int Build { get; set; }
        [ProtoMember(5)]
        public bool IsUnofficial { get; set; }
        [ProtoMember(6)]
        public String Branch { get; set; }

        [ProtoMember(7)]
        public FlashUploadDeviceType DeviceType { get; set; }

        public FwUploadInfo GetFwUploadInfo()
        {
            var version = new FwVersion((ushort)Major, (ushort)Minor, (ushort)Build, IsUnofficial, Branch);
            return new FwUploadInfo(DeviceType, HexFilename, version);
        }

        public StartFlashUploadCommand()
        {
        }

        public StartFlashUploadCommand(FlashUploadDeviceType device, FwVersion version, string filename)
        {
                // version has to be optional, because old assemblies (3.1.0 and Obtarel.Pmu Setup 3.1.0.1568) don't supply version for 
                // A_502HC_254.hex and thus won't be able to download that hex file
                if (version != null)
                {
                    Major = version.Major;
                    Minor = version.BootloaderFw;
                    Build = version.ProgramFw;

                    IsUnofficial = version.IsUnofficial;
                    Branch = version.Branch;
                }
                else
                {
                    IsUnofficial = true;
                }
            DeviceType = device;
            HexFilename = filename;
        }

        public override string ToString()
        {
            FwUploadInfo info = GetFwUploadInfo();
            return String.Format("StartFlashUploadCommand {0} (hex v{1})", info.DeviceType, info.Version);
        }
    }

    /// <summary>
    /// Used by UI to ask Master so send message to Core and PMUs to start a new CSV file for the measurements
    /// </summary>
    [ProtoContract]
    [ProtoInterProc(InterProcMsgId.StartMeasurementGroupCommand)]
    public class StartNewMeasurementGroupUserCommand : IUserCommand
    {
    }
}
