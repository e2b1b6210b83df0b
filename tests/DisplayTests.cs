// Tests of the two scripts through the example's scene, with the test standing as the controller on 127.0.0.1:5555.
// The tests share that port and Unity's statics: they are in one class, so xunit runs them one after another.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

using UnityEngine;
using Xunit;

public class DisplayTests : IDisposable
{
    private static readonly byte[] png = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAQAAAACCAIAAADwyuo0AAAAEElEQVR4nGP4z8AARwzIHABvqgf5gNwAKAAAAABJRU5ErkJggg==");
    private readonly string dir = Directory.CreateTempSubdirectory().FullName;
    private readonly TcpListener server = new TcpListener(IPAddress.Loopback, 5555);
    private readonly pplink p;
    private Socket controller;

    /// <summary>
    /// Each test gets its own data folder before the scene is built, so no file carries over
    /// between tests.
    /// </summary>
    public DisplayTests()
    {
        Application.persistentDataPath = dir;
        p = Program.BuildScene();
        server.Start();
    }

    public void Dispose()
    {
        // The quit message goes first so the script closes its socket before the listener stops.
        Program.Send(p, "OnApplicationQuit");
        server.Stop();
        if (controller != null) controller.Close();
        Directory.Delete(dir, true);
    }

    private string Connect()
    {
        Program.Send(p, "Awake");
        Program.Send(p, "Start");
        return Accept();
    }

    // Steps a frame in which the display connects; returns its announcement.
    private string Accept()
    {
        Program.Send(p, "Update");
        Assert.True(server.Pending());
        controller = server.AcceptSocket();
        return Reply();
    }

    private string Reply()
    {
        // Poll waits 500000 microseconds, so an empty string means no reply within half a second.
        if (!controller.Poll(500000, SelectMode.SelectRead)) return "";
        byte[] buffer = new byte[100];
        return Encoding.ASCII.GetString(buffer, 0, controller.Receive(buffer));
    }

    private bool Closed()
    {
        // A socket that is readable but yields 0 bytes has been closed by the display.
        return controller.Poll(500000, SelectMode.SelectRead) && controller.Receive(new byte[100]) == 0;
    }

    private string Frame()
    {
        // The pause lets bytes just sent reach the display's socket before its frame reads them.
        Thread.Sleep(50);
        Program.Send(p, "Update");
        return Reply();
    }

    private string Command(string cmd, byte[] data = null)
    {
        // Every command is padded to a fixed 20 ASCII characters; any data follows it raw.
        controller.Send(Encoding.ASCII.GetBytes(cmd.PadRight(20)));
        if (data != null) controller.Send(data);
        return Frame();
    }

    [Fact]
    public void StartupLoadsTheIdAndTheCachedImagesThatDcimShowsRotating()
    {
        File.WriteAllText(dir + "/id.txt", "Q9");
        File.WriteAllBytes(dir + "/1.bin", png);
        Assert.Equal("OK:smallpp [Q9] V1.0", Connect());
        // The image is hidden first so the assert shows that DCIM turns it back on.
        p.img2.gameObject.SetActive(false);
        // Letter B picks 1.bin, as A picks 0.bin and C picks 2.mp4 below; the trailing 3 is the
        // step per fixed update.
        Assert.Equal("OK:DCIM", Command("DCIMB3"));
        Assert.True(p.img2.gameObject.activeSelf);
        Assert.Equal(4, p.img2.sprite.rect.width);
        Program.Send(p, "FixedUpdate");
        Assert.Equal(3, p.img2.gameObject.transform.eulerAngles.z);
    }

    [Fact]
    public void ReconnectsAfterAFailedConnectAndAfterFourSecondsWithoutAlive()
    {
        // With the listener down, the first connect fails, and the Update after the restart must
        // retry it.
        server.Stop();
        Program.Send(p, "Awake");
        Program.Send(p, "Start");
        Program.Send(p, "Update");
        server.Start();
        Assert.Equal("OK:smallpp [XX] V1.0", Accept());
        Thread.Sleep(2500);
        // ALIVE gets no answer; it only restarts the four-second silence timer.
        Assert.Equal("", Command("ALIVE"));
        Thread.Sleep(2000);
        Frame();
        Frame();
        // Only 2 seconds have passed since ALIVE, so the link is kept and no new connection is
        // pending.
        Assert.False(server.Pending());
        Thread.Sleep(2500);
        Frame();
        Assert.True(Closed());
        Assert.Equal("OK:smallpp [XX] V1.0", Accept());
    }

