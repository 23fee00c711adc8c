using System.Text;

namespace Obtarel.Connections.Ports.Ftdi
{
    public partial class Port
    {
        /// <summary>
        /// Reads the description of the device at the given driver index; the name is valid only
        /// when this returns true.
        /// </summary>
        private static unsafe bool GetDeviceName(uint index, out string name)
        {
            var buffer = new byte[64];
            NativeMethods.FT_STATUS status;
            fixed (byte* p = buffer)
            {
                status = NativeMethods.FT_ListDevices(index, p, NativeMethods.FT_LIST_BY_INDEX | NativeMethods.FT_OPEN_BY_DESCRIPTION);
            }
            var length = System.Array.IndexOf(buffer, (byte)0);
            name = Encoding.ASCII.GetString(buffer, 0, length < 0 ? buffer.Length : length);
            if (status != NativeMethods.FT_STATUS.FT_OK)
                Log.Error("Error while calling GetDeviceName(" + index + "): " + status);
            return status == NativeMethods.FT_STATUS.FT_OK;
        }
    }
}
