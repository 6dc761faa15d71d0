/*
 * Builds and parses the byte frames exchanged with the device, and converts frame payloads to and
 * from marshalled structs. A frame is a five-byte header (head byte 0xA1, command, id, payload
 * length, and a byte-wrapping sum of those four). When the length is nonzero, the payload follows,
 * then a one-byte sum of the payload alone. cmdStreamPack fills sendBuffer for sending. Each
 * receiveStreamUnpack call takes at most one valid frame out of receiveBuffer into the receive
 * fields. getReceiveAckText and structUpdate read those fields, so they are meant to run after an
 * unpack.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace gimbal {
    public class dataStreamClass {
        // package header
        public const byte CMD_HEAD = 0xA1;

        // id
        public const byte id = 0x01;
        public const UInt32 savedFlag = 0x55AA5678;

        // command
        public const byte CMD_connect = 0x10;
        public const byte CMD_disconnect = 0x12;
        public const byte CMD_readSetting = 0x14;
        public const byte CMD_saveSetting = 0x16;
        public const byte CMD_resetSetting = 0x18;
        public const byte CMD_readInfo = 0x1A;
        public const byte CMD_beginIap = 0xBB;

        // version
        public UInt16 hardwareVersion;
        public UInt16 firmwareVersion;

        public byte[] productName = new byte[32];
        /// <summary>
        /// Only entries 0 to 3 are set, in the constructor; every other entry stays null.
        /// </summary>
        public readonly string[] productNameArray = new string[256];

        // send
        private readonly byte CMD_LEAST_FRAME_SIZE = 5;
        public UInt16 sendCmd;
        public string ackText = "";
        public bool sendSuccess;
        public List<byte> sendBuffer = new List<byte>(1024);
        public byte[] sendValidData = new byte[255];

        // receive
        public List<byte> receiveBuffer = new List<byte>(1024 * 1024);
        public byte receiveCmd;
        public byte receiveId = 0x01;
        public byte receiveCmdDataSize;
        /// <summary>
        /// 255 bytes fits any payload, since the length field is one byte; bytes past
        /// receiveCmdDataSize keep whatever an earlier frame left there.
        /// </summary>
        public byte[] receiveCmdData = new byte[255];
        public bool receiveSuccess;

        // others
        public string[] cmdConnectErrorText = new string[10];

        public dataStreamClass() {
            productNameArray[0] = "SUMMIT120-ME";
            productNameArray[1] = "SUMMIT120";
            productNameArray[2] = "SUMMIT100-LITE";
            productNameArray[3] = "SUMMIT120HV";

            // Index 0 and indices 4 to 9 stay null; only 1 to 3 hold messages.
            cmdConnectErrorText[1] = "Connect error!\n\nRead product information failed!";
            cmdConnectErrorText[2] = "Connect error!\n\nRead setting failed!";
            cmdConnectErrorText[3] = "Connect error!\n\nConnect failed!";
        }

        /// <summary>
        /// Scans receiveBuffer for the first frame whose header and payload both check out, and
        /// consumes only that frame and any junk bytes before it.
        /// </summary>
        public void receiveStreamUnpack() {
            byte length = 0;
            byte checkSum = 0;

            // Reset first so a call that finds no frame leaves receiveSuccess false and cmd, id
            // and size at zero.
            this.receiveCmd = 0x00;
            this.receiveId = 0x00;
            this.receiveCmdDataSize = 0x00;
            this.receiveSuccess = false;

            while (receiveBuffer.Count >= CMD_LEAST_FRAME_SIZE) {
                // Any byte that fails a check is dropped one at a time, so the scan resynchronises
                // on the next 0xA1.
                if (receiveBuffer[0] == CMD_HEAD) {
                    // The id byte must be 1 to 32; any other value marks the head byte as noise.
                    if ((receiveBuffer[2] > 0x00) &&
                        (receiveBuffer[2] <= 32)) {
                        checkSum = 0;
                        // Header checksum is the wrapping byte sum of bytes 0 to 3, e.g. A1 10 01
                        // 00 gives 0xB2, which must equal byte 4.
                        for (int i = 0; i < CMD_LEAST_FRAME_SIZE - 1; i++) {
                            checkSum += receiveBuffer[i];
                        }

                        if (checkSum == receiveBuffer[4]) {
                            checkSum = 0;
                            length = receiveBuffer[3];
                            if (length > 0x00) {
                                // For example, length 4 needs 5 + 4 + 1 = 10 bytes. A valid header
                                // with an incomplete payload stops the scan and leaves the bytes
                                // buffered for a later call.
                                if (receiveBuffer.Count < (CMD_LEAST_FRAME_SIZE + length + 1)) {
                                    break;
                                }

                                for (int i = 0; i < length; i++) {
                                    checkSum += receiveBuffer[i + CMD_LEAST_FRAME_SIZE];
                                }

                                // The payload checksum sums only the payload bytes, not the
                                // header.
                                if (checkSum == receiveBuffer[CMD_LEAST_FRAME_SIZE + length]) {
                                    this.receiveCmd = receiveBuffer[1];
                                    this.receiveId = receiveBuffer[2];
                                    this.receiveCmdDataSize = receiveBuffer[3];
                                    this.receiveBuffer.CopyTo(CMD_LEAST_FRAME_SIZE, this.receiveCmdData, 0, length);
                                    receiveBuffer.RemoveRange(0, CMD_LEAST_FRAME_SIZE + length + 1);
                                    this.receiveSuccess = true;
                                    // Returns after one frame; any further frames stay in
                                    // receiveBuffer for the next call.
                                    return;

                                } else {
                                    // Only the head byte is dropped, so a genuine frame starting
                                    // inside the rejected bytes can still be found.
                                    receiveBuffer.RemoveRange(0, 1);
                                }

                            } else {

                                // A zero-length frame is just the five header bytes, with no
                                // payload checksum.
                                this.receiveCmd = receiveBuffer[1];
                                this.receiveId = receiveBuffer[2];
                                this.receiveCmdDataSize = receiveBuffer[3];
                                receiveBuffer.RemoveRange(0, CMD_LEAST_FRAME_SIZE);
                                this.receiveSuccess = true;
                                return;
                            }

                        } else {
                            receiveBuffer.RemoveRange(0, 1);
                        }
                    } else {
                        receiveBuffer.RemoveRange(0, 1);
                    }
                } else {
                    receiveBuffer.RemoveAt(0);
                }
            }
        }

        /// <summary>
        /// Copies the current payload into a zero-filled buffer of the given size, so bytes past
        /// the payload read as zero. Yields null when size is smaller than the type's marshalled
        /// size.
        /// </summary>
        public object structUpdate(Type strType, int size) {

            byte[] buffer = new byte[size];

            for (int i = 0; i < receiveCmdDataSize; i++) {
                buffer[i] = receiveCmdData[i];
            }

            return BytesToStruct(buffer, strType);
        }

        /// <summary>
        /// Sets sendSuccess when the last unpacked frame answers sendCmd with the same cmd, and
        /// ackText to the sent command's name and " success!" or " failed!"; "" for an unknown cmd.
        /// </summary>
        public void getReceiveAckText() {
            string cmdText;

            // Set before the switch, so an unknown command still updates sendSuccess while ackText
            // becomes empty.
            sendSuccess = receiveSuccess && (receiveCmd == sendCmd);
            switch (sendCmd) {
                case CMD_connect: cmdText = "Connect"; break;
                case CMD_disconnect: cmdText = "Disconnect"; break;
                case CMD_readSetting: cmdText = "Read setting"; break;
                case CMD_saveSetting: cmdText = "Save setting"; break;
                case CMD_resetSetting: cmdText = "Reset setting"; break;
                case CMD_readInfo: cmdText = "Read product information"; break;
                case CMD_beginIap: cmdText = "Begin IAP"; break;
                default: ackText = ""; return;
            }
            ackText = cmdText + (sendSuccess ? " success!" : " failed!");
        }

        /// <summary>
        /// Rebuilds sendBuffer as one frame in the same layout receiveStreamUnpack parses; data
        /// must hold at least dataLength bytes.
        /// </summary>
        public void cmdStreamPack(byte cmd, byte id, byte dataLength, byte[] data) {
            byte i = 0;
            byte checkSum = 0;

            sendBuffer.Clear();

            sendBuffer.Add(CMD_HEAD);
            sendBuffer.Add(cmd);
            sendBuffer.Add(id);
            sendBuffer.Add(dataLength);
            // The cast keeps the sum modulo 256, e.g. A1+10+01+00 gives 0xB2.
            checkSum = (byte)(sendBuffer[0] + sendBuffer[1] + sendBuffer[2] + sendBuffer[3]);
            sendBuffer.Add(checkSum);

            checkSum = 0;
            // Zero-length frames end after the header, with no payload checksum, matching the
            // unpack side.
            if (dataLength != 0) {
                for (i = 0; i < dataLength; i++) {
                    sendBuffer.Add(data[i]);
                    // Sums each payload byte just added, read back at offset 5 onward; the header
                    // is not included.
                    checkSum += sendBuffer[i + CMD_LEAST_FRAME_SIZE];
                }
                sendBuffer.Add(checkSum);
            }
        }

        // command - setting_t get size
        public byte setting_GetSize() {
            setting_t tmp = new setting_t();
            // The byte cast keeps only the low 8 bits of the marshalled size, matching the
            // one-byte length field.
            return (byte)Marshal.SizeOf(tmp);
        }

        /// <summary>
        /// Marshals the struct into temporary unmanaged memory, copies that block out as bytes,
        /// then frees it.
        /// </summary>
        public static byte[] StructToBytes(object structObj) // struct -> byte
        {
            int size = Marshal.SizeOf(structObj);
            byte[] bytes = new byte[size];

            IntPtr structPtr = Marshal.AllocHGlobal(size);
            // false because the freshly allocated block holds no earlier structure to release.
            Marshal.StructureToPtr(structObj, structPtr, false);
            Marshal.Copy(structPtr, bytes, 0, size);

            Marshal.FreeHGlobal(structPtr);
            return bytes;
        }

        public static object BytesToStruct(byte[] bytes, Type strType) // byte -> struct
        {
            int size = Marshal.SizeOf(strType);
            // Too few bytes gives null; bytes beyond the struct's size are ignored.
            if (size > bytes.Length)
            {
                return null;
            }

            IntPtr structPtr = Marshal.AllocHGlobal(size);
            Marshal.Copy(bytes, 0, structPtr, size);

            object obj = Marshal.PtrToStructure(structPtr, strType);

            Marshal.FreeHGlobal(structPtr);
            return obj;
        }
    }
}
