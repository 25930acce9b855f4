/*
 * Helpers for Bluetooth LE payloads and signal readings. Packetize splits a UTF-8 string into
 * fixed 20-byte chunks spread over a given number of packets, and Stringize decodes a received
 * buffer back to text, cut at its first NUL. Two mappers turn a dBm reading into a signal-strength
 * level, with separate Bluetooth and Wi-Fi thresholds. The methods keep no state.
 */
using ApiService.Utility;
using System;
using System.Collections.Generic;
using System.Text;

namespace ZALRAVEL.Functions
{
    public class BleUtility
    {
        const int MAX_ENDIAN_INDIFERENT = 20;

        public static List<byte[]> Packetize(string payload, int maxLength, int packetsCount)
        {
            byte[] bytes;
            if (string.IsNullOrEmpty(payload))
                bytes = new byte[0];
            else
                bytes = Encoding.UTF8.GetBytes(payload);

            if (bytes.Length > maxLength)
                throw new Exception("Eccesive length for " + bytes.Length + "-length payload, max " + maxLength + " bytes");

            // Both limits apply: the payload must fit maxLength and the packet capacity, e.g.
            // packetsCount 2 allows 40 bytes, so a 41-byte payload throws even if maxLength is
            // larger.
            if (bytes.Length > packetsCount * MAX_ENDIAN_INDIFERENT)
                throw new Exception("Can't fit " + bytes.Length + "-length payload into max " + (packetsCount * MAX_ENDIAN_INDIFERENT) + " bytes");

            // start with the right available packets count
            List<List<byte>> bytesDumb = new List<List<byte>>();
            for (int p = 0; p < packetsCount; ++p)
                bytesDumb.Add(new List<byte>());

            // Starts at -1 so the first byte (i = 0) moves it to packet 0, and bytes 20 to 39 then
            // go to packet 1; a 25-byte payload over 2 packets gives 20 and 5 bytes.
            int currentPacket = -1;

            for (int i = 0; i < bytes.Length; ++i)
            {
                if ((i % MAX_ENDIAN_INDIFERENT) == 0)  // hardocded MTU
                    ++currentPacket;

                bytesDumb[currentPacket].Add(bytes[i]);
            }

            // Every packet is returned, including unused ones as empty arrays; an empty payload
            // yields packetsCount empty arrays.
            List<byte[]> ret = new List<byte[]>();
            foreach (var bytesBlock in bytesDumb)
                ret.Add(bytesBlock.ToArray());

            return ret;
        }

        public static string Stringize(byte[] payload, int index, int count)
        {
            if (payload == null || payload.Length == 0)
                return "";
            else
            {
                var utf8 = Encoding.UTF8.GetString(payload, index, count);
                // since IOS will return full-length 02 SSID buffer padded with 00s
                int eos = utf8.IndexOf('\0');
                if (eos > -1 && eos < utf8.Length)
                {
                    if (eos == 0)
                        return "";
                    else
                        utf8 = utf8.Substring(0, eos);
                }

                return utf8;
            }
        }

        /*
        -70dBm >= Excellent
        -80dBm >= Good
        -90dBm >= Fair
        -90dbm < Weak     
        */

        // bluetooth values
        public static ZALRAVEL.Interfaces.e_SignalRangeStrength BleSignalStrength(int dBm)
        {
            if (dBm >= -70)
                return ZALRAVEL.Interfaces.e_SignalRangeStrength.Excellent;
            else if (dBm >= -80)
                return ZALRAVEL.Interfaces.e_SignalRangeStrength.Good;
            else if (dBm >= -90)
                return ZALRAVEL.Interfaces.e_SignalRangeStrength.Fair;
            else
                return ZALRAVEL.Interfaces.e_SignalRangeStrength.Weak;
        }


        // wifi values
        public static ZALRAVEL.Interfaces.e_SignalRangeStrength WifiSignalStrength(int dBm)
        {
            // Wi-Fi has no Fair band: -60 dBm is Good, while -71 dBm already counts as Weak.
            if (dBm >= -50)
                return ZALRAVEL.Interfaces.e_SignalRangeStrength.Excellent;
            else if (dBm >= -70)
                return ZALRAVEL.Interfaces.e_SignalRangeStrength.Good;
            else
                return ZALRAVEL.Interfaces.e_SignalRangeStrength.Weak;
        }
    }
}
