/*
 * Plain container for IPv4 settings: DHCP flag, address, mask, gateway, MAC and DNS servers stored
 * as unsigned integers.
 */
using System;
using System.Collections.Generic;
using BrinoZo;

namespace ServiceOS.NetworkSvc
{
    public class IPV4ConfigurationMapper
    {
        public bool DHCP { get; set; }
        public uint IP { get; set; }
        public uint Mask { get; set; }
        public uint Gateway { get; set; }
        public UInt64 MacAddress { get; set; }
        public List<uint> DNSs { get; set; }
    }
}
