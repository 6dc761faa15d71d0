/*
 * Exercises frame packing, stream unpacking, settings round trips and acknowledgement text, each
 * test on a fresh stream. The hex literals show the frame layout: head A1, then command, id and
 * length. A header checksum follows, the low byte of the sum of those four bytes. Data and a data
 * checksum come after it only when the length is nonzero.
 */
using System;
using Xunit;

namespace gimbal {
    public class dataStreamClassTests {
        private readonly dataStreamClass stream = new dataStreamClass();

        private void receive(string hex) {
            stream.receiveBuffer.AddRange(Convert.FromHexString(hex.Replace(" ", "")));
        }

        // pack
        [Fact]
        public void packBuildsHeaderAndDataChecksums() {
            stream.cmdStreamPack(dataStreamClass.CMD_connect, dataStreamClass.id, 0, stream.sendValidData);
            // A1+10+01+00 = B2; a zero length adds no data checksum.
            Assert.Equal(Convert.FromHexString("A1100100B2"), stream.sendBuffer.ToArray());

            stream.cmdStreamPack(dataStreamClass.CMD_saveSetting, dataStreamClass.id, 2, new byte[] { 0x01, 0x02 });
            // The header sums to BA; data 01+02 gives the data checksum 03.
            Assert.Equal(Convert.FromHexString("A1160102BA010203"), stream.sendBuffer.ToArray());
        }

        // unpack
        [Fact]
        public void unpackTakesOneFrameACallAndKeepsAnIncompleteOne() {
            // A 5-byte connect frame, a 10-byte readSetting frame with four data bytes, then the
            // first 6 bytes of a cut-off frame.
            receive("A1 10 01 00 B2 A1 14 01 04 BA 78 56 AA 55 CD A1 14 01 04 BA 78");

            stream.receiveStreamUnpack();
            Assert.True(stream.receiveSuccess);
            Assert.Equal(dataStreamClass.CMD_connect, stream.receiveCmd);
            Assert.Equal(0, stream.receiveCmdDataSize);
            Assert.Equal(16, stream.receiveBuffer.Count);

            stream.receiveStreamUnpack();
            Assert.True(stream.receiveSuccess);
            Assert.Equal(dataStreamClass.CMD_readSetting, stream.receiveCmd);
            // 78+56+AA+55 = 0x1CD, so the checksum byte is CD.
            Assert.Equal(Convert.FromHexString("7856AA55"), stream.receiveCmdData[..stream.receiveCmdDataSize]);
            Assert.Equal(6, stream.receiveBuffer.Count);

            stream.receiveStreamUnpack();
            Assert.False(stream.receiveSuccess);
            // The incomplete tail is kept to wait for more bytes rather than dropped.
            Assert.Equal(6, stream.receiveBuffer.Count);
        }

        /// <summary>
        /// Each bad start must be skipped within the same call so that the disconnect frame after
        /// it is found. The id 33 case has a correct checksum (D2), so only its id rejects it.
        /// </summary>
        [Theory]
        [InlineData("00")]                   // junk before the head
        [InlineData("A1 10 00 00 B1")]       // id 0
        [InlineData("A1 10 21 00 D2")]       // id 33
        [InlineData("A1 10 01 00 B3")]       // bad header checksum
        [InlineData("A1 16 01 01 B9 05 06")] // bad data checksum
        public void unpackSkipsABadStartAndResyncs(string bad) {
            receive(bad + " A1 12 01 00 B4");

            stream.receiveStreamUnpack();
            Assert.True(stream.receiveSuccess);
            Assert.Equal(dataStreamClass.CMD_disconnect, stream.receiveCmd);
            Assert.Empty(stream.receiveBuffer);
        }

        // settings
        [Fact]
        public void settingRoundTripsThroughAFrame() {
            setting_t setting = new setting_t();
            setting.savedFlag = dataStreamClass.savedFlag;
            stream.cmdStreamPack(dataStreamClass.CMD_saveSetting, dataStreamClass.id, stream.setting_GetSize(), dataStreamClass.StructToBytes(setting));
            stream.receiveBuffer.AddRange(stream.sendBuffer);

            stream.receiveStreamUnpack();
            setting_t received = (setting_t)stream.structUpdate(typeof(setting_t), stream.setting_GetSize());
            Assert.Equal(dataStreamClass.savedFlag, received.savedFlag);

            // Two data bytes with checksum CE (78+56); asking structUpdate for 2 bytes yields null
            // here.
            receive("A1 14 01 02 B8 78 56 CE");
            stream.receiveStreamUnpack();
            Assert.Null(stream.structUpdate(typeof(setting_t), 2));
        }

        // ack
        [Fact]
        public void ackTellsWhetherTheLastFrameAnsweredTheSentCmd() {
            stream.sendCmd = dataStreamClass.CMD_saveSetting;
            // A zero-length frame whose command equals sendCmd counts as success.
            receive("A1 16 01 00 B8");
            stream.receiveStreamUnpack();
            stream.getReceiveAckText();
            Assert.True(stream.sendSuccess);
            Assert.Equal("Save setting success!", stream.ackText);

            // No new frame is read: the same received frame, judged against a different sent
            // command, fails.
            stream.sendCmd = dataStreamClass.CMD_connect;
            stream.getReceiveAckText();
            Assert.False(stream.sendSuccess);
            Assert.Equal("Connect failed!", stream.ackText);

            stream.sendCmd = 0x99;
            stream.getReceiveAckText();
            Assert.Equal("", stream.ackText);
        }
    }
}
