/*
 * Keeps a TCP connection to the configured server on port 5555 and drives a video player and two
 * images from fixed 20-byte text commands. Update reconnects whenever the link is down and sends
 * an identifying hello. On each frame after that it handles at most one job, in this order: a
 * pending video upload streamed into a .part file, a pending image upload read in one piece, or
 * the next command frame. UCIM= and UCVI= commands set the byte counts that later frames consume;
 * images are kept as N.bin and videos as N.mp4 under the persistent data path, and DCIM and DCVI
 * show them. A 4-second deadline renewed by ALIVE or upload progress drops stale links, and
 * FixedUpdate spins the second image at the commanded speed.
 */
using System;
using System.Text;

using System.Net.Sockets;
using System.Net;

using UnityEngine;
using UnityEngine.UI;

using UnityEngine.Video;

public class pplink : MonoBehaviour
{
    private Socket clientSocket;

    public VideoPlayer VP;
    public Image img;
    public Image img2;

    /// <summary>
    /// Running total of degrees img2 has turned, kept within ±360 by FixedUpdate.
    /// </summary>
    private double imgrot = 0f;
    /// <summary>
    /// Degrees added to img2's Z rotation per FixedUpdate, where 0 stops the spin; IMG and DCIM set
    /// it and STOP clears it.
    /// </summary>
    private float pleaseimg = 1f;

    /// <summary>
    /// Byte length of an announced image upload still to be read; 0 means no image upload is
    /// pending.
    /// </summary>
    private uint waitingcimg = 0;
    /// <summary>
    /// Sprite slot for the pending upload, 0-15 for letters A-P; DCIM also writes it when choosing
    /// which sprite to show.
    /// </summary>
    private uint waitingcimgnum = 0;
    /// <summary>
    /// Buffered byte count seen on the previous frame during an image upload, so the stall deadline
    /// is renewed only when that count grows.
    /// </summary>
    private int cimgavailable = 0;
    private const uint nimg = 16; //A-P
    /// <summary>
    /// Slots stay null until loaded from disk in Start or received through UCIM=.
    /// </summary>
    private Sprite[] sprites = new Sprite[nimg];

    /// <summary>
    /// Total bytes of an announced video upload; a non-zero value makes Update stream into loadfile
    /// before doing anything else.
    /// </summary>
    private uint waitingcvid = 0;
    private uint waitingcvidnum = 0;
    private const uint nvid = 16; //A-P

    public Text debugtxt;

    private bool connected = false;

    /// <summary>
    /// Environment.TickCount deadline in milliseconds; once it passes, the connection is closed and
    /// rebuilt.
    /// </summary>
    private int alivetimer;

    private string pleasedebugtext = "";

    /// <summary>
    /// Open .part file receiving the current video upload, or null if opening or writing failed, in
    /// which case bytes are still consumed but discarded.
    /// </summary>
    private System.IO.FileStream loadfile;
    /// <summary>
    /// Bytes of the current video upload received so far.
    /// </summary>
    private UInt32 loadpos = 0;

    private byte[] _receiveBuffer = new byte[4096];

    public GameObject setupcanvas;
    public InputField PPIPIDUI;

    public string serverip = "192.168.0.10";

    private string PPIPID = "XX";

    AndroidJavaClass _turnonoffscreen = null;
    AndroidJavaObject _activity = null;
    /// <summary>
    /// Update frames left before the screen is turned back on; onsleep sets it to 200, and 0 means
    /// idle.
    /// </summary>
    int pleaseunlock = 0;

    void Awake()
    {
        // With vSync off, the 20 fps target caps how often Update polls the socket.
        QualitySettings.vSyncCount = 0;
        Application.targetFrameRate = 20;
        Screen.sleepTimeout = 1;
    }

    void Start()
    {
        Screen.sleepTimeout = SleepTimeout.NeverSleep;

        // A missing or unreadable id file leaves the default PPIPID in place.
        String sourcePath = Application.persistentDataPath + "/id.txt";
        try
        {
            PPIPID = System.IO.File.ReadAllText(sourcePath);
        }
        catch (Exception)
        {
            
        }



        // Restores each sprite slot from the j.bin files written by earlier UCIM= uploads; a
        // missing file leaves that slot null.
        for (int j = 0; j < nimg; j++)
        {
            try
            {
                byte[] bufferimg = System.IO.File.ReadAllBytes(Application.persistentDataPath + "/" + j.ToString() + ".bin");
                Texture2D tmpT2D = new Texture2D(1, 1);
                ImageConversion.LoadImage(tmpT2D, bufferimg);
                sprites[j] = Sprite.Create(tmpT2D, new Rect(0, 0, tmpT2D.width, tmpT2D.height), new Vector2(tmpT2D.width / 2, tmpT2D.height / 2));
            }
            catch (Exception) { }
        }

    }

