/*
 * Checks that LidStatus.OnPowerBroadcast reports only a lid-switch change with data 0. It builds
 * the setting structure in unmanaged memory and varies the wParam, the GUID and the data in turn.
 */
using System;
using System.Runtime.InteropServices;
using NativeHelpers;
using Xunit;

namespace WinDocker.Tests
{
    public class LidStatusTests
    {
        private const int PBT_POWERSETTINGCHANGE = 0x8013;
        private static readonly Guid LidSwitch = new Guid("BA3E0F4D-B817-4094-A2D1-D56379E6A0F3");

        // A POWERBROADCAST_SETTING as Windows hands it in lParam: the setting's GUID, the data's
        // length and a DWORD of data.
        private static bool Broadcast(int wParam, Guid setting, int data)
        {
            // 24 bytes: 16 for the GUID, then the DWORDs at offsets 16 and 20 that the Pack 4
            // struct reads.
            IntPtr lParam = Marshal.AllocHGlobal(24);
            try
            {
                Marshal.Copy(setting.ToByteArray(), 0, lParam, 16);
                Marshal.WriteInt32(lParam, 16, 4);
                Marshal.WriteInt32(lParam, 20, data);
                return new LidStatus().OnPowerBroadcast(new IntPtr(wParam), lParam);
            }
            finally
            {
                Marshal.FreeHGlobal(lParam);
            }
        }

        [Fact]
        public void OnlyTheLidClosingIsReported()
        {
            Assert.True(Broadcast(PBT_POWERSETTINGCHANGE, LidSwitch, 0));
            Assert.False(Broadcast(PBT_POWERSETTINGCHANGE, LidSwitch, 1));
            // A new random GUID is not the lid switch, so data 0 is ignored.
            Assert.False(Broadcast(PBT_POWERSETTINGCHANGE, Guid.NewGuid(), 0));
            // A wParam other than the power-setting change is rejected before lParam is read.
            Assert.False(Broadcast(0x000A, LidSwitch, 0));
        }
    }
}
