namespace Zalbevan.Tests.KeyboardLayouts
{
    using System;

    using Xunit;

    /// <summary>
    /// VirtualKeyCodesConverter over the checked-in tables (the tool's output for the layout site's
    /// layouts). Here, as on a Mac, the converter takes Mac key codes.
    /// </summary>
    public class VirtualKeyCodesConverterTests
    {
        // kVK_ANSI_A, kVK_ANSI_Y and kVK_ANSI_Z: the keys at scan codes 0x1E, 0x15 and 0x2C
        private const UInt32 KeyCodeA = 0x00;
        private const UInt32 KeyCodeY = 0x10;
        private const UInt32 KeyCodeZ = 0x06;

        [Fact]
        public void ConvertsKeyCodesToVirtualKeyCodesOfTheMacLayout()
        {
            Assert.True(VirtualKeyCodesConverter.TryConvertMacLayoutIdToWinLayoutId("US", out var us));
            Assert.Equal(0x409, us);
            Assert.True(VirtualKeyCodesConverter.TryConvertScanCodeToVirtualKeyCode(KeyCodeA, us, out var virtualKeyCode));
            Assert.Equal(VirtualKeyCode.A, virtualKeyCode);
            Assert.True(VirtualKeyCodesConverter.TryConvertScanCodeToVirtualKeyCode(KeyCodeY, us, out virtualKeyCode));
            Assert.Equal(VirtualKeyCode.Y, virtualKeyCode);

            // The German layout swaps Y and Z.
            Assert.True(VirtualKeyCodesConverter.TryConvertMacLayoutIdToWinLayoutId("German", out var german));
            Assert.True(VirtualKeyCodesConverter.TryConvertScanCodeToVirtualKeyCode(KeyCodeY, german, out virtualKeyCode));
            Assert.Equal(VirtualKeyCode.Z, virtualKeyCode);
            Assert.True(VirtualKeyCodesConverter.TryConvertVirtualKeyCodeToScanCode(VirtualKeyCode.Y, german, out var keyCode));
            Assert.Equal(KeyCodeZ, keyCode);
        }

        [Fact]
        public void UnknownLayoutsFallBackToUsAndKeysWithoutScanCodeFail()
        {
            // A Mac layout without mapping answers 0, which gets the US table.
            Assert.False(VirtualKeyCodesConverter.TryConvertMacLayoutIdToWinLayoutId("Dvorak", out var layoutId));
            Assert.True(VirtualKeyCodesConverter.TryConvertScanCodeToVirtualKeyCode(KeyCodeZ, layoutId, out var virtualKeyCode));
            Assert.Equal(VirtualKeyCode.Z, virtualKeyCode);

            // VK_SEPARATOR has no key on these layouts.
            Assert.False(VirtualKeyCodesConverter.TryConvertVirtualKeyCodeToScanCode(VirtualKeyCode.SEPARATOR, 0x409, out _));
            Assert.False(VirtualKeyCodesConverter.TryConvertVirtualKeyCodeToScanCode(VirtualKeyCode.Function, 0x409, out _));
        }
    }
}