    void OnApplicationQuit()
    {
        clientSocket.Close();
    }

    void Update()
    {
        // Counts down the frames set by onsleep; at the 20 fps target, 200 frames is about ten
        // seconds, after which the Android helper's turnon is called.
        if (pleaseunlock > 0) {
            pleaseunlock--;
            if (pleaseunlock == 0)
            {
                AndroidJavaClass unityPlayer = new AndroidJavaClass("com.unity3d.player.UnityPlayer");
                _activity = unityPlayer.GetStatic<AndroidJavaObject>("currentActivity");
                _turnonoffscreen = new AndroidJavaClass("com.paradise.turnonoffscreen.turnonoffscreen");
                _turnonoffscreen.CallStatic("turnon", _activity);

            }
        }

        // Connect blocks, so the frame waits until it succeeds or fails; a failure is logged and
        // retried on the next frame.
        if (!connected) //doesn't connect should start new 
        {
            try
            {
                clientSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                clientSocket.ReceiveBufferSize = 1048576;

                IPAddress ipAddress = IPAddress.Parse(serverip);
                clientSocket.Connect(ipAddress, 5555);

                Debug.Log("connected");

                // The hello identifies the device by PPIPID and app version; with the default id
                // it starts OK:smallpp [XX] V followed by Application.version.
                clientSocket.Send(Encoding.ASCII.GetBytes("OK:smallpp [" + PPIPID + "] V" + Application.version));

                connected = true;
                // The first deadline is 4000 ms after connecting, and only an ALIVE command renews
                // it outside uploads.
                alivetimer = Environment.TickCount + 4000;
            }
            catch (Exception e)
            {
                Debug.LogError(string.Format("Unexpected exception : {0}", e.ToString()));
                if (clientSocket != null) clientSocket.Close();
                connected = false;
            }
        }
        else //connected then handle jobs
        {

            // A video upload takes over the frame, so no commands are read until waitingcvid bytes
            // have arrived or the upload stalls.
            if (waitingcvid > 0)
            {
                int bytesAvailable3 = -1;
                try
                {
                    bytesAvailable3 = clientSocket.Available;
                }
                catch (Exception) { }
                // Available stays -1 only when reading it threw, and that case is treated as a
                // dead socket.
                if (bytesAvailable3 < 0)
                {
                    clientSocket.Close();
                    connected = false;
                    return;
                }
                uint bytesAvailable2 = (uint)bytesAvailable3;

                Debug.Log("bytesAvailable2=" + bytesAvailable2.ToString() + " ,waitingcvid=" + waitingcvid.ToString() + " ,loadpos=" + loadpos.ToString());

                debugtxt.text = loadpos.ToString() + "/" + waitingcvid.ToString();
                if (bytesAvailable2 > 0)
                {
                    Byte[] buffervid = new byte[bytesAvailable2];
                    // Reads no more than the bytes still owed, so data sent after the video stays
                    // in the socket for the command reader; for example, 300 buffered with 100
                    // remaining reads 100.
                    clientSocket.Receive(buffervid, (int)Math.Min(bytesAvailable2, waitingcvid - loadpos), SocketFlags.None);

                    // realread applies the same cap as the Receive above and decides how much of
                    // buffervid is written and counted.
                    UInt32 realread = bytesAvailable2;
                    if (bytesAvailable2 > (waitingcvid - loadpos)) realread = waitingcvid - loadpos;

                    if (loadfile != null)
                    {
                        try
                        {
                            loadfile.Write(buffervid, 0, (int)realread);
                        }
                        catch (Exception)
                        {
                            try { loadfile.Dispose(); } catch (Exception) { }
                            loadfile = null;
                        }
                    }

                    loadpos += realread;

                    // On completion the .part file is closed and renamed over N.mp4, replacing any
                    // earlier video in that slot; rename errors are swallowed.
                    if (loadpos >= waitingcvid)
                    {
                        if (loadfile != null)
                        {
                            try
                            {
                                loadfile.Dispose();
                                loadfile = null;
                                String targetPath = Application.persistentDataPath + "/" + waitingcvidnum.ToString() + ".mp4";
                                if (System.IO.File.Exists(targetPath)) System.IO.File.Delete(targetPath);
                                System.IO.File.Move(targetPath + ".part", targetPath);
                            }
                            catch (Exception) {}
                        }
                        loadfile = null;

                        waitingcvid = 0;

                    }
                }

                // Any incoming data renews the 4-second deadline, so only a transfer that delivers
                // nothing for 4 s is dropped.
                if (bytesAvailable2 > 0) alivetimer = Environment.TickCount + 4000;
                if (Environment.TickCount > alivetimer)
                {
                    clientSocket.Close(); //upload stalled
                    connected = false;
                    waitingcvid = 0;
                }
                return;
            }

            // Shared dead-socket check that runs before both the image branch and the command
            // reader.
            int bytesAvailable = -1;
            try
            {
                 bytesAvailable = clientSocket.Available;
            }
            catch (Exception) { }
            if (bytesAvailable < 0)
            {
                clientSocket.Close();
                connected = false;
                return;
            }


            if (waitingcimg > 0)
            {
                int bytesAvailable2 = -1;
                try
                {
                    bytesAvailable2 = clientSocket.Available;
                }
                catch (Exception) { }
                if (bytesAvailable2 < 0)
                {
                    clientSocket.Close();
                    connected = false;
                    return;
                }
                // The image is read in one Receive only once all its bytes are buffered; until
                // then the frame just watches for progress.
                if (bytesAvailable2 >= waitingcimg)
                {
                    Byte[] bufferimg = new byte[waitingcimg];
                    clientSocket.Receive(bufferimg);

                    waitingcimg = 0;

                    Texture2D tmpT2D = new Texture2D(1, 1);
                    // On success the bytes are saved as N.bin for Start to reload, the slot is
                    // replaced and OK:UCIM is sent; the new sprite is not shown until a DCIM
                    // selects it.
                    bool loaded = ImageConversion.LoadImage(tmpT2D, bufferimg);
                    var _sprite = Sprite.Create(tmpT2D, new Rect(0, 0, tmpT2D.width, tmpT2D.height), new Vector2(tmpT2D.width / 2, tmpT2D.height / 2));
                    if (loaded && _sprite != null)
                    {
                        try
                        {
                            System.IO.File.WriteAllBytes(Application.persistentDataPath + "/" + waitingcimgnum.ToString() + ".bin", bufferimg);
                        }
                        catch (Exception) { }
                        sprites[waitingcimgnum] = _sprite;
                        clientSocket.Send(Encoding.ASCII.GetBytes("OK:UCIM"));
                    }
                    else
                    {
                        clientSocket.Send(Encoding.ASCII.GetBytes("ERR:UCIM:CAN'T CREATE SPRITE"));
                    }
                }

                // Unlike the video branch, the deadline is renewed only when the buffered count
                // has grown since the last frame.
                if (bytesAvailable2 > cimgavailable) alivetimer = Environment.TickCount + 4000;
                cimgavailable = bytesAvailable2;
                if (Environment.TickCount > alivetimer)
                {
                    clientSocket.Close(); //upload stalled
                    connected = false;
                    waitingcimg = 0;
                }
                return;
            }

            
            // Outside uploads, only ALIVE commands renew this deadline.
            if (Environment.TickCount > alivetimer)
            {
                clientSocket.Close(); //alive check fail
                connected = false;
                return;
            }
            
            int bytesAvailable4 = -1;
            try
            {
                bytesAvailable4 = clientSocket.Available;
            }
            catch (Exception) { }
            if (bytesAvailable4 < 0)
            {
                clientSocket.Close();
                connected = false;
                return;
            }
            
            // Commands are fixed 20-byte frames padded with spaces; if fewer bytes are buffered,
            // the frame waits until next time.
            if (bytesAvailable4 >= 20)
            {
                Byte[] bufferin = new byte[20];
                clientSocket.Receive(bufferin);
                String cmd = Encoding.Default.GetString(bufferin);

                Debug.Log("cmd[" + cmd + "]");
                debugtxt.text = cmd;
                // Exact matches need all 20 characters including the padding spaces, while the
                // prefixed commands below carry their arguments in place of the padding.
                if (cmd == "SLEEP               ")
                {
                    // The link is dropped, so the next frame reconnects while onsleep blanks the
                    // screen.
                    clientSocket.Close();
                    connected = false;
                    onsleep();
                }
                if (cmd == "ALIVE               ")
                {
                    alivetimer = Environment.TickCount + 4000;
                }
                if (cmd == "STOP                ")
                {
                    img.gameObject.SetActive(false);
                    img2.gameObject.SetActive(false);
                    // Zero stops FixedUpdate from rotating img2.
                    pleaseimg = 0;
                    VP.Stop();
                    clientSocket.Send(Encoding.ASCII.GetBytes("OK:STOP"));
                }
                if (cmd == "PLAY                ")
                {
                    VP.enabled = true;
                    VP.gameObject.SetActive(true);
                    VP.Play();
                    clientSocket.Send(Encoding.ASCII.GetBytes("OK:PLAY"));
                }
                // The hex after COLOR is read with the low byte as red, then green, then blue; for
                // example, COLOR0000FF gives pure red and COLORFF0000 pure blue.
                if (cmd.Length > 5 && cmd.Substring(0, 5) == "COLOR")
                {
                    VP.enabled = false;
                    img.gameObject.SetActive(true);
                    uint colorvalue = uint.Parse(cmd.Substring(5), System.Globalization.NumberStyles.HexNumber);
                    img.color = new Color32((byte)(colorvalue & 0xff), (byte)((colorvalue >> 8) & 0xff), (byte)((colorvalue >> 16) & 0xff), 255);
                    clientSocket.Send(Encoding.ASCII.GetBytes("OK:SHOWCOLOR"));
                }
                if (cmd.Length > 3 && cmd.Substring(0, 3) == "IMG")
                {
                    // Degrees per physics step; for example, IMG2.5 turns img2 by 2.5 on each
                    // FixedUpdate.
                    pleaseimg = float.Parse(cmd.Substring(3));
                    VP.enabled = false;
                    img2.gameObject.SetActive(true);
                    clientSocket.Send(Encoding.ASCII.GetBytes("OK:IMG"));
                }
                if (cmd.Length > 4 && cmd.Substring(0, 4) == "DCIM")
                {
                    // The letter after DCIM picks the slot: A or a gives 0 and P gives 15, and
                    // anything outside A-P is refused.
                    String C = cmd.Substring(4, 1);
                    C = C.ToUpper();
                    int CI = Encoding.ASCII.GetBytes(C)[0] - 65;
                    if (CI < 0 || CI >= nimg)
                    {
                        clientSocket.Send(Encoding.ASCII.GetBytes("ERR:DCIM:BAD IMG NUM"));
                        return;
                    }

                    float newrotationspeed = 0;
                    // The rotation speed follows the letter; if it doesn't parse, TryParse leaves
                    // 0 and the image stays still.
                    float.TryParse(cmd.Substring(5), out newrotationspeed);
                    waitingcimgnum = (uint)CI;
                    pleaseimg = newrotationspeed;
                    VP.enabled = false;
                    // An empty slot keeps whatever sprite img2 showed before.
                    if (sprites[waitingcimgnum]) {
                        img2.sprite = sprites[waitingcimgnum];
                    }
                    img2.gameObject.SetActive(true);
                    clientSocket.Send(Encoding.ASCII.GetBytes("OK:DCIM"));
                }
                if (cmd.Length > 4 && cmd.Substring(0, 4) == "DCVI")
                {
                    String C = cmd.Substring(4, 1);
                    C = C.ToUpper();
                    int CI = Encoding.ASCII.GetBytes(C)[0] - 65;
                    if (CI < 0 || CI >= nvid)
                    {
                        clientSocket.Send(Encoding.ASCII.GetBytes("ERR:DCVI:BAD VIDEO NUM"));
                        return;
                    }

                    img2.gameObject.SetActive(false);
                    VP.enabled = false;
                    VP.clip = null;

                    // The clip is cleared so the player uses this url, the N.mp4 written by a
                    // finished UCVI= upload; for example, DCVIB plays 1.mp4.
                    VP.url = Application.persistentDataPath + "/" + CI.ToString() + ".mp4";

                    VP.enabled = true;
                    VP.gameObject.SetActive(true);
                    VP.Play();

                    clientSocket.Send(Encoding.ASCII.GetBytes("OK:DCVI"));
                }
                // Frame layout is UCIM=, then a slot letter, then a 10-digit length; for example,
                // UCIM=C0000012345 announces 12345 bytes for slot 2, and the image bytes follow on
                // the stream.
                if (cmd.Length > 7 && cmd.Substring(0, 5) == "UCIM=")
                {
                    //download image
                    String C = cmd.Substring(5, 1);
                    C = C.ToUpper();
                    int CI = Encoding.ASCII.GetBytes(C)[0] - 65;
                    if (CI < 0 || CI >= nimg)
                    {
                        clientSocket.Send(Encoding.ASCII.GetBytes("ERR:UCIM:BAD IMG NUM"));
                        return;
                    }

                    waitingcimgnum =(uint) CI;

                    UInt32 cimglength = UInt32.Parse(cmd.Substring(6, 10));
                    if (cimglength == 0)
                    {
                        clientSocket.Send(Encoding.ASCII.GetBytes("ERR:UCIM:NULL LENGTH"));
                        return;
                    }

                    // From the next frame on, the image branch consumes these bytes before any
                    // further command is read.
                    waitingcimg = cimglength;
                    cimgavailable = 0;
                    return;

                }
                // Uses the same layout as UCIM=; for example, UCVI=B0000500000 announces 500000
                // bytes for video slot 1, streamed into 1.mp4.part.
                if (cmd.Length > 7 && cmd.Substring(0, 5) == "UCVI=")
                {
                    //download video
                    String C = cmd.Substring(5, 1);
                    C = C.ToUpper();
                    int CI = Encoding.ASCII.GetBytes(C)[0] - 65;
                    if (CI < 0 || CI >= nvid)
                    {
                        clientSocket.Send(Encoding.ASCII.GetBytes("ERR:UCVI:BAD VIDEO NUM"));
                        return;
                    }

                    waitingcvidnum = (uint)CI;

                    UInt32 cvidlength = UInt32.Parse(cmd.Substring(6, 10));
                    if (cvidlength == 0)
                    {
                        clientSocket.Send(Encoding.ASCII.GetBytes("ERR:UCVI:NULL LENGTH"));
                        return;
                    }

                    // Closes any file still open from an interrupted upload before starting a new
                    // one; FileMode.Create truncates an existing .part of the same name.
                    if (loadfile != null)
                    {
                        try { loadfile.Dispose(); } catch (Exception) { }
                        loadfile = null;
                    }
                    try
                    {
                        loadfile = new System.IO.FileStream(Application.persistentDataPath + "/" + CI.ToString() + ".mp4.part", System.IO.FileMode.Create, System.IO.FileAccess.Write);
                    }
                    catch (Exception)
                    {
                        loadfile = null;
                    }
                    // No reply is sent here; from the next frame on, incoming bytes are treated as
                    // video data.
                    loadpos = 0;
                    waitingcvid = cvidlength;
                    return;

                }

            }
        }
    }

