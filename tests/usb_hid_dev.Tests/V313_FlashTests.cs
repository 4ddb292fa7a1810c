using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using usb_hid_dev;
using Xunit;

// V313_Flash keeps its state in statics, so its tests stay in one class and run one at a time,
// against the board that stubs/hid_stub.c plays.
public class V313_FlashTests
{
    [DllImport("libc")]
    private static extern int setenv(string name, string value, int overwrite);

    [DllImport("libc")]
    private static extern int unsetenv(string name);

    [Fact]
    public void Init_ReturnsTheBoardsVersion()
    {
        Assert.Equal("V313 stand-in 1.0", new V313_Flash().Init());
    }

    [Fact]
    public void Init_WithNoBoard_ReturnsEmpty()
    {
        setenv("V313_UNPLUGGED", "1", 1);
        try
        {
            Assert.Equal("", new V313_Flash().Init());
        }
        finally
        {
            unsetenv("V313_UNPLUGGED");
        }
    }

    [Fact]
    public void WriteThenRead_OnTheCallingThread()
    {
        V313_Flash flash = new V313_Flash();
        flash.Init();
        // 600 bytes go as blocks of 264, 264 and 72; 57 bytes make a 63-byte frame, which ends
        // with an empty chunk.
        byte[] data = RandomBytes(600);
        byte[] short_data = RandomBytes(57);
        Write(flash, 0x1000, data);
        Write(flash, 0x2000, short_data);
        // The write thread ends once it is done, so it keeps no process alive.
        Thread write_thread = (Thread)typeof(V313_Flash).GetField("m_t1_Write", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        Assert.True(write_thread.Join(5000));

        Assert.Equal(data, Read(flash, 0x1000, 600));
        Assert.Equal(short_data, Read(flash, 0x2000, 57));
    }

    [Fact]
    public void WriteThenReadTwice_OnTheReadThread()
    {
        V313_Flash flash = new V313_Flash();
        flash.Init();
        byte[] data = RandomBytes(100 * 1024 + 100);
        Write(flash, 0x10000, data);

        Assert.Equal(data, Read(flash, 0x10000, (uint)data.Length));
        Assert.Equal(data, Read(flash, 0x10000, (uint)data.Length));
    }

    [Fact]
    public void Read_WhenTheBoardIsUnplugged_ReturnsNull()
    {
        V313_Flash flash = new V313_Flash();
        flash.Init();
        setenv("V313_UNPLUGGED", "1", 1);
        try
        {
            Assert.Null(Read(flash, 0, 600));
            Assert.Null(Read(flash, 0, 100 * 1024));
        }
        finally
        {
            unsetenv("V313_UNPLUGGED");
        }
    }

    private static byte[] RandomBytes(int n)
    {
        byte[] data = new byte[n];
        Random.Shared.NextBytes(data);
        return data;
    }

    private static void Write(V313_Flash flash, uint address, byte[] data)
    {
        flash.StartWriteSpiFlash(address, data);
        Assert.True(SpinWait.SpinUntil(() => flash.Get_D0_Percent() >= 100, 30000));
    }

    // Get_SpiFlashData_by_Read busy-waits for the read thread, so it runs on a task with a timeout.
    private static byte[] Read(V313_Flash flash, uint address, uint size)
    {
        flash.ReadSpiFlash(address, size);
        Task<byte[]> read = Task.Run(flash.Get_SpiFlashData_by_Read);
        Assert.True(read.Wait(30000), "the read never reached 100 percent");
        return read.Result;
    }
}
