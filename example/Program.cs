/*
 * Packs one frame from the hex command byte given as the first argument and prints it as spaced
 * hex. It then loads whitespace-separated hex bytes from standard input and unpacks frames until a
 * call finds none, printing each frame with its acknowledgement text. sendCmd is set before
 * packing so that each acknowledgement is judged against this command.
 */
using System;
using gimbal;

// Packs the command given in hex, prints the frame to send, then unpacks the answer read as hex from standard input.
dataStreamClass stream = new dataStreamClass();
byte cmd = Convert.ToByte(args[0], 16);
byte length = 0;

stream.sendCmd = cmd;
// Only the save command carries data: the settings block, whose byte size becomes the frame
// length.
if (cmd == dataStreamClass.CMD_saveSetting) {
    setting_t setting = new setting_t();
    setting.savedFlag = dataStreamClass.savedFlag;
    length = stream.setting_GetSize();
    dataStreamClass.StructToBytes(setting).CopyTo(stream.sendValidData, 0);
}
stream.cmdStreamPack(cmd, dataStreamClass.id, length, stream.sendValidData);
Console.WriteLine("send: " + hexText(stream.sendBuffer.ToArray()));

foreach (string hex in Console.In.ReadToEnd().Split((char[])null, StringSplitOptions.RemoveEmptyEntries)) {
    stream.receiveBuffer.Add(Convert.ToByte(hex, 16));
}
// Stops at the first call that yields no frame; trailing incomplete bytes stay buffered and are
// counted below.
for (stream.receiveStreamUnpack(); stream.receiveSuccess; stream.receiveStreamUnpack()) {
    stream.getReceiveAckText();
    string line = "frame: cmd " + stream.receiveCmd.ToString("X2") + " id " + stream.receiveId + " data " + hexText(stream.receiveCmdData[..stream.receiveCmdDataSize]);
    if (stream.receiveCmd == dataStreamClass.CMD_readSetting) {
        setting_t setting = (setting_t)stream.structUpdate(typeof(setting_t), stream.setting_GetSize());
        line += " savedFlag " + setting.savedFlag.ToString("X");
    }
    Console.WriteLine(line + " " + stream.ackText);
}
Console.WriteLine(stream.receiveBuffer.Count + " bytes left");

static string hexText(byte[] bytes) {
    return BitConverter.ToString(bytes).Replace("-", " ");
}
