using System;
using System.Runtime.InteropServices;

namespace gimbal {
    // settings block: answered to CMD_readSetting and sent with CMD_saveSetting
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct setting_t {
        public UInt32 savedFlag;
    }
}
