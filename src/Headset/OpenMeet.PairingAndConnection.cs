/*
 * Builds pairing and connection commands for the headset and queues them on the proxy's write
 * queue. Each method wraps a ProtocolData in a TaskProtocolData, subscribes a response handler,
 * enqueues it and returns true at once. Replies arrive later through those handlers, so the return
 * value never reflects whether the device accepted the command.
 */
using Lordario.Protocal.Entities;
using Lordario.Protocal.Interface;
using Lordario.Protocal.Utils;

namespace Lordario.Protocal.Headset
{
    public partial class OpenMeet : IHeadset
    {
        /// <summary>
        /// delete specific History connection
        /// </summary>
        /// <param name="mac">6byte</param>
        public override bool DeleteHistoryPairDevice(byte[] mac)
        {
            var ret = true;

            // With no Proxy nothing is queued, yet the method still returns true.
            if (Proxy != null)
            {
                // The payload is the 6-byte address followed by two zero bytes, giving 8 bytes in
                // all.
                var taskData = new ProtocolData(20, 1, 9, HidDataUtil.ConcatArrays(new[] { mac, new byte[2] }));
                var taskProtocolData = new TaskProtocolData(taskData.ToBytes());

                taskProtocolData.ResponseReceivedEvent += DeleteHistoryPairDeviceEvent;

                // The address is stored before the task is enqueued; a second call before the
                // reply overwrites it.
                _deleteDeviceByte = mac;
                Proxy.writeQueue.Enqueue(taskProtocolData);
            }
            return ret;
        }

        /// <summary>
        /// get dual connection status
        /// </summary>
        public override bool GetDualConnectionStatus()
        {
            var ret = true;

            if (Proxy != null)
            {
                // This uses second argument 2 with command 16 and no payload, while disabling in
                // SetDualConnectionStatus uses argument 1 with the same command 16.
                var taskData =
                    new ProtocolData(20, 2, 16, null);

                var taskProtocolData = new TaskProtocolData(taskData.ToBytes());
                taskProtocolData.ResponseReceivedEvent += GetDualConnectionStatusEvent;
                Proxy.writeQueue.Enqueue(taskProtocolData);
            }
            return ret;
        }

        /// <summary>
        /// The connect status of other frequnce
        /// </summary>
        public override bool SetDualConnectionStatus(bool isOpen)
        {
            var ret = true;
            if (Proxy != null)
            {
                _setDualStatus = isOpen;
                ProtocolData taskData;
                // Enabling sends command 17 with no payload; disabling sends command 16 carrying
                // the proxy's own MacByte.
                if (isOpen)
                    taskData =
                        new ProtocolData(20, 1, 17, null);
                else
                    taskData =
                        new ProtocolData(20, 1, 16, Proxy.MacByte);

                var taskProtocolData = new TaskProtocolData(taskData.ToBytes());
                taskProtocolData.ResponseReceivedEvent += SetDualConnectionStatusEvent;
                Proxy.writeQueue.Enqueue(taskProtocolData);
                // IsDualConnection is set as soon as the task is queued, so it shows the requested
                // state before any reply confirms it.
                IsDualConnection = _setDualStatus;
            }
            return ret;
        }

        /// <summary>
        /// connect
        /// </summary>
        /// <param name="mac">6byte</param>
        public override bool ConnectDevice(byte[] mac)
        {
            var ret = true;
            if (Proxy != null)
            {
                // The address is sent as given, without the two padding bytes that
                // DeleteHistoryPairDevice appends.
                var taskData = new ProtocolData(20, 1, 11, mac);

                var taskProtocolData = new TaskProtocolData(taskData.ToBytes());

                taskProtocolData.ResponseReceivedEvent += ConnectDeviceEvent;

                Proxy.writeQueue.Enqueue(taskProtocolData);
            }
            return ret;
        }

        /// <summary>
        /// disconnect
        /// </summary>
        /// <param name="mac">6byte</param>
        public override bool DisconnectDevice(byte[] mac)
        {
            var ret = true;

            if (Proxy != null)
            {
                // Disconnect uses command 12, next to connect's 11, with the same unpadded address
                // payload.
                var taskData = new ProtocolData(20, 1, 12, mac);

                var taskProtocolData = new TaskProtocolData(taskData.ToBytes());
                taskProtocolData.ResponseReceivedEvent += DisConnectDeviceEvent;
                Proxy.writeQueue.Enqueue(taskProtocolData);
            }
            return ret;
        }
    }
}
