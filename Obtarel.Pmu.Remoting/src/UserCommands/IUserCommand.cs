namespace Obtarel.Pmu.Remoting.UserCommands
{
    /// <summary>
    /// A command for one device, carried in a UserCommandDTO; the marker interfaces below pick the
    /// device pipeline's consumer that takes it.
    /// </summary>
    public interface IUserCommand
    {
    }

    public interface ICallbackUserCommand : IUserCommand
    {
    }

    public interface IFlashUserCommand : IUserCommand
    {
    }

    public interface IRemoteDeviceUserCommand : IUserCommand
    {
    }

    public interface IRemoteScreenCallback : ICallbackUserCommand
    {
    }

    public interface IChangeCurrentSpeedUserCommand : IUserCommand
    {
    }

    public interface IPacketTrackingUserCommand : IUserCommand
    {
    }

    public interface IEventDetailsRequestUserCommand : IUserCommand
    {
    }

    public interface IBurstRequestUserCommand : IUserCommand
    {
    }
}
