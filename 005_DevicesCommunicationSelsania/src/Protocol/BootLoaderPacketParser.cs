using System.IO;
using Common;
using Common.Interfaces;
using Devices.Communication.Interfaces.Protocol;
using System;
using System.Text;
using Devices.Communication.Protocol.Message;
using System.Text.RegularExpressions;
using Devices.Communication.Selsania.Protocol.Message;

namespace Devices.Communication.Selsania.Protocol
{
    [IOCBinder(typeof(IMessageParser))]
    public class BootLoaderPacketParser : IMessageParser
    {
        #region Constants

        private static string FORD_BOOT = "*****  FORD FUIL VX.XX ***** ";
        private static string GM_BOOT = "*****    GM FUIL VX.XX ***** ";
        private static string DODGE_BOOT = "***** DODGE FUIL VX.XX ***** ";
        private static string FORD_CORTEX_BOOT = "*****  FORD CRTX VX.XX ***** ";
        private static string GM_CORTEX_BOOT = "*****    GM CRTX VX.XX ***** ";
        private static string DODGE_CORTEX_BOOT = "***** DODGE CRTX VX.XX ***** ";
        private static string HARLEY_CORTEX_BOOT = "*****    HD CRTX VX.XX ***** ";
        private static string NEW_DONGLE_BOOT = "*****    DONGLE VX.XX  ***** ";
        private static string BOOT_READY_MESSAGE = "Ready to receive the S file..";
        private static string PROGRAMMING_COMPLETE = "!!! Programming Complete !!! ";

        #endregion Constants

        #region IMessageParser Implementation

        public long Mode
        {
            get { return 3; }
        }
        
        public int MinimumBytesNeededToInfer
        {
            get { return GM_BOOT.Length; }//assume all are same length
        }

        public ProtocolMessage Parse(Stream device, PartiallyReceivedMessage basis)
        {
            // Length is used as the count of bytes available to this parser.
            int bytesAvailable = (int)device.Length;
            const int packetSize = 29;//0x1D
            if(bytesAvailable < packetSize)
            {
                return null;
            }
            var buffer = new byte[packetSize];
            var bytes = device.Read(buffer, 0, packetSize);
            // Every constant is exactly 29 characters, so whole-string equality needs the buffer
            // to be aligned on the message start.
            var boot = Encoding.UTF8.GetString(buffer);
            if(boot == BOOT_READY_MESSAGE)
            {
                return new BootLoaderReadyMessage();
            }
            if(boot == PROGRAMMING_COMPLETE)
            {
                return new BootLoaderProgrammingCompleteMessage();
            }
            // Versioned banners are recognised only by their "***** " prefix and suffix, so any 29
            // bytes framed this way become a BootLoaderMessage, including makes not listed above.
            if (boot.StartsWith("***** ") && boot.EndsWith("***** "))
            {
                return new BootLoaderMessage(buffer);
            }

            // With fewer than two banner lengths queued, nothing is consumed. The parser waits for
            // more data rather than searching for a misaligned banner.
            if (bytesAvailable < packetSize*2)
            {
                device.Seek(-bytes, SeekOrigin.Current);//rollback so next Parse will have all the bytes available
                return null;
            }
            
            // 58 bytes is two banner lengths, so a banner starting at any offset from 0 to 29 fits
            // whole in this buffer.
            var incompleteResult = new byte[packetSize * 2];//58 bytes
            
            Buffer.BlockCopy(buffer, 0, incompleteResult, 0, packetSize);
            bytes += device.Read(incompleteResult, packetSize, packetSize);

            // Digits become 'X', so a banner such as "V2.50" matches the "VX.XX" templates. ASCII
            // gives one character per byte and only digits change, so each index still lines up
            // with a byte in incompleteResult.
            boot =
                Regex.Replace(
                Encoding.ASCII.GetString(incompleteResult),"[0-9]", "X");
            // The first template in this list found anywhere wins, not the banner nearest the
            // start, so the order of these checks decides which index is used.
            var index = boot.IndexOf(BOOT_READY_MESSAGE);
            if (index == -1)
            {
                index = boot.IndexOf(PROGRAMMING_COMPLETE);
            }
            if (index == -1)
            {
                index = boot.IndexOf(FORD_BOOT);
            }
            if (index == -1)
            {
                index = boot.IndexOf(GM_BOOT);
            }
            if (index == -1)
            {
                index = boot.IndexOf(DODGE_BOOT);
            }
            if (index == -1)
            {
                index = boot.IndexOf(FORD_CORTEX_BOOT);
            }
            if (index == -1)
            {
                index = boot.IndexOf(GM_CORTEX_BOOT);
            }
            if (index == -1)
            {
                index = boot.IndexOf(DODGE_CORTEX_BOOT);
            }
            if (index == -1)
            {
                index = boot.IndexOf(HARLEY_CORTEX_BOOT);
            }
            if (index == -1)
            {
                index = boot.IndexOf(NEW_DONGLE_BOOT);
            }
            if (index != -1)
            {
                // Rewinds to the banner's first byte so the next Parse sees it aligned. Only the
                // bytes before it are returned, as unknown data.
                device.Seek(-(bytes - index), SeekOrigin.Current);//rollback so next Parse will have all the bytes available
                
                var result = new byte[index];
                Buffer.BlockCopy(incompleteResult, 0, result, 0, index);
                return new UnknownMessage(result);
            }

            device.Seek(-(packetSize - 1), SeekOrigin.Current);//rollback so next Parse will have all the bytes available

            // With no banner found, the first (bytes - 28) bytes are reported as unknown. With 58
            // bytes read, that gives a 30-byte message.
            var finalResult = new byte[bytes - packetSize + 1];
            Buffer.BlockCopy(incompleteResult, 0, finalResult, 0, bytes - packetSize + 1);
            return new UnknownMessage(finalResult);
        }
        