    [Fact]
    public void SleepClosesTheLinkTurnsTheScreenOffAndOnAgain200FramesLater()
    {
        TextWriter console = Console.Out;
        StringWriter output = new StringWriter();
        Console.SetOut(output);
        try
        {
            Connect();
            Command("SLEEP");
            Assert.True(Closed());
            Assert.Contains("com.paradise.turnonoffscreen.turnonoffscreen.turnoff(", output.ToString());
            // The screen comes back on the 200th Update after SLEEP, and the display then connects
            // again.
            for (int i = 0; i < 199; i++) Program.Send(p, "Update");
            Assert.DoesNotContain("turnon(", output.ToString());
            Program.Send(p, "Update");
            Assert.Contains("com.paradise.turnonoffscreen.turnonoffscreen.turnon(", output.ToString());
            Assert.True(server.Pending());
        }
        finally
        {
            Console.SetOut(console);
        }
    }

    [Fact]
    public void StopHidesBothImagesAndStopsRotationAndVideo()
    {
        Connect();
        Command("PLAY");
        Assert.Equal("OK:STOP", Command("STOP"));
        Assert.False(p.img.gameObject.activeSelf);
        Assert.False(p.img2.gameObject.activeSelf);
        Assert.False(p.VP.isPlaying);
        Program.Send(p, "FixedUpdate");
        Assert.Equal(0, p.img2.gameObject.transform.eulerAngles.z);
    }

    [Fact]
    public void PlayPlaysTheVideoAndTheDebugTextShowsTheCommand()
    {
        Connect();
        // PLAY must re-enable the player, since the stub's isPlaying needs enabled.
        p.VP.enabled = false;
        Assert.Equal("OK:PLAY", Command("PLAY"));
        Assert.True(p.VP.isPlaying);
        Assert.Equal("PLAY                ", p.debugtxt.text);
    }

    [Fact]
    public void ColorShowsImgInTheColourReadAsBbggrr()
    {
        Connect();
        p.img.gameObject.SetActive(false);
        Assert.Equal("OK:SHOWCOLOR", Command("COLOR0080FF"));
        Assert.True(p.img.gameObject.activeSelf);
        // 0080FF is read as blue 00, green 80, red FF, giving r 255, g 128, b 0.
        Assert.Equal(new Color32(255, 128, 0, 255), p.img.color);
        Assert.False(p.VP.enabled);
    }

    [Fact]
    public void ImgRotatesImg2EachFixedStepWithin360()
    {
        Connect();
        p.img2.gameObject.SetActive(false);
        Assert.Equal("OK:IMG", Command("IMG100"));
        Assert.True(p.img2.gameObject.activeSelf);
        for (int i = 0; i < 5; i++) Program.Send(p, "FixedUpdate");
        // A step of 100 over 5 updates makes 500, kept within 360 as 140.
        Assert.Equal(140, p.img2.gameObject.transform.eulerAngles.z);
    }

    [Fact]
    public void DcviPlaysTheCachedVideoOfThatLetter()
    {
        Connect();
        Assert.Equal("OK:DCVI", Command("DCVIC"));
        Assert.Equal(dir + "/2.mp4", p.VP.url);
        Assert.True(p.VP.isPlaying);
    }

    [Fact]
    public void UcimSavesTheImageAndKeepsItForDcimAndDropsAStalledUpload()
    {
        Connect();
        // Header, image and the next command arrive together, yet each frame answers one step:
        // nothing, then UCIM, then DCIM.
        Assert.Equal("", Command("UCIM=A" + png.Length.ToString("D10"), [.. png, .. Encoding.ASCII.GetBytes("DCIMA".PadRight(20))]));
        Assert.Equal("OK:UCIM", Frame());
        Assert.Equal(png, File.ReadAllBytes(dir + "/0.bin"));
        Assert.Equal("OK:DCIM", Frame());
        Assert.Equal(2, p.img2.sprite.rect.height);
        // Only 10 bytes of the image come; after 4.5 seconds the display drops the link, and PLAY
        // afterwards shows the half upload is forgotten.
        Assert.Equal("", Command("UCIM=B" + png.Length.ToString("D10"), png[..10]));
        Frame();
        Thread.Sleep(4500);
        Program.Send(p, "Update");
        Assert.Equal("OK:smallpp [XX] V1.0", Accept());
        Assert.Equal("OK:PLAY", Command("PLAY"));
    }

