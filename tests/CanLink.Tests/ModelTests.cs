/*
 * Checks that message models and vendor message structs copy, pad and flag their data as expected,
 * and that repeated channel indices are refused.
 */
using CanLink.Core;
using CanLink.Devices.GuangCheng;
using CanLink.Devices.Toomoss;

namespace CanLink.Tests;

public class ModelTests
{
    [Fact]
    public void CanMessageModel_Create_CopiesDataLenBytesAndGivesHex()
    {
        byte[] source = [0x01, 0xAB, 0x03];
        var model = CanMessageModel.Create(0x123, source, 2, isExtended: true);
        // Changing the source after Create must not change the model, so only the first DataLen
        // bytes (01, AB) are copied into it.
        source[0] = 0xFF;

        Assert.Equal([0x01, 0xAB], model.Data);
        Assert.Equal("01AB", model.DataMessage);
        Assert.Equal((byte)2, model.DataLen);
        Assert.True(model.IsExtended);
    }

    [Fact]
    public void VendorMessageCreate_FillsMessage_ShortDataThrowsOnlyForToomoss()
    {
        // The three copied bytes are zero-padded to eight, and ExternFlag is expected to be 1 even
        // though no flag is passed.
        var toomoss = TCanMsg.Create(0x1ABCDEF, [1, 2, 3, 4], 3);
        Assert.Equal(0x1ABCDEFu, toomoss.ID);
        Assert.Equal([1, 2, 3, 0, 0, 0, 0, 0], toomoss.Data);
        Assert.Equal((byte)3, toomoss.DataLen);
        Assert.Equal((byte)1, toomoss.ExternFlag);
        // Two bytes with DataLen 3 must throw for Toomoss, while GuangCheng below accepts two
        // bytes with DataLen 5 and zero-pads.
        Assert.ThrowsAny<ArgumentException>(() => TCanMsg.Create(1, [1, 2], 3));

        var guangCheng = GCanMsg.Create(0x7FF, [9, 8], 5, isExternFlag: false);
        Assert.Equal(0x7FFu, guangCheng.ID);
        Assert.Equal([9, 8, 0, 0, 0, 0, 0, 0], guangCheng.Data);
        Assert.Equal((byte)5, guangCheng.DataLen);
        Assert.Equal((byte)0, guangCheng.ExternFlag);
    }

    [Fact]
    public void ValidateUniqueIndices_RefusesTwoConfigsWithOneIndex()
    {
        CanChannelConfig.ValidateUniqueIndices([new() { Index = 0 }, new() { Index = 1 }]);

        var ex = Assert.Throws<ArgumentException>(() =>
            CanChannelConfig.ValidateUniqueIndices([new() { Index = 1 }, new() { Index = 1 }], "configs"));
        // The exception's ParamName must be the name the caller passed in.
        Assert.Equal("configs", ex.ParamName);
    }
}
