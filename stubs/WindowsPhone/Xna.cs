/*
 * Stand-in for XNA as the phone shares it with Silverlight (Microsoft.Xna.Framework and its
 * Graphics): vectors, the game timer that the emulator's frames drive, and graphics that record
 * the frame's draws as the emulator's screen instead of rendering them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Windows;
using Microsoft.Xna.Framework.Graphics;

namespace Microsoft.Xna.Framework
{
    public struct Vector2
    {
        public float X;
        public float Y;

        public Vector2(float x, float y)
        {
            X = x;
            Y = y;
        }

        public static Vector2 Zero
        {
            get { return new Vector2(0, 0); }
        }
    }

    public struct Rectangle
    {
        public int X;
        public int Y;
        public int Width;
        public int Height;

        public Rectangle(int x, int y, int width, int height)
        {
            X = x;
            Y = y;
            Width = width;
            Height = height;
        }
    }

    public struct Color
    {
        private readonly uint argb;

        private Color(uint argb)
        {
            this.argb = argb;
        }

        public static Color White
        {
            get { return new Color(0xFFFFFFFF); }
        }

        public static Color CornflowerBlue
        {
            get { return new Color(0xFF6495ED); }
        }
    }

    public class GameTimerEventArgs : EventArgs
    {
    }

    /// <summary>
    /// Each started timer raises FrameAction, Update and Draw once a frame of the emulator.
    /// </summary>
    public class GameTimer
    {
        internal static readonly List<GameTimer> Started = new List<GameTimer>();

        public TimeSpan UpdateInterval { get; set; }

        public event EventHandler<EventArgs> FrameAction;

        public event EventHandler<GameTimerEventArgs> Update;

        public event EventHandler<GameTimerEventArgs> Draw;

        public void Start()
        {
            if (!Started.Contains(this))
            {
                Started.Add(this);
            }
        }

        public void Stop()
        {
            Started.Remove(this);
        }

        /// <summary>
        /// A timer that a handler stops gets no more events in this frame.
        /// </summary>
        internal static void RunFrame()
        {
            foreach (GameTimer timer in Started.ToArray())
            {
                if (timer.FrameAction != null && Started.Contains(timer))
                {
                    timer.FrameAction(timer, EventArgs.Empty);
                }
                if (timer.Update != null && Started.Contains(timer))
                {
                    timer.Update(timer, new GameTimerEventArgs());
                }
                if (timer.Draw != null && Started.Contains(timer))
                {
                    timer.Draw(timer, new GameTimerEventArgs());
                }
            }
        }
    }

    /// <summary>
    /// An application lifetime object in the application markup.
    /// </summary>
    public class SharedGraphicsDeviceManager : IGraphicsDeviceService
    {
        public SharedGraphicsDeviceManager()
        {
            Current = this;
            GraphicsDevice = new GraphicsDevice();
        }

        public static SharedGraphicsDeviceManager Current { get; private set; }

        public GraphicsDevice GraphicsDevice { get; private set; }
    }

    public static class FrameworkDispatcher
    {
        /// <summary>
        /// XNA's audio here finishes within each call, so there are no events to pump.
        /// </summary>
        public static void Update()
        {
        }
    }
}

namespace Microsoft.Xna.Framework.Graphics
{
    public interface IGraphicsDeviceService
    {
        GraphicsDevice GraphicsDevice { get; }
    }

    public enum SpriteEffects
    {
        None
    }

    public class GraphicsDevice
    {
        /// <summary>
        /// The draws since the last Clear, a line each; shown while XNA shares the device.
        /// </summary>
        internal readonly List<string> Screen = new List<string>();

        internal bool Sharing;

        public void Clear(Color color)
        {
            Screen.Clear();
        }

        public void SetSharingMode(bool enabled)
        {
            Sharing = enabled;
        }
    }

    public class Texture2D
    {
        internal Texture2D(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }
    }

    /// <summary>
    /// A font from its description: each character is half the size wide, plus the spacing.
    /// </summary>
    public class SpriteFont
    {
        private readonly float size;
        private readonly float spacing;

        internal SpriteFont(float size, float spacing)
        {
            this.size = size;
            this.spacing = spacing;
        }

        public Vector2 MeasureString(string text)
        {
            return new Vector2(text.Length * (size / 2 + spacing), size);
        }
    }

    public class SpriteBatch
    {
        private readonly GraphicsDevice device;

        public SpriteBatch(GraphicsDevice graphicsDevice)
        {
            device = graphicsDevice;
        }

        public void Begin()
        {
        }

        public void End()
        {
        }

        public void Draw(Texture2D texture, Vector2 position, Color color)
        {
            Record(texture.Name, position);
        }

        public void Draw(Texture2D texture, Vector2 position, Rectangle? sourceRectangle, Color color)
        {
            Record(texture.Name, position);
        }

        public void Draw(Texture2D texture, Vector2 position, Rectangle? sourceRectangle, Color color, float rotation, Vector2 origin, float scale, SpriteEffects effects, float layerDepth)
        {
            Record(texture.Name, position);
        }

        public void DrawString(SpriteFont spriteFont, string text, Vector2 position, Color color, float rotation, Vector2 origin, float scale, SpriteEffects effects, float layerDepth)
        {
            Record("\"" + text + "\"", position);
        }

        public void DrawString(SpriteFont spriteFont, StringBuilder text, Vector2 position, Color color)
        {
            Record("\"" + text + "\"", position);
        }

        private void Record(string what, Vector2 position)
        {
            device.Screen.Add(string.Format(CultureInfo.InvariantCulture, "{0} {1},{2}", what, position.X, position.Y));
        }
    }

    /// <summary>
    /// Turns a Silverlight element into a texture named after the element's type.
    /// </summary>
    public class UIElementRenderer
    {
        private readonly UIElement element;

        public UIElementRenderer(UIElement rootElement, int textureWidth, int textureHeight)
        {
            element = rootElement;
        }

        public Texture2D Texture { get; private set; }

        public void Render()
        {
            Texture = new Texture2D(element.GetType().Name);
        }
    }
}
