// Stand-in for Unity's API: only the members that the scripts, the example and the tests call.
// The engine, the renderer, the video player and the device are not rebuilt: state only.
using System;
using System.IO;

using StbImageSharp;

namespace UnityEngine
{
    public class Object
    {
        public static implicit operator bool(Object o)
        {
            // Only a null reference tests false here; in Unity a destroyed object also tests
            // false.
            return (object)o != null;
        }
    }

    public class GameObject : Object
    {
        public bool activeSelf = true;
        public Transform transform = new Transform();

        public void SetActive(bool value)
        {
            activeSelf = value;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject = new GameObject();
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
    }

    public struct Vector2
    {
        public float x, y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }
    }

    public struct Vector3
    {
        public float x, y, z;
    }

    public struct Rect
    {
        public float x, y, width, height;

        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }
    }

    public struct Color32
    {
        public byte r, g, b, a;

        public Color32(byte r, byte g, byte b, byte a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }
    }

    public class Transform : Object
    {
        public Vector3 eulerAngles;

        public void Rotate(float x, float y, float z)
        {
            // Angles add up without wrapping, unlike Unity, which gives eulerAngles back within 0
            // to 360.
            eulerAngles.x += x;
            eulerAngles.y += y;
            eulerAngles.z += z;
        }
    }

    public class Texture2D : Object
    {
        public int width, height;

        public Texture2D(int width, int height)
        {
            this.width = width;
            this.height = height;
        }
    }

    public static class ImageConversion
    {
        // Decodes the image; bytes that are no image leave the texture empty.
        public static bool LoadImage(Texture2D tex, byte[] data)
        {
            try
            {
                ImageResult image = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha);
                tex.width = image.Width;
                tex.height = image.Height;
                return true;
            }
            catch (Exception)
            {
                tex.width = 0;
                tex.height = 0;
                return false;
            }
        }
    }

    public class Sprite : Object
    {
        public Rect rect;

        // No sprite is made from an empty rect, as from a texture that failed to load.
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot)
        {
            if (rect.width <= 0 || rect.height <= 0) return null;
            Sprite sprite = new Sprite();
            sprite.rect = rect;
            return sprite;
        }
    }

    public static class SleepTimeout
    {
        public const int NeverSleep = -1;
    }

    public static class Screen
    {
        public static int sleepTimeout;
        public static float brightness = 1f;
    }

    public static class QualitySettings
    {
        public static int vSyncCount = 1;
    }

    public static class Application
    {
        public static int targetFrameRate = 30;
        public static string version = "1.0";
        private static string path = Path.Combine(Directory.GetCurrentDirectory(), "persistent");

        public static string persistentDataPath
        {
            get
            {
                Directory.CreateDirectory(path);
                return path;
            }
            // Unity's persistentDataPath is read-only; here it can be set, and the getter creates
            // the folder.
            set { path = value; }
        }
    }

    public static class Debug
    {
        public static void Log(object message)
        {
            Console.WriteLine(message);
        }

        public static void LogError(object message)
        {
            Console.Error.WriteLine(message);
        }
    }

    // The Android bridge: a call to a Java class is printed, and nothing else is done.
    public class AndroidJavaObject
    {
        protected string className;

        public AndroidJavaObject(string className)
        {
            this.className = className;
        }

        public override string ToString()
        {
            return className;
        }
    }

    public class AndroidJavaClass : AndroidJavaObject
    {
        public AndroidJavaClass(string className) : base(className)
        {
        }

        public T GetStatic<T>(string fieldName)
        {
            return (T)(object)new AndroidJavaObject(className + "." + fieldName);
        }

        public void CallStatic(string methodName, params object[] args)
        {
            Console.WriteLine(className + "." + methodName + "(" + string.Join(", ", args) + ")");
        }
    }
}

namespace UnityEngine.UI
{
    public class Image : Behaviour
    {
        public Color32 color = new Color32(255, 255, 255, 255);
        public Sprite sprite;
    }

    public class Text : Behaviour
    {
        public string text = "";
    }

    public class InputField : Behaviour
    {
        public string text = "";
    }
}

namespace UnityEngine.Video
{
    public class VideoClip : Object
    {
    }

    public class VideoPlayer : Behaviour
    {
        public string url = "";
        public VideoClip clip;
        private bool playing;

        public bool isPlaying
        {
            get { return playing && enabled; }
        }

        public void Play()
        {
            playing = true;
        }

        public void Stop()
        {
            playing = false;
        }
    }
}
