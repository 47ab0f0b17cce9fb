// Stand-in for Windows' ICMP helper (iphlpapi.dll's IcmpCreateFile and IcmpSendEcho2Ex). It sends a
// real echo through a raw ICMP socket, which needs root here, and writes the reply as Windows does:
// the reply structure at the start of the buffer, the echoed data right after it.
using System;
using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;

namespace NativeWrapper
{
    public static class WinAPI
    {
        private const byte EchoRequest = 8, EchoReply = 0, DestinationUnreachable = 3, TimeExceeded = 11;
        private const int BufferTooSmall = 11001; // IP_BUF_TOO_SMALL

        private static int _sequence;

        [StructLayout(LayoutKind.Sequential)]
        public struct Option
        {
            public byte Ttl;
            public byte Tos;
            public byte Flags;
            public byte OptionsSize;
            public IntPtr OptionsData;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct Reply
        {
            public uint Address;
            public int Status;
            public int RoundTripTime;
            public short DataSize;
            public short Reserved;
            public IntPtr DataPtr;
            public Option Options;
        }

        /// <summary>
        /// Every call gives the same fixed handle and never fails, unlike Windows, whose
        /// IcmpCreateFile opens a new handle and gives INVALID_HANDLE_VALUE on failure.
        /// </summary>
        public static IntPtr IcmpCreateFile()
        {
            return new IntPtr(1);
        }

        /// <summary>
        /// Returns the number of replies written to replyBuffer: 1, or 0 when none came in time.
        /// </summary>
        public static uint IcmpSendEcho2Ex(IntPtr icmpHandle, IntPtr Event, IntPtr apcRoutine, IntPtr apcContext,
            uint sourceAddress, uint destinationAddress, byte[] requestData, short requestSize, ref Option requestOptions,
            IntPtr replyBuffer, int replySize, int timeout)
        {
            // The handle, the event, the APC routine and its context are ignored, and the call
            // always blocks, unlike Windows, which answers asynchronously when an event or APC
            // routine is given; the Tos and the options data of requestOptions are unused too.
            Reply reply = new Reply { Status = (int)IPStatus.TimedOut };
            // The buffer must hold a reply, the data, 8 more bytes for an ICMP error message and an
            // IO_STATUS_BLOCK (two pointers); a smaller one gets no echo.
            if (replySize < Marshal.SizeOf(typeof(Reply)) + requestSize + 8 + 2 * IntPtr.Size)
            {
                reply.Status = BufferTooSmall;
                if (replySize >= Marshal.SizeOf(typeof(Reply)))
                {
                    Marshal.StructureToPtr(reply, replyBuffer, false);
                }
                return 0;
            }
            ushort id = (ushort)Process.GetCurrentProcess().Id, sequence = (ushort)Interlocked.Increment(ref _sequence);
            using (Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Raw, ProtocolType.Icmp))
            {
                socket.Bind(new IPEndPoint(new IPAddress(sourceAddress), 0));
                socket.Ttl = requestOptions.Ttl;
                socket.DontFragment = (requestOptions.Flags & 0x02) != 0;

                byte[] packet = new byte[8 + requestSize];
                packet[0] = EchoRequest;
                packet[4] = (byte)(id >> 8);
                packet[5] = (byte)id;
                packet[6] = (byte)(sequence >> 8);
                packet[7] = (byte)sequence;
                Array.Copy(requestData, 0, packet, 8, requestSize);
                ushort checksum = Checksum(packet, 0, packet.Length);
                packet[2] = (byte)(checksum >> 8);
                packet[3] = (byte)checksum;

                Stopwatch watch = Stopwatch.StartNew();
                socket.SendTo(packet, new IPEndPoint(new IPAddress(destinationAddress), 0));
                byte[] received = new byte[65536];
                while (watch.ElapsedMilliseconds < timeout)
                {
                    int remaining = (int)(timeout - watch.ElapsedMilliseconds);
                    if (!socket.Poll(remaining * 1000, SelectMode.SelectRead))
                    {
                        break;
                    }
                    EndPoint from = new IPEndPoint(IPAddress.Any, 0);
                    int length = socket.ReceiveFrom(received, ref from);
                    int header = (received[0] & 0x0F) * 4;
                    byte type = received[header];
                    // An error message quotes the IP header and the first 8 bytes of the request.
                    int echo = type == EchoReply ? header : header + 8 + (received[header + 8] & 0x0F) * 4;
                    bool ours = length >= echo + 8 && (received[echo + 4] << 8 | received[echo + 5]) == id
                        && (received[echo + 6] << 8 | received[echo + 7]) == sequence;
                    if (!ours || (type != EchoReply && type != DestinationUnreachable && type != TimeExceeded))
                    {
                        continue;
                    }
                    reply.Address = BitConverter.ToUInt32(((IPEndPoint)from).Address.GetAddressBytes(), 0);
                    reply.RoundTripTime = (int)watch.ElapsedMilliseconds;
                    // Every Destination Unreachable message becomes
                    // IPStatus.DestinationUnreachable whatever its code, where Windows reports an
                    // unreachable net, host, protocol or port each with its own status.
                    reply.Status = (int)(type == EchoReply ? IPStatus.Success
                        : type == TimeExceeded ? IPStatus.TtlExpired : IPStatus.DestinationUnreachable);
                    if (type == EchoReply)
                    {
                        reply.DataSize = (short)Math.Min(length - header - 8, requestSize);
                        reply.DataPtr = replyBuffer + Marshal.SizeOf(typeof(Reply));
                        Marshal.Copy(received, header + 8, reply.DataPtr, reply.DataSize);
                    }
                    Marshal.StructureToPtr(reply, replyBuffer, false);
                    return 1;
                }
            }
            Marshal.StructureToPtr(reply, replyBuffer, false);
            return 0;
        }

        private static ushort Checksum(byte[] data, int offset, int length)
        {
            uint sum = 0;
            for (int i = offset; i < offset + length; i += 2)
            {
                sum += (uint)(data[i] << 8 | (i + 1 < offset + length ? data[i + 1] : 0));
            }
            while (sum >> 16 != 0)
            {
                sum = (sum & 0xFFFF) + (sum >> 16);
            }
            return (ushort)~sum;
        }
    }
}
