using System;
using System.Collections.Generic;
using Android.Graphics;

namespace Norritec.Shared.Graphics
{
    /// <summary>
    /// Plays the on-page indicators (touch here, messages, progress) on the interactive layer.
    /// </summary>
    public class AnimationPlayer
    {
        private readonly List<AnimationBase> animations = new List<AnimationBase>();

        public void AddAnimation(AnimationBase animation)
        {
            lock (animations)
            {
                animations.Add(animation);
            }
        }

        public void StopAnimation()
        {
            lock (animations)
            {
                animations.Clear();
            }
        }

        public void Draw(object context, MBGraphics mbGraphics)
        {
            lock (animations)
            {
                animations.RemoveAll(a => a.IsFinished);
                foreach (AnimationBase animation in animations)
                {
                    animation.Draw((Canvas)context, mbGraphics);
                }
            }
        }

        /// <summary>
        /// True when nothing is left to play, so the layer needs no further frames.
        /// </summary>
        public bool IsFinished()
        {
            lock (animations)
            {
                animations.RemoveAll(a => a.IsFinished);
                return animations.Count == 0;
            }
        }
    }

    public abstract class AnimationBase
    {
        private readonly DateTime start = DateTime.Now;

        /// <summary>
        /// Seconds to play; 0 plays until StopAnimation.
        /// </summary>
        protected float duration;

        protected float Elapsed { get { return (float)(DateTime.Now - start).TotalSeconds; } }

        public bool IsFinished { get { return duration > 0 && Elapsed >= duration; } }

        public abstract void Draw(Canvas canvas, MBGraphics mbGraphics);

        /// <summary>
        /// Draws text on a light box with its top left corner at (x, y) in canvas pixels; returns the text's width.
        /// </summary>
        protected static float DrawLabel(Canvas canvas, MBGraphics mbGraphics, string text, float x, float y, float textSize, bool center)
        {
            Paint p = new Paint();
            p.AntiAlias = true;
            p.TextSize = textSize;
            Android.Graphics.Rect bounds = new Android.Graphics.Rect();
            p.GetTextBounds(text, 0, text.Length, bounds);
            if (center)
            {
                x -= bounds.Width() / 2f;
                y -= bounds.Height() / 2f;
            }
            float pad = 6 * mbGraphics.DisplayScaleFactor;
            p.SetStyle(Paint.Style.Fill);
            p.Color = new Color(unchecked((int)0xE0FFFFC0));
            canvas.DrawRect(x - pad, y - pad, x + bounds.Width() + pad, y + bounds.Height() + pad, p);
            p.Color = new Color(unchecked((int)0xFF33486A));
            canvas.DrawText(text, x, y + bounds.Height(), p);
            return bounds.Width();
        }
    }

    /// <summary>
    /// Pulsing rings at a page point, with the name of the one who touched there.
    /// </summary>
    public class AnimationTouchHereIndicator : AnimationBase
    {
        private readonly float x, y;
        private readonly string name;

        public AnimationTouchHereIndicator(float x, float y, string name)
        {
            this.x = x;
            this.y = y;
            this.name = name ?? string.Empty;
            duration = 3;
        }

        public override void Draw(Canvas canvas, MBGraphics mbGraphics)
        {
            float cx = mbGraphics.ToCanvasX(x);
            float cy = mbGraphics.ToCanvasY(y);
            float radius = (10 + 30 * (Elapsed % 1f)) * mbGraphics.DisplayScaleFactor;
            Paint p = new Paint();
            p.AntiAlias = true;
            p.SetStyle(Paint.Style.Stroke);
            p.StrokeWidth = 3 * mbGraphics.DisplayScaleFactor;
            p.Color = new Color(unchecked((int)0xFFE60000));
            canvas.DrawOval(new RectF(cx - radius, cy - radius, cx + radius, cy + radius), p);
            if (name.Length > 0)
            {
                DrawLabel(canvas, mbGraphics, name, cx + 45 * mbGraphics.DisplayScaleFactor, cy, 14 * mbGraphics.DisplayScaleFactor, false);
            }
        }
    }

    /// <summary>
    /// A message at (x, y) in canvas pixels, centred on the canvas when both are 0.
    /// </summary>
    public class AnimationMessageIndicator : AnimationBase
    {
        private const float DefaultSeconds = 4;
        private const int DefaultFontSize = 16;
        private readonly float x, y;
        private readonly string message;
        private readonly int fontSize;

        public AnimationMessageIndicator(float x, float y, string message, float timeInSeconds, int fontSize)
        {
            this.x = x;
            this.y = y;
            this.message = message ?? string.Empty;
            this.fontSize = fontSize > 0 ? fontSize : DefaultFontSize;
            duration = timeInSeconds > 0 ? timeInSeconds : DefaultSeconds;
        }

        public override void Draw(Canvas canvas, MBGraphics mbGraphics)
        {
            bool center = x == 0 && y == 0;
            DrawLabel(canvas, mbGraphics, message, center ? canvas.Width / 2f : x, center ? canvas.Height / 2f : y, fontSize * mbGraphics.DisplayScaleFactor, center);
        }
    }

    /// <summary>
    /// A message with a moving bar under it; plays for timeInSeconds, or until stopped when 0.
    /// </summary>
    public class AnimationProgressIndicator : AnimationBase
    {
        private readonly float x, y, widthScale;
        private readonly string message;
        private readonly int fontSize;

        public AnimationProgressIndicator(float x, float y, string message, float widthScale, int timeInSeconds, int fontSize)
        {
            this.x = x;
            this.y = y;
            this.message = message ?? string.Empty;
            this.widthScale = widthScale;
            this.fontSize = fontSize;
            duration = timeInSeconds;
        }

        public override void Draw(Canvas canvas, MBGraphics mbGraphics)
        {
            bool center = x == 0 && y == 0;
            float cx = center ? canvas.Width / 2f : x;
            float cy = center ? canvas.Height / 2f : y;
            float textWidth = DrawLabel(canvas, mbGraphics, message, cx, cy, fontSize * mbGraphics.DisplayScaleFactor, true);
            float barWidth = textWidth * widthScale;
            float left = cx - barWidth / 2;
            float top = cy + fontSize * mbGraphics.DisplayScaleFactor;
            float barHeight = 6 * mbGraphics.DisplayScaleFactor;
            float phase = duration > 0 ? Math.Min(1f, Elapsed / duration) : (Elapsed % 1.5f) / 1.5f;
            Paint p = new Paint();
            p.SetStyle(Paint.Style.Fill);
            p.Color = new Color(unchecked((int)0xFFD0D0D0));
            canvas.DrawRect(left, top, left + barWidth, top + barHeight, p);
            p.Color = new Color(unchecked((int)0xFF0000FF));
            if (duration > 0)
            {
                canvas.DrawRect(left, top, left + barWidth * phase, top + barHeight, p);
            }
            else
            {
                float block = barWidth / 4;
                float start = left + (barWidth - block) * phase;
                canvas.DrawRect(start, top, start + block, top + barHeight, p);
            }
        }
    }
}