    [Fact]
    public void UcviWritesTheVideoShowingProgressAndDropsAStalledUpload()
    {
        byte[] video = new byte[3000];
        // A fixed seed keeps the video bytes the same on every run.
        new Random(1).NextBytes(video);
        Connect();
        Assert.Equal("", Command("UCVI=B0000003000", video[..1000]));
        Frame();
        Assert.Equal("0/3000", p.debugtxt.text);
        // No file exists until all 3000 bytes have arrived.
        Assert.False(File.Exists(dir + "/1.mp4"));
        controller.Send([.. video[1000..], .. Encoding.ASCII.GetBytes("PLAY".PadRight(20))]);
        Frame();
        Assert.Equal("1000/3000", p.debugtxt.text);
        Assert.Equal(video, File.ReadAllBytes(dir + "/1.mp4"));
        Assert.Equal("OK:PLAY", Frame());
        Assert.Equal("", Command("UCVI=C0000003000", video[..1000]));
        Frame();
        Thread.Sleep(4500);
        Program.Send(p, "Update");
        Assert.Equal("OK:smallpp [XX] V1.0", Accept());
        Assert.Equal("OK:PLAY", Command("PLAY"));
    }

    [Fact]
    public void SetupWritesTheNewIdAndReconnectsAnnouncingIt()
    {
        Connect();
        Program.UiEvent(p, "onsetup");
        Assert.True(p.setupcanvas.activeSelf);
        Assert.Equal("XX", p.PPIPIDUI.text);
        Program.UiEvent(p, "B7");
        Program.UiEvent(p, "onclosesetup");
        Assert.False(p.setupcanvas.activeSelf);
        Assert.Equal("B7", File.ReadAllText(dir + "/id.txt"));
        Assert.True(Closed());
        Assert.Equal("OK:smallpp [B7] V1.0", Accept());
    }

    [Fact]
    public void SliderSetsTheBrightness()
    {
        // The event name is used as it stands; brightness needs no connection.
        Program.UiEvent(p, "setbrgighness 0.4");
        Assert.Equal(0.4f, Screen.brightness);
    }

    [Fact]
    public void QuitClosesTheLink()
    {
        Connect();
        Program.Send(p, "OnApplicationQuit");
        Assert.True(Closed());
    }

    [Fact]
    public void JustplayPlaysItsVideoAtStart()
    {
        justplay script = Program.BuildJustplay("some.mp4");
        script.VP.enabled = false;
        Program.Send(script, "Start");
        Assert.True(script.VP.isPlaying);
    }

    [Fact]
    public void BadLettersZeroLengthsAndNoImageAnswerErrors()
    {
        Connect();
        Assert.Equal("ERR:DCIM:BAD IMG NUM", Command("DCIMZ"));
        Assert.Equal("ERR:DCVI:BAD VIDEO NUM", Command("DCVI@"));
        Assert.Equal("ERR:UCIM:BAD IMG NUM", Command("UCIM=Q0000000073"));
        Assert.Equal("ERR:UCVI:BAD VIDEO NUM", Command("UCVI=Z0000000073"));
        Assert.Equal("ERR:UCIM:NULL LENGTH", Command("UCIM=A0000000000"));
        Assert.Equal("ERR:UCVI:NULL LENGTH", Command("UCVI=A0000000000"));
        // Five bytes that are no image fail the sprite, and nothing is saved as 2.bin.
        Assert.Equal("", Command("UCIM=C0000000005", Encoding.ASCII.GetBytes("hello")));
        Assert.Equal("ERR:UCIM:CAN'T CREATE SPRITE", Frame());
        Assert.False(File.Exists(dir + "/2.bin"));
    }

    [Fact]
    public void AMalformedCommandIsLoggedAndTheLoopGoesOn()
    {
        TextWriter console = Console.Error;
        StringWriter errors = new StringWriter();
        Console.SetError(errors);
        try
        {
            Connect();
            // Non-hex digits throw a FormatException that is logged, with no reply, and the link
            // stays up.
            Assert.Equal("", Command("COLORXYZ"));
            Assert.Contains("FormatException", errors.ToString());
            Assert.Equal("OK:PLAY", Command("PLAY"));
        }
        finally
        {
            Console.SetError(console);
        }
    }
}
