/*
 * Checks PingHelper.Send on loopback: the reply echoes the data that was sent, with Success
 * status, a NativeCode of 1 and no exception, and a null source still succeeds. A null, IPv6 or
 * Any destination throws ArgumentException.
 */
using System;
using System.Net;
using System.Net.NetworkInformation;
using BrinoZo;
using PingReply = BrinoZo.PingReply;
using Xunit;

namespace NetworkSvc.Tests
{
    [Collection(Host.Name)]
    public class PingTests
    {
        [Fact]
        public void APingFromLoopbackToLoopbackEchoesItsData()
        {
            byte[] data = { 1, 2, 3, 4, 5 };
            // The PingOptions give a TTL of 64 with don't-fragment set.
            PingReply reply = PingHelper.Send(IPAddress.Loopback, IPAddress.Loopback, 2000, data, new PingOptions(64, true));
            Assert.Equal(IPStatus.Success, reply.Status);
            Assert.Equal(1u, reply.NativeCode);
            Assert.Equal(IPAddress.Loopback, reply.IpAddress);
            Assert.Equal(data, reply.Buffer);
            Assert.Null(reply.Exception);
            Assert.Equal(IPStatus.Success, PingHelper.Send(null, IPAddress.Loopback).Status);
        }

        [Fact]
        public void OnlyAnIPv4DestinationOtherThanAnyIsPinged()
        {
            Assert.Throws<ArgumentException>(() => PingHelper.Send(IPAddress.Loopback, null));
            Assert.Throws<ArgumentException>(() => PingHelper.Send(null, IPAddress.IPv6Loopback));
            Assert.Throws<ArgumentException>(() => PingHelper.Send(null, IPAddress.Any));
        }
    }
}
