/*
 * Stand-in for XNA's content, audio, media, touch and gamer services as the phone has them. The
 * content manager loads the app's Content folder (any extension); sounds and music tell the
 * phone's shell log what plays; gestures come from the emulator.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Microsoft.Phone.Shell;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Media;

namespace Microsoft.Xna.Framework.Content
{
    public class ContentLoadException : Exception
    {
        public ContentLoadException(string message)
            : base(message)
        {
        }
    }

    public class ContentManager
    {
        private readonly IServiceProvider serviceProvider;
        private readonly string rootDirectory;

        public ContentManager(IServiceProvider serviceProvider, string rootDirectory)
        {
            this.serviceProvider = serviceProvider;
            this.rootDirectory = rootDirectory;
        }

        /// <summary>
        /// Loads Content/asset with any extension; `\` separates folders in the asset name.
        /// </summary>
        public T Load<T>(string assetName)
        {
            IGraphicsDeviceService graphics = (IGraphicsDeviceService)serviceProvider.GetService(typeof(IGraphicsDeviceService));
            if (graphics == null)
            {
                throw new InvalidOperationException("No graphics device service.");
            }
            string path = Path.Combine(AppContext.BaseDirectory, rootDirectory, assetName.Replace('\\', '/'));
            string folder = Path.GetDirectoryName(path);
            string file = Directory.Exists(folder) ? Directory.GetFiles(folder, Path.GetFileName(path) + ".*").FirstOrDefault() : null;
            if (file == null)
            {
                throw new ContentLoadException("File not found: " + assetName);
            }
            // Each call builds a new asset, while XNA's ContentManager caches and returns the same
            // instance for a repeated name.
            object asset;
            if (typeof(T) == typeof(Texture2D))
            {
                asset = new Texture2D(assetName);
            }
            else if (typeof(T) == typeof(SpriteFont))
            {
                XElement description = XElement.Load(file).Descendants("Asset").First();
                asset = new SpriteFont(float.Parse((string)description.Element("Size"), CultureInfo.InvariantCulture), float.Parse((string)description.Element("Spacing"), CultureInfo.InvariantCulture));
            }
            else if (typeof(T) == typeof(SoundEffect))
            {
                asset = new SoundEffect(assetName);
            }
            else
            {
                // Any other T gets a Song here, so a type that a Song is not fails at the cast
                // with InvalidCastException, where XNA throws ContentLoadException.
                asset = new Song(assetName);
            }
            return (T)asset;
        }
    }
}

namespace Microsoft.Xna.Framework.Audio
{
    public class SoundEffect
    {
        private readonly string name;

        internal SoundEffect(string name)
        {
            this.name = name;
        }

        /// <summary>
        /// Volume, pitch and pan are ignored with no range check, and the result is always true,
        /// whereas XNA returns false when too many sounds already play.
        /// </summary>
        public bool Play(float volume, float pitch, float pan)
        {
            PhoneShell.Log.Add("sound: " + name);
            return true;
        }
    }
}

namespace Microsoft.Xna.Framework.Media
{
    public class Song
    {
        internal Song(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }
    }

    public static class MediaPlayer
    {
        private static Song playing;
        private static bool isRepeating;

        /// <summary>
        /// No other music plays on the emulator's phone.
        /// </summary>
        public static bool GameHasControl
        {
            get { return true; }
        }

        /// <summary>
        /// Any value is kept here, without XNA's range of 0 to 1.
        /// </summary>
        public static float Volume { get; set; }

        public static bool IsRepeating
        {
            get { return isRepeating; }
            set
            {
                if (value && !isRepeating)
                {
                    PhoneShell.Log.Add("music: repeats");
                }
                isRepeating = value;
            }
        }

        public static void Play(Song song)
        {
            playing = song;
            PhoneShell.Log.Add("music: " + song.Name + " started");
        }

        public static void Stop()
        {
            if (playing != null)
            {
                PhoneShell.Log.Add("music: " + playing.Name + " stopped");
                playing = null;
            }
        }

        internal static void Reset()
        {
            playing = null;
            isRepeating = false;
        }
    }
}

namespace Microsoft.Xna.Framework.Input.Touch
{
    [Flags]
    public enum GestureType
    {
        None = 0,
        Tap = 1,
        FreeDrag = 32,
        DragComplete = 256
    }

    public struct GestureSample
    {
        internal GestureSample(GestureType gestureType, Vector2 position)
            : this()
        {
            GestureType = gestureType;
            Position = position;
        }

        public GestureType GestureType { get; private set; }

        public Vector2 Position { get; private set; }
    }

    public static class TouchPanel
    {
        private static readonly Queue<GestureSample> gestures = new Queue<GestureSample>();

        public static GestureType EnabledGestures { get; set; }

        public static bool IsGestureAvailable
        {
            get { return gestures.Count > 0; }
        }

        public static GestureSample ReadGesture()
        {
            return gestures.Dequeue();
        }

        /// <summary>
        /// A gesture from the emulator; only the enabled types are kept.
        /// </summary>
        internal static void Add(GestureType gestureType, Vector2 position)
        {
            if ((EnabledGestures & gestureType) != 0)
            {
                gestures.Enqueue(new GestureSample(gestureType, position));
            }
        }

        internal static void Reset()
        {
            gestures.Clear();
            EnabledGestures = GestureType.None;
        }
    }
}

namespace Microsoft.Xna.Framework.GamerServices
{
    public static class Guide
    {
        /// <summary>
        /// The store stand-in answers unpaid; only test code may change this.
        /// </summary>
        private static bool isTrialMode = true;

        public static bool IsTrialMode
        {
            get { return isTrialMode; }
        }
    }
}