        public ProtocolMessage ParseAs(Stream inputStream, Type expectedType)
        {
            throw new NotImplementedException();
        }

        public bool Understood(Stream device)
        {
            if (device.Length >= 5)
            {
                byte[] bytes = new byte[MinimumBytesNeededToInfer];
                var read = device.Read(bytes, 0, MinimumBytesNeededToInfer);
                // Five '*' (0x2A) at the start means a banner is already aligned.
                if (read >= 5 && bytes[0] == 0x2A && bytes[1] == 0x2A && bytes[2] == 0x2A &&
                    bytes[3] == 0x2A && bytes[4] == 0x2A)
                {
                    device.Seek(-read, SeekOrigin.Current);//rollback so next Parse will have all the bytes available
                    return true;
                }
                // The search pattern is 7 characters, so fewer bytes can't contain it.
                if (read >= 5 + 2)//need another 2 to get atleast one of the '*'
                {
                    var boot = Encoding.ASCII.GetString(bytes);
                    var index = boot.IndexOf("***** *");//show the string has sort of jumbled with garbage inbetween
                    if (index != -1)
                    {
                        // index + 6 is the '*' after the first "***** ". For example, a match at 3
                        // leaves the stream 9 bytes ahead of where it started.
                        var goodIndex = index + 5 + 1;//need the first AFTER the *****
                        device.Seek(-read + goodIndex, SeekOrigin.Current);//rollback so next Parse will have all the bytes available
                        return true;
                    }
                }
                device.Seek(-read, SeekOrigin.Current);//rollback so next Parse will have all the bytes available
            }
            return false;
        }

        public ProtocolMessage DropPackets(Stream device)
        {
            return null;
        }

        #endregion IMessageParser Implementation

        public static string GetBootStringForTuner(ushort Tuner_Id)
        {
            // Masking with 0x6F00 ignores bits 15 and 12. For example, 0x6234, 0x7234 and 0xE234
            // all give 0x6200.
            var tunerType = Tuner_Id & 0x6F00;
            // These exact IDs are checked before the ranges below; otherwise they would fall
            // through to FORD_BOOT.
            switch (Tuner_Id)
            {
                case 0x1180:
                case 0x1280:
                case 0x1380:
                    return NEW_DONGLE_BOOT;
            }
            if ((Tuner_Id >= 0x0001 && Tuner_Id <= 0x0004) ||/*Mastertech*/
                (Tuner_Id >= 0x2000 && Tuner_Id <= 0x2FFF) ||/*GM*/
                (Tuner_Id >= 0x9000 && Tuner_Id <= 0x9FFF) ||/*not sure-gm?*/
                tunerType == 0x6200/*2000-2500gm*/)
            {
                // Cortex IDs sit inside the wider GM range, so they must be tested before GM_BOOT
                // is returned.
                if (((Tuner_Id >= 0x2900) && (Tuner_Id <= 0x29FF)) || (Tuner_Id == 0x2840))//lb7 V2.50 bootstatellite,not using lm1 it bricks/lockup(pogle image, oragne led stays lit-maybe serial?)
                {
                    return GM_CORTEX_BOOT;
                }

                if (
                    Tuner_Id == 0x9891 ||
                    Tuner_Id == 0x9892 ||
                    Tuner_Id == 0x9893)
                {
                    return NEW_DONGLE_BOOT;
                }

                return GM_BOOT;
            }

            if (Tuner_Id ==0x0005||/*Rocke-Tune*/
                (Tuner_Id >= 0x3000 && Tuner_Id <= 0x3FFF) ||/*Chiller*/
                tunerType == 0x6300)/*2500-3500*/
            {
                // Same pattern as GM: the Cortex subset is tested before the Dodge default.
                if ((Tuner_Id >= 0x3900 && Tuner_Id <= 0x39FF) ||
                    Tuner_Id == 0x3840)//Dodge
                {
                    return DODGE_CORTEX_BOOT;
                }

                return DODGE_BOOT;
            }

            if ((Tuner_Id >= 0x1900 && Tuner_Id <= 0x19FF) || 
                Tuner_Id == 0x1840 || 
                Tuner_Id == 0x4950)//ford
            {
                return FORD_CORTEX_BOOT;
            }

            if (Tuner_Id == 0x5840)//Harley
            {
                return HARLEY_CORTEX_BOOT;
            }

            if (Tuner_Id == 0x5600 || 
                Tuner_Id == 0x5680)
            {
                return NEW_DONGLE_BOOT;
            }
                        
            // Any ID matching no rule, including 0, is treated as a Ford legacy device.
            return FORD_BOOT;
        }

        //this is for when you're going to upload data and need to figure out the standard upload string.  This works for ESP and all legacy devices, but would never work for Firefly.
        public static bool IsGuiDevice(int tunerId)
        {
            // The cast keeps only the low 16 bits, so 0x11180 is treated as 0x1180.
            return GetBootStringForTuner((ushort) tunerId) == NEW_DONGLE_BOOT;
        }
    }
}
