using System.Runtime.InteropServices;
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
}
