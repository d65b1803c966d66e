using System.Text;
using ObvoLia.App.Services;
using Xunit;

namespace ObvoLia.Tests.App;

public class CpuTempSourceTests
{
    // A HWiNFO SENS_SM2 block: "HWiS", then the first-record offset, record size and count at bytes 32/36/40.
    private static byte[] Block(int size, params (int Type, string Label, double Value)[] recs)
    {
        const int off = 44;
        var b = new byte[off + size * recs.Length];
        Encoding.ASCII.GetBytes("HWiS").CopyTo(b, 0);
        BitConverter.GetBytes(off).CopyTo(b, 32);
        BitConverter.GetBytes(size).CopyTo(b, 36);
        BitConverter.GetBytes(recs.Length).CopyTo(b, 40);
        for (int i = 0; i < recs.Length; i++)
        {
            int rec = off + i * size;
            BitConverter.GetBytes(recs[i].Type).CopyTo(b, rec);
            Encoding.ASCII.GetBytes(recs[i].Label).CopyTo(b, rec + CpuTempSource.LabelOffset);
            if (size >= CpuTempSource.ValueOffset + 8)
                BitConverter.GetBytes(recs[i].Value).CopyTo(b, rec + CpuTempSource.ValueOffset);
        }
        return b;
    }

    [Fact]
    public void ParseHwInfo_takes_the_package_temperature_by_label_rank()
    {
        // The package label outranks Core Max; a non-temperature record with the same label is ignored.
        Assert.Equal(61.5, CpuTempSource.ParseHwInfo(Block(300, (2, "CPU Package", 5), (1, "Core Max", 70), (1, "CPU Package", 61.5))));
        // A bogus package reading (outside 0..125) falls through to the next label.
        Assert.Equal(70, CpuTempSource.ParseHwInfo(Block(292, (1, "CPU Package", 0), (1, "Core Max", 70))));
        // No known label, a record too small for the value, or a wrong signature: no reading.
        Assert.Null(CpuTempSource.ParseHwInfo(Block(300, (1, "GPU Hot Spot", 80))));
        Assert.Null(CpuTempSource.ParseHwInfo(Block(200, (1, "CPU Package", 60))));
        var wrong = Block(300, (1, "CPU Package", 60));
        wrong[0] = (byte)'X';
        Assert.Null(CpuTempSource.ParseHwInfo(wrong));
    }
}
