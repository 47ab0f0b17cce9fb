/*
 * Sends one IPv4 ICMP echo through the native IcmpSendEcho2Ex call and wraps the outcome in a
 * PingReply. Send converts the addresses to 32-bit values, builds the native options and allocates
 * an unmanaged reply buffer. It reads the reply structure and echoed data out of that buffer and
 * frees it in a finally block. The ICMP handle and the native reply structure size are computed on
 * first use and cached in static fields.
 */
using System.ComponentModel;
using System.Net;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using NativeWrapper;
using System;

namespace BrinoZo
{
    public static class PingHelper
    {
        static IntPtr? icmpHandle;
        public static PingReply Send(IPAddress srcAddress, IPAddress destAddress, int timeout = 5000, byte[] buffer = null, PingOptions po = null)
        {
            if (destAddress == null || destAddress.AddressFamily != AddressFamily.InterNetwork || destAddress.Equals(IPAddress.Any))
                throw new ArgumentException();
            var src = srcAddress == null ? 0 : BitConverter.ToUInt32(srcAddress.GetAddressBytes(), 0);
            var dest = BitConverter.ToUInt32(destAddress.GetAddressBytes(), 0);
            buffer = buffer ?? new byte[0];
            var opt = new WinAPI.Option
            {
                Ttl = po == null ? (byte)255 : (byte)po.Ttl,
                Flags = po == null ? (byte)0 : (po.DontFragment ? (byte)0x02 : (byte)0x0)
            };
            // The reply buffer holds one reply structure followed by the echoed data, and the native
            // call wants room for 8 more bytes (an ICMP error message) and an IO_STATUS_BLOCK (two
            // pointers) besides.
            int replySize = ReplyMarshalLength + buffer.Length + 8 + 2 * IntPtr.Size;
            IntPtr ReplyBuffer = System.Runtime.InteropServices.Marshal.AllocHGlobal(replySize);
            try
            {
                // Elapsed time is measured around the native call and used only when the call
                // returns 0.
                DateTime past = DateTime.Now;
                var res = WinAPI.IcmpSendEcho2Ex(IcmpHandle, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, src, dest, buffer, (short)buffer.Length, ref opt, ReplyBuffer, replySize, timeout);
                var duration = DateTime.Now - past;
                var rep = (WinAPI.Reply)System.Runtime.InteropServices.Marshal.PtrToStructure(ReplyBuffer, typeof(WinAPI.Reply));

                byte[] data = null;
                // The echoed data sits right after the reply structure, at offset
                // ReplyMarshalLength; an empty request buffer leaves Buffer null.
                if (buffer.Length != 0)
                {
                    data = new byte[buffer.Length];
                    System.Runtime.InteropServices.Marshal.Copy(ReplyBuffer + ReplyMarshalLength, data, 0, buffer.Length);
                }

                // A zero result means no reply was stored, so the reply gets the measured duration
                // and no data. Otherwise it gets the native round-trip time in milliseconds and
                // the copied data.
                if(res == 0)
                    return new PingReply(res, rep.Status, new IPAddress(rep.Address), duration);
                else
                    return new PingReply(res, rep.Status, new IPAddress(rep.Address), rep.RoundTripTime, data);

            }
            finally
            {
                System.Runtime.InteropServices.Marshal.FreeHGlobal(ReplyBuffer);
            }
        }

        /// <summary>
        /// Created on the first read and reused by every later Send.
        /// </summary>
        public static IntPtr IcmpHandle
        {
            get
            {
                if (icmpHandle == null)
                    icmpHandle = WinAPI.IcmpCreateFile();
                return icmpHandle.GetValueOrDefault();
            }
        }

        static int? _replyStructLength;
        public static int ReplyMarshalLength
        {
            get
            {
                if (_replyStructLength == null)
                    _replyStructLength = System.Runtime.InteropServices.Marshal.SizeOf(typeof(WinAPI.Reply));
                return _replyStructLength.GetValueOrDefault();
            }
        }
    }

    [Serializable]
    public class PingReply
    {
        readonly byte[] _buffer;
        readonly IPAddress _ipAddress;
        readonly uint _nativeCode;
        Win32Exception _exception;
        readonly TimeSpan _roundTripTime = TimeSpan.Zero;
        readonly IPStatus _status = IPStatus.Unknown;

        /// <summary>
        /// Status codes not defined in IPStatus leave Status at Unknown.
        /// </summary>
        internal PingReply(uint nativeCode, int replystatus, IPAddress ipAddress, TimeSpan duration)
        {
            _nativeCode = nativeCode;
            _ipAddress = ipAddress;
            _roundTripTime = duration;
            if (Enum.IsDefined(typeof(IPStatus), replystatus))
                _status = (IPStatus)replystatus;
        }

        internal PingReply(uint nativeCode, int replystatus, IPAddress ipAddress, int roundTripTime, byte[] buffer)
        {
            _nativeCode = nativeCode;
            _ipAddress = ipAddress;
            _roundTripTime = TimeSpan.FromMilliseconds(roundTripTime);
            _buffer = buffer;
            if (Enum.IsDefined(typeof(IPStatus), replystatus))
                _status = (IPStatus)replystatus;
        }

        public uint NativeCode { get { return _nativeCode; } }
        public IPStatus Status { get { return _status; } }
        public IPAddress IpAddress { get { return _ipAddress; } }
        public byte[] Buffer { get { return _buffer; } }
        public TimeSpan RoundTripTime { get { return _roundTripTime; } }
        /// <summary>
        /// Built lazily from NativeCode and the status name and cached, only for non-success
        /// statuses; a successful reply returns null.
        /// </summary>
        public Win32Exception Exception { get{return Status != IPStatus.Success ? _exception ?? (_exception = new Win32Exception((int)NativeCode,Status.ToString())) : null;} }
    }
}
