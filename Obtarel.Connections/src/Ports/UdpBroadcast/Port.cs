/*
 * Turns a UDP broadcast listener, obtained for one port number, into a notifying port. Packets the
 * listener receives are wrapped in UdpDataEventArgs and raised as NewDataReceived. The listener's
 * Started and Stopped events keep the open flag current, and Stopped also raises PortClosed. Open
 * and Close pass straight to the listener. Sending bypasses the listener: WriteData opens a
 * short-lived client for each local adapter address on the listener's port number and sends to the
 * fixed target address.
 */
using System;
using System.Net;
using System.Net.Sockets;
using Obtarel.Log4Net;

namespace Obtarel.Connections.Ports.UdpBroadcast
{
   public class Port : INotifyPort
   {
      private readonly GuidLog Log = GuidLog.Create<Port>();

      private readonly UdpBroadcastListener _udpManager;
      private readonly IPAddress            _targetAddress;
      /// <summary>
      /// Written by the listener's Started and Stopped handlers and read by IsOpen, so volatile
      /// keeps reads current when those events run on another thread.
      /// </summary>
      private          volatile bool        _isOpen;

      /// <summary>
      /// Supplies the local addresses WriteData sends from, defaulting to the listener's list of
      /// local addresses.
      /// </summary>
      private Func<System.Collections.Generic.IEnumerable<IPAddress>> _getTargetNetworkAdapters = UdpBroadcastListener.GetLocalAddresses;

      protected virtual void OnNewDataReceived(UdpPacket packet)
      {
         NewDataReceived?.Invoke(this, new UdpDataEventArgs(packet));
      }

      public event EventHandler<DataEventArgs> NewDataReceived;

      public Port(IPAddress targetAddress, int portNo)
      {
         _targetAddress = targetAddress;
         _udpManager    = UdpBroadcastListener.GetInstance(portNo);
         _udpManager.NewUdpPacketReceived += _udpManager_NewUdpPacketReceived;
         _udpManager.Started              += _udpManager_Started;
         _udpManager.Stopped              += _udpManager_Stopped;
         _udpManager.Disposed             += _udpManager_Disposed;

         // Seeds the flag from the listener's current state, so a port built on an already
         // connected listener reports open at once.
         _isOpen = _udpManager.Connected;
      }

      private void _udpManager_Disposed(object sender, EventArgs e)
      {
      }

      private void _udpManager_Stopped(UdpBroadcastListener obj)
      {
         _isOpen = false;
         OnPortClosed(EventArgs.Empty);
      }

      private void _udpManager_Started(UdpBroadcastListener obj)
      {
         _isOpen = true;
      }

      private void _udpManager_NewUdpPacketReceived(UdpBroadcastListener sender, UdpPacket data)
      {
         OnNewDataReceived(data);
      }

      public PortType                  PortType { get { return PortType.UdpBroadcast; } }
      public IPortConfiguration        Config   { get { return null; } }

      public void Open()
      {
         _udpManager.Open();
      }

      public void Close()
      {
         _udpManager.Close();
      }

      protected virtual void OnPortClosed(EventArgs e)
      {
         PortClosed?.Invoke(this, e);
      }

      public event PortClosedEventHandler PortClosed;

      public bool IsOpen
      {
         get { return _isOpen; }
      }

      public void ClearBuffers()
      {
      }

      public byte[] ReadData()
      {
         return new byte[] { };
      }

      public Func<System.Collections.Generic.IEnumerable<IPAddress>> TargetNetworkAdapters
      {
         get => _getTargetNetworkAdapters;
         // Assigning null restores the default, so WriteData always has a delegate to invoke.
         set => _getTargetNetworkAdapters = value ?? UdpBroadcastListener.GetLocalAddresses;
      }

      public void WriteData(byte[] data)
      {
         //try to send the data on every available network adapter...
         foreach(var source in _getTargetNetworkAdapters.Invoke())
            try
            {
               var udpClient = new UdpClient(new IPEndPoint(source, _udpManager.PortNumber))
               {
                  DontFragment = true,
                  EnableBroadcast = _targetAddress.Equals(IPAddress.Broadcast)
               };
               var endpoint = new IPEndPoint(_targetAddress, _udpManager.PortNumber);
               try
               {
                  udpClient.Send(data, data.Length, endpoint);
               }
               finally
               {
                  udpClient.Close();
               }
            } catch(Exception e)
            {
               // A failure on one adapter, whether binding or sending, is logged and the loop
               // carries on with the next address.
               Log.Error("Error while broadcasting! Data was not sent", e);
            }
      }

      public void Dispose()
      {
         Close();
         _udpManager.Dispose();
      }
   }
}