    private void FixedUpdate()
    {

        // Rotates img2 by pleaseimg degrees per physics step and wraps imgrot by 360 with a
        // matching turn, which keeps it within ±360 without changing the visible angle; at 2 per
        // step, the 180th step reaches 360 and wraps to 0.
        if (pleaseimg != 0)
        {
            imgrot += pleaseimg;
            img2.gameObject.transform.Rotate(0, 0, pleaseimg /*Z*/);
            if (imgrot >= 360)
            {
                imgrot -= 360;
                img2.gameObject.transform.Rotate(0, 0, -360 /*Z*/);
            }
            if (imgrot <= -360)
            {
                imgrot += 360;
                img2.gameObject.transform.Rotate(0, 0, 360 /*Z*/);
            }
        }

        // Copies any pending text into the debug label once, then clears it.
        if (pleasedebugtext.Length > 0){
            debugtxt.text = pleasedebugtext;
            pleasedebugtext = "";
        }
    }

    public void onsetup()
    {
        // Shows the setup panel prefilled with the current id.
        PPIPIDUI.text = PPIPID;
        setupcanvas.SetActive(true);
    }
    public void setbrgighness(float v)
    {
        // Sets the screen brightness directly to v, on Unity's 0 to 1 scale.
        Screen.brightness = v;
    }
    /// <summary>
    /// Turns the screen off through the Android helper and sets pleaseunlock so that Update turns
    /// it back on after 200 frames.
    /// </summary>
    public void onsleep()
    {
        AndroidJavaClass unityPlayer = new AndroidJavaClass("com.unity3d.player.UnityPlayer");
        _activity = unityPlayer.GetStatic<AndroidJavaObject>("currentActivity");
        _turnonoffscreen = new AndroidJavaClass("com.paradise.turnonoffscreen.turnonoffscreen");
        _turnonoffscreen.CallStatic("turnoff", _activity);
        pleaseunlock = 200;
    }
    public void onclosesetup()
    {
        // A changed id is saved to id.txt and the link is dropped, so the next Update reconnects
        // and announces the new id in its hello.
        if (PPIPID != PPIPIDUI.text)
        {
            PPIPID = PPIPIDUI.text;

            String sourcePath = Application.persistentDataPath + "/id.txt";
            try
            {
                System.IO.File.WriteAllText(sourcePath, PPIPID);
            }
            catch (Exception)
            {
                
            }
            clientSocket.Close();
            connected = false;
        }

        setupcanvas.SetActive(false);
    }

}
